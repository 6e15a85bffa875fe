/*
 * Turns telemetry snapshots into logged samples, shows them on a chart and lets the user review
 * and export them. Snapshots from the main view model's telemetry feed OnSnapshot, which converts
 * them with the loaded product's channel set and appends them to a rolling live list and a capture
 * list, then republishes a LogSession for the chart. Stopping pins the capture as a review
 * session. LoadPath replaces it with a CSV file, and SaveCsv writes either one out. IsConnected,
 * IsRecording and IsReviewMode together decide what a snapshot does, and OnSessionChanged must be
 * called whenever the connection changes so these flags and the Mech blade dial stay in step.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SELRIVANConsole.Logging;
using SELRIVANConsole.Logging.Models;
using SELRIVANConsole.Logging.Services;
using QuanoVex;
using SELRIVANConsole.Models;

namespace SELRIVANConsole.ViewModels;

/// <summary>
/// Op-style logging: Start logging plots live and captures, then Stop logging pins the capture.
/// Stop pins a review window you can scrub; Save exports the capture to CSV when you want it.
/// </summary>
public partial class LogsViewModel : ObservableObject
{
    /// <summary>
    /// Supplies telemetry, connection state, the connected product, the tuning service and the
    /// message log; every command below reaches the outside world through it.
    /// </summary>
    private readonly MainViewModel _main;

    /// <summary>
    /// Cap on _liveSamples. The oldest entries are dropped past it, so 3000 samples at 10 Hz hold
    /// 300 s.
    /// </summary>
    private const int LiveWindowMax = 3000;   // ~5 min @ 10 Hz
    /// <summary>Show the last ~30 s while streaming — window roll comes from the plot axis.</summary>
    public const double LiveViewSeconds = 30;
    /// <summary>
    /// Filled only by OnSnapshot and copied into each live Session. Start, resume and a disconnect
    /// outside review all empty it.
    /// </summary>
    private readonly List<LogSample> _liveSamples = new();   // rolling window while not recording
    private readonly List<LogSample> _recordSamples = new(); // captured while recording
    /// <summary>
    /// Set from the first snapshot after a clear, so live ElapsedS starts at 0 for that snapshot.
    /// </summary>
    private DateTimeOffset? _streamStart;   // clock origin for live
    private DateTimeOffset? _recordStart;   // clock origin for capture (settable)
    /// <summary>
    /// MinValue makes the first throttled refresh pass the time check at once.
    /// </summary>
    private DateTimeOffset _lastChartBuild = DateTimeOffset.MinValue;
    /// <summary>
    /// Snapshots seen since the last chart rebuild; MaybeRefreshLiveChart resets it to 0.
    /// </summary>
    private int _liveChartCounter;
    private static readonly TimeSpan LiveChartMinInterval = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Raised whenever the chart must redraw from Session or Channels; subscribers do the drawing.
    /// </summary>
    public event Action? ChartInvalidated;
    /// <summary>
    /// Raised once per visibility change, whether it comes from one channel or from a bulk Show
    /// command.
    /// </summary>
    public event Action? VisibilityChanged;

    /// <summary>
    /// Full channel set for ChannelProduct. FilteredChannels is the subset matching SearchFilter
    /// and holds the same objects.
    /// </summary>
    public ObservableCollection<ChannelViewModel> Channels { get; } = new();
    public ObservableCollection<ChannelViewModel> FilteredChannels { get; } = new();

    /// <summary>Product whose channels are currently loaded (HC or Mech). Drives the
    /// chart's reference lines. HC is the default before a session is open.</summary>
    public SelrivanProduct ChannelProduct { get; private set; } = SelrivanProduct.Hellcat;

    /// <summary>
    /// Builds the Hellcat set before subscribing, so Channels is never empty when the first
    /// snapshot arrives.
    /// </summary>
    public LogsViewModel(MainViewModel main)
    {
        _main = main;
        BuildChannels(SelrivanProduct.Hellcat, legacyThermal: false);
        // The event may be raised off the UI thread; OnSnapshot and PostDial move the work onto
        // the dispatcher themselves.
        main.Telemetry.SnapshotReceived += OnSnapshot;
    }

    /// <summary>(Re)load the channel set for a product. No-op when already the
    /// product AND thermal revision in use. The Mech set gains the heat/derate
    /// outputs only when <paramref name="legacyThermal"/> is set.</summary>
    private void BuildChannels(SelrivanProduct product, bool legacyThermal = false)
    {
        // Any product other than Mechanical is treated as Hellcat, and the legacy flag only matters for
        // Mech.
        if (product != SelrivanProduct.Mechanical) product = SelrivanProduct.Hellcat;
        if (product != SelrivanProduct.Mechanical) legacyThermal = false;
        // The Count check forces the first build even though ChannelProduct already defaults to
        // Hellcat. Skipping the rebuild otherwise keeps the current channel objects and their
        // visibility.
        if (Channels.Count > 0 && product == ChannelProduct && legacyThermal == _legacyThermal) return;
        // ChannelProduct is set before any conversion runs, because ToLogSample picks the Mech or
        // Hellcat mapping from it.
        ChannelProduct = product;
        _legacyThermal = legacyThermal;
        Channels.Clear();
        foreach (var f in ChannelDefinition.For(product, legacyThermal))
        {
            var vm = new ChannelViewModel(f);
            // Forwards each channel's own visibility event as the view model's argument-free
            // event.
            vm.VisibilityChanged += _ => VisibilityChanged?.Invoke();
            Channels.Add(vm);
        }
        // FilteredChannels still holds the old channel objects until it is rebuilt here.
        RebuildFilter();
        ChartInvalidated?.Invoke();
    }

    public void OnSessionChanged()
    {
        // Only the Application session state counts as connected; every other state behaves as
        // offline here.
        IsConnected = _main.Connection.State == ModuleSessionState.Application;
        IsMechUnit = IsConnected && _main.IsMech;
        // Also clears the geometry-read flags, so TRAVEL/CLOSEMARGIN are read again for the new
        // session.
        ResetDial();
        // Swap the channel set to the connected unit. Review keeps
        // its loaded set (CSV column detection); no connection keeps the current set.
        if (IsConnected && !IsReviewMode) BuildChannels(_main.Layout.Product);
        if (!IsConnected)
        {
            // With enterReview false no review session is pinned, but _recordSamples is kept, so
            // SaveCsv can still fall back to it.
            if (IsRecording) StopRecordingCore(enterReview: false);

            // A review session (pinned capture or opened file) survives a disconnect; only live
            // state is cleared.
            if (!IsReviewMode)
            {
                _liveSamples.Clear();
                _streamStart = null;
                Session = null;
                SampleCount = 0;
                SessionSummary = "—";
                FileName = "Live";
                OnPropertyChanged(nameof(HasSession));
                ChartInvalidated?.Invoke();
            }

            StatusText = "Connect, then press Start logging · Open log… for offline review";
        }
        else if (!IsReviewMode)
            StatusText = IsRecording
                ? "Logging… Stop to scrub, then Save if desired"
                : "Press Start logging to plot and capture";
        // IsLivePlotting is computed, so its change has to be announced by hand after the flags
        // above move.
        OnPropertyChanged(nameof(IsLivePlotting));
    }

    /// <summary>
    /// Runs once for each telemetry snapshot. While recording, it runs again on the UI thread when
    /// it is called from elsewhere.
    /// </summary>
    private void OnSnapshot(TelemetrySnapshot snap)
    {
        // Mech blade dial runs any time we are connected to a Mech (independent of review/recording).
        if (IsConnected && _main.IsMech && snap.HasMechFields)
            PostDial(snap);

        // The dial update above runs before this gate, so the dial keeps moving while idle or
        // reviewing.
        if (!IsConnected || IsReviewMode || !IsRecording) return; // live plotting only runs while recording
        // With no Application or dispatcher, the rest runs on the calling thread.
        var disp = Application.Current?.Dispatcher;
        if (disp != null && !disp.CheckAccess())
        {
            // Re-entry repeats every check on the UI thread, so a recording stopped in between
            // makes the queued call return early.
            disp.BeginInvoke(() => OnSnapshot(snap));
            return;
        }
        // ??= fixes the origin once per cleared buffer.
        _streamStart ??= snap.Timestamp;
        var liveSample = ToLogSample(snap, _streamStart.Value);
        // Removing from the front keeps the list in time order, so it holds at most LiveWindowMax
        // samples.
        _liveSamples.Add(liveSample);
        while (_liveSamples.Count > LiveWindowMax) _liveSamples.RemoveAt(0);

        if (IsRecording)
        {
            // Capture ElapsedS is measured from the first captured snapshot, independently of the
            // live origin.
            _recordStart ??= snap.Timestamp;
            _recordSamples.Add(ToLogSample(snap, _recordStart.Value));
            SampleCount = _recordSamples.Count;
        }

        PublishLiveSession();
        // Stats and the redraw are throttled, while Session above is replaced on every snapshot.
        MaybeRefreshLiveChart();
    }

    // -- blade dial (connected Mech) -------------------------------------------------------------

    private void PostDial(TelemetrySnapshot snap)
    {
        var disp = Application.Current?.Dispatcher;
        // BeginInvoke queues the update without blocking the telemetry thread.
        if (disp != null && !disp.CheckAccess()) { disp.BeginInvoke(() => UpdateDial(snap)); return; }
        UpdateDial(snap);
    }

    private void UpdateDial(TelemetrySnapshot s)
    {
        // Rechecked because a queued update can land after a disconnect or a switch away from a
        // Mech.
        if (!IsMechUnit) return;
        int cpr = _main.Telemetry.MechLive.CountsPerRev;
        // Frame on the travel and close margin read from the controller.
        DialSpec = MechDial.LiveSpec(s, _travelDeg, _closeMarginCounts, cpr);
        DialValue = MechDial.LiveNeedleDeg(s, cpr);
        var ro = MechDial.LiveReadout(s, cpr);
        DialBladeText = ro.BladeText; DialBladeSub = ro.BladeSub;
        DialOpenText = ro.OpenText; DialOpenSub = ro.OpenSub;
        DialEncText = ro.EncText; DialEncSub = ro.EncSub;
        DialRotaryText = ro.RotaryText; DialModeText = ro.ModeText; DialModeSub = ro.ModeSub;
        DialFaultText = ro.FaultText; DialFaultActive = ro.FaultActive;
        // Travel comes from the controller (immutable dial geometry). Fetched once per session.
        _ = EnsureDialGeometryAsync();
    }

    /// <summary>
    /// Puts the dial back to an idle face with default geometry and clears the throttle state,
    /// allowing five fresh tries.
    /// </summary>
    private void ResetDial()
    {
        _geometryRead = _geometryBusy = false;
        _geometryTries = 0;
        _geometryNextTry = DateTimeOffset.MinValue;
        _travelDeg = MechConstants.BladeTravelDegDefault;
        _closeMarginCounts = MechConstants.CloseMarginCountsDefault;
        DialSpec = MechDial.LiveIdleSpec(_travelDeg);
        DialValue = 0;
        DialBladeText = DialOpenText = DialEncText = DialRotaryText = DialModeText = DialFaultText = "—";
        DialBladeSub = DialOpenSub = DialEncSub = DialModeSub = "";
        DialFaultActive = false;
    }

    /// <summary>Read TRAVEL/CLOSEMARGIN once per session when live on a Mech (immutable calibration).
    /// Throttled: at most 5 tries per session, at least 10 s apart.</summary>
    private async Task EnsureDialGeometryAsync()
    {
        // Example: a try at time T sets the next allowed try to T+10 s; after five tries nothing
        // more runs until ResetDial.
        if (_geometryRead || _geometryBusy || _geometryTries >= 5 || DateTimeOffset.UtcNow < _geometryNextTry) return;
        var ctrl = _main.Telemetry.Controller;
        // Returning here does not use up a try.
        if (ctrl is null) return;
        // Busy and the try count are set before the first await, so snapshots arriving meanwhile
        // return at the guard.
        _geometryBusy = true; _geometryTries++;
        _geometryNextTry = DateTimeOffset.UtcNow.AddSeconds(10);
        try
        {
            await _main.TuningService.EnsureAuthAsync(ctrl);
            var c = await _main.TuningService.ReadCalAsync(ctrl);
            // IsMechUnit is checked again because the session may have changed during the awaits.
            // A null result still counts as a try.
            if (c is null || !IsMechUnit) return;
            // Values out of range keep the current ones: a TRAVEL of 0.5 is ignored. CLOSEMARGIN
            // is truncated, so 10.7 becomes 10.
            if (c.TryGetValue("TRAVEL", out var tr) && tr > 1f) _travelDeg = tr;
            if (c.TryGetValue("CLOSEMARGIN", out var cm) && cm >= 0f) _closeMarginCounts = (int)cm;
            _geometryRead = true;
        }
        catch (Exception ex) { _main.Log.Detail("Dial geometry (C?): " + ex.Message); }
        finally { _geometryBusy = false; }
    }

    /// <summary>
    /// Builds a new LogSession on each call with a ToList copy, so the chart never iterates the
    /// list that OnSnapshot keeps appending to.
    /// </summary>
    private void PublishLiveSession()
    {
        // An empty buffer clears Session, which switches on the empty-state overlay through
        // HasSession.
        if (_liveSamples.Count == 0) { Session = null; OnPropertyChanged(nameof(HasSession)); return; }
        Session = new LogSession
        {
            FilePath = IsRecording ? "(recording)" : "(live)",
            FileName = IsRecording ? "Recording…" : "Live",
            Samples = _liveSamples.ToList(),
            Product = ChannelProduct,
        };
        FileName = Session.FileName;
        // Example: 50 captured samples, the last at 4.9 s, gives "REC  50 samples  ·  4.9s".
        SessionSummary = IsRecording
            ? $"REC  {_recordSamples.Count:N0} samples  ·  {(_recordSamples.Count > 0 ? _recordSamples[^1].ElapsedS : 0):0.0}s"
            : $"LIVE  {_liveSamples.Count:N0} pts  ·  window {Session.DurationS:0.0}s";
        OnPropertyChanged(nameof(HasSession));
    }

    /// <summary>
    /// Refreshes when 200 ms have passed or on the third snapshot since the last refresh, whichever
    /// comes first; at 10 Hz that is about every second snapshot.
    /// </summary>
    private void MaybeRefreshLiveChart()
    {
        var now = DateTimeOffset.UtcNow;
        _liveChartCounter++;
        if (_liveChartCounter < 3 && now - _lastChartBuild < LiveChartMinInterval) return;
        _liveChartCounter = 0;
        _lastChartBuild = now;
        // Refresh stats (min/avg/max in the legend) against the current live window.
        if (Session != null)
            foreach (var c in Channels) c.ComputeStats(Session.Samples);
        ChartInvalidated?.Invoke();
    }

    // -- conversion ------------------------------------------------------------------------------

    private LogSample ToLogSample(TelemetrySnapshot s, DateTimeOffset t0) =>
        ChannelProduct == SelrivanProduct.Mechanical ? ToMechLogSample(s, t0) : ToHcLogSample(s, t0);

    /// <summary>
    /// Optional Mech fields fall back to 0, except HeatPct, which falls back to NaN. LoadPath later
    /// treats a non-NaN HeatPct as a sign of the legacy thermal channels.
    /// </summary>
    private LogSample ToMechLogSample(TelemetrySnapshot s, DateTimeOffset t0)
    {
        // Its CountsPerRev turns encoder counts into the blade angle logged in BladeDeg.
        var mech = _main.Telemetry.MechLive;
        return new LogSample
        {
            Timestamp = s.Timestamp,
            ElapsedS = (s.Timestamp - t0).TotalSeconds,
            Mode = s.Mode == SelrivanMode.Fault
                ? TelemetrySnapshot.FaultDisplayName(s.Fault, SelrivanProduct.Mechanical)
                : TelemetrySnapshot.ModeDisplayName(s.Mode, s.Rotary, SelrivanProduct.Mechanical, s.CalState),
            AppPct = s.AppPct,
            DesiredOpenPct = s.DesiredOpenPct,
            ActualOpenPct = s.ActualOpenPct,
            ErrorPct = s.ErrorPct,
            DutyPct = s.DutyPct,
            Dir = s.Dir,
            Rotary = s.Rotary,
            Score = s.Score,
            P = s.P,
            I = s.I,
            D = s.D,
            // Open/close stop volts, as the Hellcat columns carry them.
            OpenVolts = s.OpenVolts,
            CloseVolts = s.CloseVolts,
            Fault = s.Fault,
            // Mech extended (v1.13+). Open % logs the raw (the Open % channel shows it mirrored).
            Enc = s.Enc ?? 0,
            MinPos = s.MinPos ?? 0,
            BladeDeg = MechLiveState.BladeDeg(s, mech.CountsPerRev) ?? 0,
            AppVolts = s.AppVolts ?? 0,
            HeatPct = s.HeatPct ?? double.NaN,
            CalState = s.CalState ?? "",
            CalOpenDeg = s.CalOpenDeg ?? 0,
            CalT = s.CalSecondsLeft ?? 0,
        };
    }

    /// <summary>
    /// Fills only the fields the Hellcat shares with Mech; none of the Mech extended fields are
    /// assigned.
    /// </summary>
    private static LogSample ToHcLogSample(TelemetrySnapshot s, DateTimeOffset t0) => new()
    {
        Timestamp = s.Timestamp,
        ElapsedS = (s.Timestamp - t0).TotalSeconds,
        Mode = TelemetrySnapshot.ModeDisplayName(s.Mode, s.Rotary),
        AppPct = s.AppPct,
        DesiredOpenPct = s.DesiredOpenPct,
        ActualOpenPct = s.ActualOpenPct,
        ErrorPct = s.ErrorPct,
        DutyPct = s.DutyPct,
        Dir = s.Dir,
        Rotary = s.Rotary,
        Score = s.Score,
        P = s.P,
        I = s.I,
        D = s.D,
        OpenVolts = s.OpenVolts,
        CloseVolts = s.CloseVolts,
        Fault = s.Fault,
    };

    // -- logging control -------------------------------------------------------------------------

    /// <summary>True when connected and not already recording (press Start to plot + capture).</summary>
    public bool CanStartLogging => IsConnected && !IsRecording;

    /// <summary>
    /// Enabled only when connected and idle; the generated command is refreshed whenever
    /// IsRecording or IsConnected changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartLogging))]
    private void StartLogging()
    {
        // Leaving review first lets the gate in OnSnapshot pass, and the channel set follows the
        // connected unit.
        IsReviewMode = false;
        BuildChannels(_main.Layout.Product);
        _liveSamples.Clear();
        _streamStart = null;
        _recordSamples.Clear();
        // Both origins are cleared, so the first snapshot after Start has ElapsedS 0 in both
        // lists.
        _recordStart = null;
        Session = null;
        // Set only after the buffers are empty, so no snapshot lands in stale data.
        IsRecording = true;
        SampleCount = 0;
        CanSave = false;
        FileName = "Recording…";
        StatusText = "Logging… Stop to scrub, then Save if desired";
        OnPropertyChanged(nameof(HasSession));
        OnPropertyChanged(nameof(IsLivePlotting));
        ChartInvalidated?.Invoke();
        _main.Log.Info("Logging started");
    }

    [RelayCommand(CanExecute = nameof(IsRecording))]
    private void StopLogging()
    {
        // The only path that pins a capture for review; the disconnect and open-file paths pass
        // false.
        StopRecordingCore(enterReview: true);
    }

    /// <summary>
    /// Stop recording → pin the captured window so you can scrub everything.
    /// </summary>
    private void StopRecordingCore(bool enterReview)
    {
        // Cleared first so snapshots queued behind this call return early and the capture stops
        // growing.
        IsRecording = false;
        SampleCount = _recordSamples.Count;

        // An empty capture leaves the current Session and mode as they were.
        if (enterReview && _recordSamples.Count > 0)
        {
            // The copy keeps the review session intact when a later Start clears _recordSamples.
            // Example name: "Capture 1200 samples".
            Session = new LogSession
            {
                FilePath = "(unsaved recording)",
                FileName = $"Capture {_recordSamples.Count} samples",
                Samples = _recordSamples.ToList(),
                Product = ChannelProduct,
            };
            IsReviewMode = true;
            // CanSave becomes true only here; start, resume and opening a file set it false.
            CanSave = true;
            FileName = Session.FileName;
            SessionSummary =
                $"{Session.SampleCount:N0} samples  ·  {Session.DurationS:0.0}s  ·  unsaved — scrub then Save if wanted";
            StatusText = "Recording stopped · scrub the plot · Save CSV optional · Resume live to stream again";
            foreach (var c in Channels) c.ComputeStats(Session.Samples);
            // Resets the scrub readout, since cursor values from a previous session would not
            // match these samples.
            ClearCursor();
            OnPropertyChanged(nameof(HasSession));
            ChartInvalidated?.Invoke();
            _main.Log.Info("Recording stopped — review mode");
        }
        else if (enterReview)
        {
            StatusText = "Recording stopped (no samples)";
            _main.Log.Warn("Recording stopped with no samples.");
        }
        OnPropertyChanged(nameof(IsLivePlotting));
    }

    [RelayCommand]
    private void ResumeLive()
    {
        // Leaves review without clearing _recordSamples, so SaveCsv can still export the last
        // capture afterwards.
        IsReviewMode = false;
        CanSave = false;
        Session = null;
        FileName = "Live";
        // While offline, the channel set from the review stays loaded.
        if (IsConnected) BuildChannels(_main.Layout.Product);
        _liveSamples.Clear();
        _streamStart = null;
        ClearCursor();
        OnPropertyChanged(nameof(HasSession));
        StatusText = IsConnected
            ? "Press Start logging to plot and capture"
            : "Connect, then press Start logging · Open log… for offline review";
        ChartInvalidated?.Invoke();
        OnPropertyChanged(nameof(IsLivePlotting));
    }

    [RelayCommand]
    private void SaveCsv()
    {
        IReadOnlyList<LogSample>? source = null;
        SelrivanProduct product = ChannelProduct;
        // The review session comes first, with its own product, so an opened file is re-saved with
        // its own column set.
        if (IsReviewMode && Session is { Samples.Count: > 0 })
        {
            source = Session.Samples;
            product = Session.Product;
        }
        else if (_recordSamples.Count > 0)
        {
            // The fallback uses ChannelProduct, meaning the set loaded when the capture was made
            // unless it has changed since.
            source = _recordSamples;
        }
        if (source is null || source.Count == 0)
        {
            _main.Log.Warn("Nothing to save — Record a session first, then Stop.");
            return;
        }

        // The default name uses the local clock in yyyyMMdd-HHmmss form, with a Mech or generic
        // prefix.
        var dlg = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv",
            FileName = product == SelrivanProduct.Mechanical
                ? $"mech-log-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
                : $"selrivan-log-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
        };
        // Cancelling the dialog returns with no message.
        if (dlg.ShowDialog() != true) return;
        try
        {
            LogCsvWriter.Write(dlg.FileName, source, product);
            StatusText = $"Saved {source.Count} samples → {dlg.FileName}";
            _main.Log.Success($"Log saved");
            _main.Log.Detail(dlg.FileName);
        }
        catch (Exception ex)
        {
            _main.Log.Error("Couldn't save the log.");
            _main.Log.Detail(ex.Message);
        }
    }

    [RelayCommand]
    private void OpenFile()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Open boost controller log",
            Filter = "CSV logs (*.csv)|*.csv|All files (*.*)|*.*",
            CheckFileExists = true
        };
        // The same loading path as any caller passing a file path directly.
        if (dlg.ShowDialog() == true) LoadPath(dlg.FileName);
    }

    public void LoadPath(string? path)
    {
        // A blank or missing path is ignored without any message.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

        // Stops capture without pinning it, so the loaded file becomes the only review session.
        if (IsRecording) StopRecordingCore(enterReview: false);

        IsBusy = true;
        StatusText = "Loading…";
        try
        {
            var session = CsvLogLoader.Load(path);
            // Any sample with a numeric HeatPct or Derate selects the legacy Mech set;
            // BuildChannels ignores the flag for non-Mech products.
            BuildChannels(session.Product,
                session.Samples.Any(x => !double.IsNaN(x.HeatPct) || !double.IsNaN(x.Derate)));
            // Channels are rebuilt before Session is set, so the stats below and the redraw use
            // columns matching the file.
            Session = session;
            IsReviewMode = true;
            CanSave = false;
            FileName = session.FileName;

            foreach (var c in Channels) c.ComputeStats(session.Samples);

            // A file without a start time shows "—".
            string date = session.StartTime?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "—";
            SessionSummary = $"{session.SampleCount:N0} samples  ·  {session.DurationS:0.0}s  ·  started {date}";
            StatusText = $"Reviewing {session.FilePath} · Resume live to stream again";
            ClearCursor();
            OnPropertyChanged(nameof(HasSession));
            ChartInvalidated?.Invoke();
            OnPropertyChanged(nameof(IsLivePlotting));
            _main.Log.Success("Log opened");
        }
        catch (Exception ex)
        {
            StatusText = "Open failed: " + ex.Message;
            _main.Log.Error("Couldn't open that log.");
            _main.Log.Detail(ex.Message);
        }
        finally { IsBusy = false; }
    }

    // -- filtering / visibility -----------------------------------------------------------------

    // True blade dial — HC/connected shows an explanatory placeholder instead.
    public bool ShowBladeDial => IsConnected && IsMechUnit && !IsReviewMode;

    /// <summary>
    /// ShowBladeDial depends on three flags; this hook and the two below each raise its change.
    /// </summary>
    partial void OnIsReviewModeChanged(bool value) { OnPropertyChanged(nameof(ShowBladeDial)); }

    // Throttled off-thread geometry read per connect.
    private bool _geometryRead, _geometryBusy;
    /// <summary>
    /// Attempts so far this session; EnsureDialGeometryAsync stops at 5.
    /// </summary>
    private int _geometryTries;
    /// <summary>
    /// Earliest time for the next geometry read, 10 s after the last attempt began.
    /// </summary>
    private DateTimeOffset _geometryNextTry = DateTimeOffset.MinValue;
    /// <summary>
    /// Default until the controller's TRAVEL is read, and restored by ResetDial.
    /// </summary>
    private double _travelDeg = MechConstants.BladeTravelDegDefault;     // dial facts are immutable per calibration
    private int _closeMarginCounts = MechConstants.CloseMarginCountsDefault;   // CLOSEMARGIN (default 10 counts above close stop B)

    /// <summary>
    /// Compared in BuildChannels, so switching between Mech variants forces a rebuild.
    /// </summary>
    private bool _legacyThermal; // Mech channel set includes the heat/derate outputs

    partial void OnIsConnectedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowBladeDial));
    }

    partial void OnIsMechUnitChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowBladeDial));
    }
    /// <summary>
    /// The list is rebuilt on every edit of the search text.
    /// </summary>
    partial void OnSearchFilterChanged(string value) => RebuildFilter();

    private void RebuildFilter()
    {
        FilteredChannels.Clear();
        // Whitespace is trimmed, so "  ab " matches as "ab", and a blank filter shows all
        // channels.
        var q = (SearchFilter ?? "").Trim();
        foreach (var c in Channels)
        {
            // A channel passes if its display name, key or group contains the text, ignoring case.
            if (q.Length > 0 &&
                !c.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) &&
                !c.Key.Contains(q, StringComparison.OrdinalIgnoreCase) &&
                !c.Group.Contains(q, StringComparison.OrdinalIgnoreCase))
                continue;
            FilteredChannels.Add(c);
        }
    }

    /// <summary>
    /// The event is raised once after the loop, so the chart redraws once rather than per channel.
    /// </summary>
    [RelayCommand] private void ShowDefaults() { foreach (var c in Channels) c.IsVisible = c.Definition.DefaultVisible; VisibilityChanged?.Invoke(); }
    [RelayCommand] private void ShowAll()      { foreach (var c in Channels) c.IsVisible = true; VisibilityChanged?.Invoke(); }
    [RelayCommand] private void ShowNone()     { foreach (var c in Channels) c.IsVisible = false; VisibilityChanged?.Invoke(); }
    /// <summary>
    /// Unlike the search filter, this match on Group is exact and case-sensitive.
    /// </summary>
    [RelayCommand] private void ShowBypass()   { foreach (var c in Channels) c.IsVisible = c.Group == "Bypass"; VisibilityChanged?.Invoke(); }

    // -- scrub cursor (review mode) -------------------------------------------------------------

    /// <summary>Snap the readout to the sample nearest to <paramref name="elapsedS"/>.</summary>
    public void UpdateCursor(double elapsedS)
    {
        // Session is read once, so the whole readout comes from one session.
        var session = Session;
        if (session == null || session.Samples.Count == 0) { ClearCursor(); return; }

        var samples = session.Samples;
        int idx = FindNearest(samples, elapsedS);
        var s = samples[idx];

        // Elapsed time to the millisecond, followed by that sample's local clock time.
        CursorTimeText = $"{s.ElapsedS:0.000}s  ·  {s.Timestamp.ToLocalTime():HH:mm:ss.fff}";
        CursorModeText = s.Mode;
        // The "0" format rounds the rotary value to a whole number.
        CursorSwitchText = s.Rotary.ToString("0");

        foreach (var c in Channels)
            c.SetCursorValue(c.Definition.Selector(s), has: true);
    }

    /// <summary>
    /// NaN with has: false marks every channel as having no cursor value.
    /// </summary>
    public void ClearCursor()
    {
        CursorTimeText = "—";
        CursorModeText = "—";
        CursorSwitchText = "—";
        foreach (var c in Channels) c.SetCursorValue(double.NaN, has: false);
    }

    /// <summary>
    /// Needs a non-empty list sorted by ElapsedS; UpdateCursor guarantees the first and the
    /// caller's data the second.
    /// </summary>
    private static int FindNearest(IReadOnlyList<LogSample> samples, double t)
    {
        // clamp
        if (t <= samples[0].ElapsedS) return 0;
        // Times outside the range snap to the first or last sample.
        if (t >= samples[^1].ElapsedS) return samples.Count - 1;

        // binary search for the insertion point
        int lo = 0, hi = samples.Count - 1;
        // Ends with lo at the first sample whose ElapsedS is at least t.
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (samples[mid].ElapsedS < t) lo = mid + 1; else hi = mid;
        }
        // lo is the first sample >= t; compare with the previous one
        if (lo > 0 && Math.Abs(samples[lo - 1].ElapsedS - t) < Math.Abs(samples[lo].ElapsedS - t))
            return lo - 1;
        return lo;
    }

    // -- dial (VM) ---------------------------------------------------------------
    [ObservableProperty] private bool _isMechUnit;
    /// <summary>
    /// Set from MechDial.LiveNeedleDeg on every dial update and reset to 0.
    /// </summary>
    [ObservableProperty] private double _dialValue;            // needle sweep angle (deg)

    // -- properties -----------------------------------------------------------------------------

    [ObservableProperty] private string _statusText = "Connect, then press Start logging";
    [ObservableProperty] private bool _isReviewMode;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _fileName = "Live";
    [ObservableProperty] private string _sessionSummary = "—";
    [ObservableProperty] private string _cursorTimeText = "—";
    [ObservableProperty] private string _cursorModeText = "—";
    [ObservableProperty] private string _cursorSwitchText = "—";
    [ObservableProperty] private string _searchFilter = "";
    /// <summary>
    /// Starts as the same idle face that ResetDial restores.
    /// </summary>
    [ObservableProperty] private MechDialSpec _dialSpec = MechDial.LiveIdleSpec(MechConstants.BladeTravelDegDefault);
    [ObservableProperty] private string _dialBladeText = "—";       // main: real blade angle
    [ObservableProperty] private string _dialBladeSub = "";         // main sublabel
    [ObservableProperty] private string _dialOpenText = "—";
    [ObservableProperty] private string _dialOpenSub = "";
    [ObservableProperty] private string _dialEncText = "—";
    [ObservableProperty] private string _dialEncSub = "";
    [ObservableProperty] private string _dialRotaryText = "—";
    [ObservableProperty] private string _dialModeText = "—";
    [ObservableProperty] private string _dialModeSub = "";
    [ObservableProperty] private string _dialFaultText = "—";
    [ObservableProperty] private bool _dialFaultActive;             // drives the Fault chip state
    /// <summary>
    /// Changing it re-evaluates both Start and Stop.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartLoggingCommand)), NotifyCanExecuteChangedFor(nameof(StopLoggingCommand))]
    private bool _isRecording;

    [ObservableProperty] private int _sampleCount;

    /// <summary>
    /// Only Start depends on the connection; Stop stays available while recording.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartLoggingCommand))]
    private bool _isConnected;

    /// <summary>
    /// Set true only when a capture is pinned by Stop.
    /// </summary>
    [ObservableProperty] private bool _canSave;

    /// <summary>Loaded log or live/recorded capture shown on the chart.</summary>
    public LogSession? Session { get; private set; }

    /// <summary>True when the current session has samples (drives the empty-state overlay).</summary>
    public bool HasSession => Session is { Samples.Count: > 0 };

    /// <summary>
    /// Live plotting needs all three conditions, which match the gate in OnSnapshot.
    /// </summary>
    public bool IsLivePlotting => IsConnected && IsRecording && !IsReviewMode;
}
