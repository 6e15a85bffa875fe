/*
 * Root view model that builds the log, settings, connection, telemetry, tuning and update services
 * and the page view models, each page getting this instance. Navigation picks the current page,
 * but the tuning and calibration pages fall back to Overview when the link or product doesn't
 * allow them. Every connection state change runs on the UI dispatcher, where it sets the connected
 * flag, starts or stops telemetry, recomputes the product layout, and rewrites the status pill. It
 * then notifies each page view model except settings. A two-second timer retries the link to the
 * preferred port, and an interlocked flag keeps ticks from overlapping.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELRIVANConsole.Models;
using SELRIVANConsole.Services;
using QuanoVex;

namespace SELRIVANConsole.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private object? _currentPage;
    [ObservableProperty] private string _selectedNav = "Overview";
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _statusPill = "Disconnected";
    [ObservableProperty] private string _statusBadge = "Offline";
    [ObservableProperty] private string _statusGlyph = "–";
    [ObservableProperty] private string _statusTone = "offline";
    [ObservableProperty] private bool _navOverviewActive = true;
    [ObservableProperty] private bool _navLogsActive;
    [ObservableProperty] private bool _navTuningActive;
    [ObservableProperty] private bool _navUpdatesActive;
    [ObservableProperty] private bool _navSettingsActive;
    [ObservableProperty] private bool _navCalibrationActive;
    /// <summary>
    /// Starts with the Unknown product's layout; OnConnectionStateChanged replaces it on every
    /// state change.
    /// </summary>
    [ObservableProperty] private ProductLayout _layout = ProductLayout.For(SelrivanProduct.Unknown);
    [ObservableProperty] private bool _isMech;

    public IAppLog Log { get; }
    public IConnectionService Connection { get; }
    public ITelemetryService Telemetry { get; }
    public ITuningService TuningService { get; }
    public IUpdateService Updates { get; }
    public AppSettings Settings { get; }

    public OverviewViewModel Overview { get; }
    public LiveViewModel Live { get; }
    public LogsViewModel Logs { get; }
    public TuningViewModel Tuning { get; }
    public UpdatesViewModel UpdatesVm { get; }
    public SettingsViewModel SettingsVm { get; }
    public CalibrationViewModel CalibrationVm { get; }

    private readonly DispatcherTimer _linkWatchdog;
    /// <summary>
    /// 0 when idle and 1 while a watchdog tick is working; changed only through Interlocked so a
    /// slow reconnect can't be re-entered by the next tick.
    /// </summary>
    private int _reconnectBusy;

    public MainViewModel()
    {
        // The log is created first because the connection, tuning and update services are each
        // given it.
        Log = new AppLog();
        Settings = AppSettings.Load();
        Connection = new ConnectionService(Log);
        Telemetry = new TelemetryService();
        TuningService = new TuningService(Log);
        Updates = new UpdateService(Log);

        // Page view models are built after every service property is assigned, so any that read
        // services through this instance find them set.
        Overview = new OverviewViewModel(this);
        Live = new LiveViewModel(this);
        Logs = new LogsViewModel(this);
        Tuning = new TuningViewModel(this);
        UpdatesVm = new UpdatesViewModel(this);
        SettingsVm = new SettingsViewModel(this);
        CalibrationVm = new CalibrationViewModel(this);

        // Subscribing before the first RefreshStatusPill means the initial pill reflects the state
        // at construction, and later changes arrive through the handler.
        Connection.StateChanged += OnConnectionStateChanged;
        CurrentPage = Overview;
        RefreshStatusPill();

        // The async lambda makes the tick handler effectively fire-and-forget;
        // LinkWatchdogTickAsync catches its own exceptions so none escape onto the dispatcher.
        _linkWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _linkWatchdog.Tick += async (_, _) => await LinkWatchdogTickAsync();
        _linkWatchdog.Start();
    }

    /// <summary>
    /// The toolkit generates a NavigateCommand from this method for the views to bind.
    /// </summary>
    [RelayCommand]
    private void Navigate(string page)
    {
        // Tuning needs a connection and calibration needs a connection plus a mechanical product;
        // otherwise the request is redirected to Overview.
        if (page == "Tuning" && !IsConnected)
            page = "Overview";
        if (page == "Calibration" && (!IsConnected || !IsMech))
            page = "Overview";
        SelectedNav = page;
        NavOverviewActive = page == "Overview";
        NavLogsActive = page == "Logs";
        NavTuningActive = page == "Tuning";
        NavUpdatesActive = page == "Updates";
        NavSettingsActive = page == "Settings";
        NavCalibrationActive = page == "Calibration";
        // "Live" shows the Logs page but sets none of the nav flags, so no nav item is
        // highlighted; any unrecognised name shows Overview while SelectedNav keeps that name.
        CurrentPage = page switch
        {
            "Logs" => Logs,
            "Live" => Logs,
            "Tuning" => Tuning,
            "Updates" => UpdatesVm,
            "Settings" => SettingsVm,
            "Calibration" => CalibrationVm,
            _ => Overview
        };
        // Runs after CurrentPage is set, so the tuning page loads only when it is actually being
        // shown.
        if (page == "Tuning")
            Tuning.EnsureLoaded();
        // Called on every navigation so the calibration page learns both when it becomes visible
        // and when it is left.
        CalibrationVm.SetPageActive(page == "Calibration");
    }

    private void OnConnectionStateChanged()
    {
        // State changes may arrive from a background thread; the handler re-runs itself
        // synchronously on the dispatcher and returns. With no Application, it runs on the calling
        // thread.
        if (Application.Current?.Dispatcher is { } d && !d.CheckAccess())
        {
            d.Invoke(OnConnectionStateChanged);
            return;
        }

        // Busy counts as connected, so the connected-only pages stay reachable while a connection
        // attempt is in progress.
        IsConnected = Connection.State is ModuleSessionState.Application or ModuleSessionState.Bootloader or ModuleSessionState.Busy;

        // Telemetry runs only in Application state with a programmer; the null-controller check
        // keeps a repeat event from restarting it, and a start failure is logged rather than
        // thrown.
        if (Connection.State == ModuleSessionState.Application && Connection.Programmer is not null)
        {
            try
            {
                if (Telemetry.Controller is null)
                    Telemetry.Start(Connection.Programmer, Connection.Product);
            }
            catch (Exception ex)
            {
                Log.Detail("Telemetry start: " + ex.Message);
            }
        }
        else
        {
            Telemetry.Stop();
        }

        // Busy and Disconnected both map to Unknown, so the layout resets whenever no session is
        // established.
        var product = Connection.State is ModuleSessionState.Application or ModuleSessionState.Bootloader
            ? Connection.Product
            : SelrivanProduct.Unknown;
        var laid = ProductLayout.For(product);
        // Compared before Layout is overwritten, so the layout line is logged only when the
        // product actually changes.
        var productChanged = laid.Product != Layout.Product;
        Layout = laid;
        IsMech = laid.IsMechanical;
        if (productChanged)
            Log.Detail($"Layout: {(IsMech ? "Mechanical Bypass" : "Hellcat")} ({product})");

        RefreshStatusPill();
        CalibrationVm.OnSessionChanged();
        Overview.OnSessionChanged();
        Live.OnSessionChanged();
        Logs.OnSessionChanged();
        Tuning.OnSessionChanged();
        UpdatesVm.OnSessionChanged();
        // Tuning stays open while disconnected if a preferred port is set, since the watchdog may
        // bring the link back.
        if (Connection.State == ModuleSessionState.Disconnected &&
            string.IsNullOrEmpty(Connection.PreferredPort) &&
            SelectedNav == "Tuning")
            Navigate("Overview");
        // Calibration is kept only in Application state on a mechanical product; Busy or
        // Bootloader also send it back to Overview.
        if (SelectedNav == "Calibration" && (!IsMech || Connection.State != ModuleSessionState.Application))
            Navigate("Overview");
    }

    private async Task LinkWatchdogTickAsync()
    {
        // The watchdog does nothing during a flash, when auto-reconnect is off, without a
        // preferred port, or while a connection attempt is already busy.
        if (Connection.UpdateInProgress) return;
        if (!Connection.StayConnected) return;
        if (string.IsNullOrEmpty(Connection.PreferredPort)) return;
        if (Connection.State == ModuleSessionState.Busy) return;
        // Claims the busy flag atomically; if a previous tick still holds it, this tick exits.
        if (Interlocked.CompareExchange(ref _reconnectBusy, 1, 0) != 0) return;

        try
        {
            if (Connection.State == ModuleSessionState.Application && Connection.IsOpen)
            {
                // Any exception while checking the port is swallowed, so the tick simply falls
                // through to the state check below.
                try
                {
                    if (Connection.Programmer?.UnderlyingPort?.IsOpen == true)
                    {
                        // Stale needs both timestamps: 25 s in Application with the last snapshot
                        // 16 s ago is stale, but a missing snapshot time counts as not stale.
                        var stale = Connection.ApplicationSinceUtc is { } since &&
                                    DateTimeOffset.UtcNow - since > TimeSpan.FromSeconds(20) &&
                                    Telemetry.LastSnapshotUtc is { } last &&
                                    DateTimeOffset.UtcNow - last > TimeSpan.FromSeconds(15);
                        if (!stale)
                            return;
                    }
                }
                catch
                {
                }
            }

            // The reconnect is attempted only from Disconnected or Bootloader.
            if (Connection.State is ModuleSessionState.Disconnected or ModuleSessionState.Bootloader)
                await Connection.TryAutoReconnectAsync();
        }
        catch (Exception ex)
        {
            Log.Detail("Reconnect watchdog: " + ex.Message);
        }
        finally
        {
            // Released in finally so a failed or thrown reconnect doesn't leave the watchdog
            // blocked for good.
            Interlocked.Exchange(ref _reconnectBusy, 0);
        }
    }

    /// <summary>
    /// Setting UpdateInProgress first makes the watchdog skip its ticks for the whole flash.
    /// </summary>
    public void StopTelemetryForFlash()
    {
        Connection.UpdateInProgress = true;
        Telemetry.Stop();
    }

    public void ResumeTelemetryAfterFlash()
    {
        Connection.UpdateInProgress = false;
        // A reconnect's Application state change may already have started telemetry; a second
        // start would dispose that controller mid-exchange.
        if (Connection.State == ModuleSessionState.Application && Connection.Programmer is not null
            && Telemetry.Controller is null)
        {
            try
            {
                Telemetry.Start(Connection.Programmer, Connection.Product);
            }
            catch (Exception ex)
            {
                Log.Detail("Telemetry resume: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Clears the flash flag and stops telemetry before closing the connection, so the watchdog
    /// isn't left suppressed afterwards.
    /// </summary>
    public void UserDisconnect()
    {
        Connection.UpdateInProgress = false;
        Telemetry.Stop();
        Connection.Disconnect(true);
    }

    /// <summary>
    /// Maps the connection state to the tone, badge, glyph and pill text. In Application state with
    /// port P and firmware V, a no-rotary unit reads "P · SELRIVAN V NR", and a mechanical product
    /// gets " · Mechanical Bypass" appended.
    /// </summary>
    private void RefreshStatusPill()
    {
        switch (Connection.State)
        {
            case ModuleSessionState.Disconnected:
                // A lost link with auto-reconnect on and a preferred port is shown as reconnecting
                // rather than offline.
                if (Connection.StayConnected && !string.IsNullOrEmpty(Connection.PreferredPort))
                {
                    StatusTone = "busy";
                    StatusBadge = "Reconnecting";
                    StatusGlyph = "…";
                    StatusPill = "Waiting for " + Connection.PreferredPort;
                }
                else
                {
                    StatusTone = "offline";
                    StatusBadge = "Offline";
                    StatusGlyph = "○";
                    StatusPill = "Not connected";
                }
                break;
            case ModuleSessionState.Busy:
                StatusTone = "busy";
                StatusBadge = "Connecting";
                StatusGlyph = "…";
                StatusPill = "Connecting…";
                break;
            case ModuleSessionState.Bootloader:
                StatusTone = "boot";
                StatusBadge = "Update mode";
                StatusGlyph = "↑";
                StatusPill = $"{Connection.PortName} · update mode";
                break;
            case ModuleSessionState.Application:
                StatusTone = "live";
                StatusBadge = "Live";
                StatusGlyph = "✓";
                StatusPill = string.IsNullOrEmpty(Connection.FirmwareVersion)
                    ? $"{Connection.PortName} · application"
                    : Connection.IsNoRotary
                        ? $"{Connection.PortName} · SELRIVAN {Connection.FirmwareVersion} NR"
                        : $"{Connection.PortName} · SELRIVAN {Connection.FirmwareVersion}";
                if (Connection.Product == SelrivanProduct.Mechanical)
                    StatusPill += " · Mechanical Bypass";
                break;
            default:
                StatusTone = "offline";
                StatusBadge = "—";
                StatusGlyph = "–";
                StatusPill = "—";
                break;
        }
    }
}

/// <summary>
/// Fault entry with a numeric code, a name defaulting to empty and a status defaulting to "Stored";
/// init-only, so values are fixed once built.
/// </summary>
public sealed class FaultRow
{
    public int Code { get; init; }
    public string Name { get; init; } = "";
    public string Status { get; init; } = "Stored";
}
