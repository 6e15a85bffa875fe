/*
 * Drives an overview screen: it lists serial ports, connects through the shared MainViewModel
 * connection, and turns each telemetry snapshot into bindable display properties. OnSessionChanged
 * is the entry point for session-state changes; it sets the state flags, builds the firmware label
 * and starts or stops a three-second mechanical diagnostics timer. Snapshots arrive through the
 * SnapshotReceived event, are moved onto the WPF dispatcher, and follow either a standard path or
 * a mechanical path. A change in the live fault code triggers a read of the fault log, which
 * IsFaultBusy limits to one at a time; _diagBusy does the same for diagnostics reads.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELRIVANConsole.Models;
using QuanoVex;

namespace SELRIVANConsole.ViewModels;

/// <summary>
/// Overview — port select, connect, compact telemetry.
/// </summary>
public partial class OverviewViewModel : ObservableObject
{
    /// <summary>
    /// All hardware access, settings, logging and navigation go through _main; this view model
    /// holds no connection of its own.
    /// </summary>
    private readonly MainViewModel _main;

    public OverviewViewModel(MainViewModel main)
    {
        _main = main;
        // RefreshPorts must fill Ports first, because the check below needs that list to know
        // whether the remembered LastPort is still present.
        RefreshPorts();
        if (!string.IsNullOrEmpty(main.Settings.LastPort) && Ports.Contains(main.Settings.LastPort))
        {
            SelectedPort = main.Settings.LastPort;
        }
        else
        {
            SelectedPort = Ports.FirstOrDefault();
        }

        // Snapshots can be raised off the UI thread; OnSnapshot moves itself onto the dispatcher
        // before touching properties.
        main.Telemetry.SnapshotReceived += OnSnapshot;
    }

    // ── Activity log (mirrors MainViewModel's shared Log) ──────────────────
    public ObservableCollection<string> ActivityLines => _main.Log.Lines;

    public ObservableCollection<string> Ports { get; } = new();

    [ObservableProperty] private string? _selectedPort;
    [ObservableProperty] private bool _isDisconnected = true;
    [ObservableProperty] private bool _isBootloader;
    [ObservableProperty] private bool _isApplication;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isConnecting;
    [ObservableProperty] private string _modeText = "—";
    [ObservableProperty] private float _appPct;
    [ObservableProperty] private float _actualOpen;
    [ObservableProperty] private float _desiredOpen;
    [ObservableProperty] private float _dutyPct;
    [ObservableProperty] private float _errorPct;
    /// <summary>
    /// Score 50 is the centre value that FormatAdaptiveMix reports as "Center"; a disconnect puts
    /// the display back here.
    /// </summary>
    [ObservableProperty] private float _score = 50;
    [ObservableProperty] private int _rotary;
    [ObservableProperty] private string _adaptiveMixText = "—";
    [ObservableProperty] private string _firmwareVersion = "—";
    [ObservableProperty] private bool _hasRotaryFeatures = true;
    [ObservableProperty] private string _portName = "—";
    [ObservableProperty] private string _currentFaultText = "None";
    [ObservableProperty] private bool _hasCurrentFault;
    [ObservableProperty] private bool _hasStoredFaults;
    [ObservableProperty] private bool _isFaultBusy;
    /// <summary>
    /// Last fault code seen; a snapshot whose fault differs from it starts a fault-log read.
    /// </summary>
    [ObservableProperty] private int _liveFault;

    // ── Mechanical diagnostics — fed by the snapshot + 3 s E? read ──
    [ObservableProperty] private bool _isMech;
    [ObservableProperty] private string _bladeDegText = "—";
    [ObservableProperty] private string _encText = "—";
    [ObservableProperty] private string _encRangeText = "—";
    [ObservableProperty] private string _targetVsActualText = "—";
    [ObservableProperty] private float _signedDutyPct;
    [ObservableProperty] private string _motorDirText = "—";
    [ObservableProperty] private string _rotaryText = "—";
    [ObservableProperty] private string _modeDetailText = "—";
    [ObservableProperty] private string _pedalVoltsText = "—";
    [ObservableProperty] private string _homingText = "—";
    [ObservableProperty] private string _homingDetailText = "—";
    [ObservableProperty] private string _mechActionText = "";
    [ObservableProperty] private bool _isMechBusy;
    /// <summary>
    /// Latest E? result, null until the first successful read and again after ResetMech; EncRange
    /// combines it with the snapshot's MinPos.
    /// </summary>
    private MechDiagnostics? _diag;
    /// <summary>
    /// Null means the homed state is not yet known; it is passed as is to ModeDisplayName.
    /// </summary>
    private bool? _homed;
    /// <summary>
    /// Mode of the previous mechanical snapshot, used to detect entering or leaving Calibrate.
    /// </summary>
    private SelrivanMode _lastMode = SelrivanMode.Off;

    public ObservableCollection<FaultRow> StoredFaults { get; } = new();

    public void OnSessionChanged()
    {
        var state = _main.Connection.State;
        // Each flag is true for one session state only, so the view can bind each panel to a
        // single flag.
        IsDisconnected = state == ModuleSessionState.Disconnected;
        IsBootloader = state == ModuleSessionState.Bootloader;
        IsApplication = state == ModuleSessionState.Application;
        IsBusy = state == ModuleSessionState.Busy;
        IsConnecting = state == ModuleSessionState.Busy;

        // With version "1.2" and IsNoRotary set this gives "1.2 NR"; a non-empty product label L
        // then makes it "1.2 NR · L".
        FirmwareVersion = string.IsNullOrEmpty(_main.Connection.FirmwareVersion)
            ? "—"
            : _main.Connection.IsNoRotary
                ? _main.Connection.FirmwareVersion + " NR"
                : _main.Connection.FirmwareVersion;

        var productLabel = ProductDetect.DisplayName(_main.Connection.Product);
        // The label is added only when a version exists, so a missing version stays just "—".
        if (productLabel.Length > 0 && FirmwareVersion != "—")
            FirmwareVersion = FirmwareVersion + " · " + productLabel;

        PortName = string.IsNullOrEmpty(_main.Connection.PortName) ? "—" : _main.Connection.PortName;
        HasRotaryFeatures = _main.Connection.HasRotarySwitch;
        IsMech = _main.IsMech;

        // Leaving mech mode clears the diagnostics so another module never sees a
        // stale mech reading; entering it allows a fresh read on the next tick.
        if (!IsMech || state != ModuleSessionState.Application) ResetMech();

        // The slow diagnostics poll (E?) runs only while a mech module is
        // streaming — no E? read behind the other modules' back.
        if (IsMech && state == ModuleSessionState.Application) StartDiagTimer();
        else StopDiagTimer();

        // Telemetry fields go back to their defaults so the screen doesn't keep showing the last
        // module's values.
        if (state == ModuleSessionState.Disconnected)
        {
            ModeText = "—";
            AppPct = ActualOpen = DesiredOpen = DutyPct = ErrorPct = 0f;
            Score = 50;
            Rotary = 0;
            AdaptiveMixText = "—";
            LiveFault = 0;
            SetCurrentFault(0);
            StoredFaults.Clear();
            HasStoredFaults = false;
        }
        else if (state == ModuleSessionState.Application)
        {
            // RefreshFaultsAsync checks IsApplication, so it relies on the flags having been set
            // above.
            _ = RefreshFaultsAsync();
        }
    }

    private void OnSnapshot(TelemetrySnapshot snap)
    {
        // Dispatcher is null when no WPF Application exists; the update then runs on the calling
        // thread.
        var disp = Application.Current?.Dispatcher;
        if (disp is not null && !disp.CheckAccess())
        {
            disp.BeginInvoke(() => OnSnapshot(snap));
            return;
        }

        // Mechanical modules take their own path and skip the standard update below.
        if (IsMech)
        {
            OnMechSnapshot(snap);
            return;
        }

        ModeText = snap.Mode == SelrivanMode.Fault
            ? TelemetrySnapshot.FaultDisplayName(snap.Fault)
            : TelemetrySnapshot.ModeDisplayName(snap.Mode, snap.Rotary);
        AppPct = snap.AppPct;
        ActualOpen = snap.ActualOpenPct;
        DesiredOpen = snap.DesiredOpenPct;
        // Only the magnitude of duty is shown here; the mechanical path keeps the sign in
        // SignedDutyPct.
        DutyPct = Math.Abs(snap.DutyPct);
        ErrorPct = snap.ErrorPct;
        Score = snap.Score;
        Rotary = snap.Rotary;
        // Only rotary position 8 shows an adaptive mix; every other position shows "—".
        AdaptiveMixText = snap.Rotary == 8 ? FormatAdaptiveMix(snap.Score) : "—";
        SetCurrentFault(snap.Fault);

        // Reading only on a change means a steady fault doesn't cause one log read per snapshot.
        if (snap.Fault != LiveFault)
        {
            LiveFault = snap.Fault;
            _ = RefreshFaultsAsync();
        }
    }

    private void SetCurrentFault(int code)
    {
        // Any code of zero or below counts as no fault.
        HasCurrentFault = code > 0;
        CurrentFaultText = HasCurrentFault
            ? TelemetrySnapshot.FaultDisplayName(code, _main.Layout.Product)
            : "None";
    }

    private async Task RefreshFaultsAsync()
    {
        // Calls that arrive while a read is running are dropped, not queued.
        if (!IsApplication || IsFaultBusy) return;
        var ctrl = _main.Telemetry.Controller;
        if (ctrl is null) return;

        IsFaultBusy = true;
        try
        {
            // Authentication is ensured before each fault read.
            await _main.TuningService.EnsureAuthAsync(ctrl);
            var log = await _main.TuningService.ReadFaultsAsync(ctrl);
            // After the awaits the code may be off the UI thread, so the collection update is
            // marshalled back.
            var disp = Application.Current?.Dispatcher;
            if (disp is not null && !disp.CheckAccess())
            {
                await disp.InvokeAsync(() => ApplyFaultLog(log));
            }
            else
            {
                ApplyFaultLog(log);
            }
        }
        finally
        {
            IsFaultBusy = false;
        }
    }

    private void ApplyFaultLog(FaultLog? log)
    {
        // The list is cleared first, so a null log leaves it empty.
        StoredFaults.Clear();
        if (log is null)
        {
            HasStoredFaults = false;
            return;
        }

        SetCurrentFault(log.Value.Current);
        // Syncing LiveFault to the device's current code stops the next snapshot with that code
        // from starting another read.
        LiveFault = log.Value.Current;

        foreach (var code in log.Value.Stored)
        {
            // A stored code equal to the current code is marked "Active", every other one
            // "Stored".
            StoredFaults.Add(new FaultRow
            {
                Code = code,
                Name = TelemetrySnapshot.FaultDisplayName(code, _main.Layout.Product),
                Status = code == log.Value.Current ? "Active" : "Stored",
            });
        }

        HasStoredFaults = StoredFaults.Count > 0;
    }

    [RelayCommand]
    private async Task ClearStoredFaultsAsync()
    {
        var ctrl = _main.Telemetry.Controller;
        // Shares IsFaultBusy with reading, so a clear and a read never overlap.
        if (ctrl is null || IsFaultBusy) return;
        IsFaultBusy = true;
        try
        {
            await _main.TuningService.EnsureAuthAsync(ctrl);
            var ok = await _main.TuningService.ClearStoredFaultsAsync(ctrl);
            _main.Log.Info(ok ? "Stored faults cleared" : "Couldn't clear stored faults");
        }
        finally
        {
            IsFaultBusy = false;
        }

        // The refresh comes after the finally block because RefreshFaultsAsync returns at once
        // while IsFaultBusy is true.
        await RefreshFaultsAsync();
    }

    // ── Mechanical ─────────────────────────────────────────────────────

    private void OnMechSnapshot(TelemetrySnapshot snap)
    {
        // MechLive supplies the counts per revolution that the blade angle needs.
        var live = _main.Telemetry.MechLive;
        ModeText = snap.Mode == SelrivanMode.Fault
            ? TelemetrySnapshot.FaultDisplayName(snap.Fault, SelrivanProduct.Mechanical)
            : TelemetrySnapshot.ModeDisplayName(snap.Mode, snap.Rotary, SelrivanProduct.Mechanical, snap.CalState, _homed);
        AppPct = snap.AppPct;
        ActualOpen = snap.ActualOpenPct;
        DesiredOpen = snap.DesiredOpenPct;
        DutyPct = Math.Abs(snap.DutyPct);
        SignedDutyPct = snap.DutyPct;
        ErrorPct = snap.ErrorPct;
        Score = snap.Score;
        Rotary = snap.Rotary;
        AdaptiveMixText = snap.Rotary == 8 ? FormatAdaptiveMix(snap.Score) : "—";

        // BladeDeg returning null shows "—"; otherwise one decimal, e.g. 12.34 gives "12.3°".
        BladeDegText = MechLiveState.BladeDeg(snap, live.CountsPerRev) is { } deg ? $"{deg:0.0}°" : "—";
        EncText = snap.Enc?.ToString() ?? "—";
        EncRangeText = MechOverviewText.EncRange(snap.MinPos, _diag);
        TargetVsActualText = $"{snap.DesiredOpenPct:0.0} / {snap.ActualOpenPct:0.0} %";
        // Zero duty reads "off"; with nonzero duty, Dir 1 reads "closing" and any other Dir
        // "opening".
        MotorDirText = snap.DutyPct == 0 ? "off" : snap.Dir == 1 ? "closing" : "opening";
        // Positions outside 1 to 12 show "—"; position 8 shows "8 / 12".
        RotaryText = snap.Rotary is >= 1 and <= 12 ? $"{snap.Rotary} / 12" : "—";
        ModeDetailText = MechOverviewText.ModeDetail(snap);
        PedalVoltsText = snap.AppVolts is { } v ? $"{v:0.00} V" : "—";

        SetCurrentFault(snap.Fault);
        if (snap.Fault != LiveFault)
        {
            LiveFault = snap.Fault;
            _ = RefreshFaultsAsync();
            // A fault change also refreshes diagnostics, so the homing text follows the new fault.
            _ = RefreshDiagAsync();
        }
        // Home confirmation lands ~2 s after the first movement, which doesn't
        // change live telemetry — read once when a homing pass completes so the
        // "Calibrating" copy flips to "Homed" without waiting for the 3 s poll.
        if ((snap.Mode == SelrivanMode.Calibrate) != (_lastMode == SelrivanMode.Calibrate))
            _ = RefreshDiagAsync();
        // Updated after the comparison so the next snapshot is compared with this one.
        _lastMode = snap.Mode;
    }

    /// <summary>
    /// _lastMode goes back to Off so a module that starts in Calibrate (homing) still counts as a transition on
    /// its first snapshot.
    /// </summary>
    private void ResetMech()
    {
        // Dropping the cached diagnostics makes EncRange and ModeDisplayName fall back to their
        // no-diagnostics output.
        _diag = null;
        _homed = null;
        _lastMode = SelrivanMode.Off;
        BladeDegText = EncText = EncRangeText = TargetVsActualText = MotorDirText = "—";
        HomingText = HomingDetailText = "—";
        PedalVoltsText = ModeDetailText = RotaryText = "—";
        SignedDutyPct = 0;
        MechActionText = "";
    }

    /// <summary>
    /// Created once on first use and reused across sessions.
    /// </summary>
    private DispatcherTimer? _diagTimer;

    /// <summary>
    /// Guards against overlapping E? reads from the timer, mode transitions, fault changes and
    /// re-homing.
    /// </summary>
    private bool _diagBusy;

    private void StartDiagTimer()
    {
        if (_diagTimer is null)
        {
            _diagTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _diagTimer.Tick += async (_, _) => await RefreshDiagAsync();
        }
        // The timer is started only when it isn't already running, so repeated session changes
        // don't restart it.
        if (!_diagTimer.IsEnabled) _diagTimer.Start();
        // An immediate read fills the diagnostics without waiting for the first three-second tick.
        _ = RefreshDiagAsync();
    }
    private void StopDiagTimer() => _diagTimer?.Stop();

    private async Task RefreshDiagAsync()
    {
        // No read is made while an update is in progress or when the module isn't a streaming mech
        // module.
        if (!IsMech || !IsApplication || _diagBusy || _main.Connection.UpdateInProgress) return;
        var ctrl = _main.Telemetry.Controller;
        if (ctrl is null) return;
        _diagBusy = true;
        try
        {
            // The diagnostics read runs on the thread pool so the serial exchange doesn't block
            // the UI thread.
            var diag = await Task.Run(ctrl.ReadDiagnostics);
            // IsMech is checked again after the await because the session may have left mech mode
            // during the read; the result is then discarded instead of refilling fields that
            // ResetMech cleared.
            if (diag is null || !IsMech) return;
            _diag = diag;
            _homed = diag.Homed;
            HomingText = diag.HomeText;
            HomingDetailText = MechOverviewText.HomingDetail(diag);
            // Prefers MinPos from the latest snapshot and uses the diagnostics value only when no
            // snapshot exists yet.
            EncRangeText = MechOverviewText.EncRange(_main.Telemetry.Latest?.MinPos ?? diag.MinPos, diag);
        }
        catch (Exception ex)
        {
            // Errors are logged at detail level and swallowed, so a failed read doesn't end the
            // timer's polling.
            _main.Log.Detail($"E?: {ex.Message}");
        }
        finally
        {
            _diagBusy = false;
        }
    }

    [RelayCommand]
    private async Task RehomeAsync()
    {
        var ctrl = _main.Telemetry.Controller;
        if (ctrl is null || IsMechBusy) return;
        IsMechBusy = true;
        try
        {
            // The command runs on the thread pool; a null reply is treated as a failure below.
            var resp = await Task.Run(() => ctrl.Command("HOME", 2000));
            // Only a reply starting with "OK", in any letter case, counts as accepted.
            var ok = resp is not null && resp.StartsWith("OK", StringComparison.OrdinalIgnoreCase);
            MechActionText = ok ? "Re-homing…" : MechCalibrationFlow.ErrorText(MechCalibrationFlow.ErrorReason(resp));
            _main.Log.Info(ok ? "Re-home started" : $"Re-home refused ({resp ?? "no reply"})");
        }
        finally
        {
            IsMechBusy = false;
        }
        // A beat for the firmware to start the sweep, then refresh the verdict.
        await Task.Delay(500);
        // The diagnostics refresh runs whether the re-home was accepted or refused.
        await RefreshDiagAsync();
    }

    private static string FormatAdaptiveMix(float score)
    {
        // The centre band is tested first: 49 gives |−1| < 2, so "Center".
        if (Math.Abs(score - 50) < 2) return "Center";
        // Ends: 0.3 gives "Street" and 99.7 gives "Race"; in between, 70 gives ride 30 and
        // "30/70".
        if (score < 0.5f) return "Street";
        if (score > 99.5f) return "Race";
        var ride = 100 - score;
        return $"{ride:0}/{score:0}";
    }

    [RelayCommand]
    private void RefreshPorts()
    {
        // Keeps the current choice, or the saved port when nothing is selected, so it can be
        // restored after the list is rebuilt.
        var wasSelected = SelectedPort;
        if (string.IsNullOrEmpty(wasSelected))
            wasSelected = _main.Settings.LastPort;

        // SelectedPort is cleared before the list is rebuilt; wasSelected holds the value to
        // restore.
        SelectedPort = null;

        var found = _main.Connection.ListPorts();
        Ports.Clear();
        foreach (var p in found) Ports.Add(p);

        // Example: if COM3 was selected and is still listed it stays selected; otherwise the first
        // port is chosen, or null if none was found.
        if (wasSelected is not null && Ports.Contains(wasSelected))
            SelectedPort = wasSelected;
        else
            SelectedPort = Ports.FirstOrDefault();

        _main.Log.Detail(Ports.Count > 0
            ? $"Port refresh: {string.Join(", ", Ports)} (selected={SelectedPort ?? "none"})"
            : "Port refresh: no COM ports found.");
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        // Without a selected port there is nothing to connect to.
        if (string.IsNullOrEmpty(SelectedPort)) return;
        try
        {
            await _main.Connection.ConnectAsync(SelectedPort, MemoryMap.Baud, false);
            // LastPort is saved only after ConnectAsync completes without throwing, so a failed
            // connect leaves the settings unchanged.
            _main.Settings.LastPort = SelectedPort;
            _main.Settings.Save();
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void Disconnect() => _main.UserDisconnect();

    [RelayCommand]
    private async Task RunAppAsync() => await _main.Connection.RunApplicationAsync();

    /// <summary>
    /// Navigates by the "Updates" page key through MainViewModel's NavigateCommand.
    /// </summary>
    [RelayCommand]
    private void GoToFirmware() => _main.NavigateCommand.Execute("Updates");
}
