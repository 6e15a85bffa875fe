/*
 * Drives a mechanical calibration page by turning polled MechCalStatus records into display text,
 * dial values and button gates. A MechCalibrationFlow is built lazily on the telemetry controller
 * and rebuilt when that controller changes. A 250 ms DispatcherTimer polls the flow while the page
 * is shown or a session runs. Each command sends one flow operation off the UI thread through
 * RunAsync, then polls at once so Apply refreshes everything. Telemetry snapshots separately
 * update the pedal, fault and homed indicators, and these feed Start's gating together with the
 * last status and the cooldown.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELRIVANConsole.Models;
using QuanoVex;

namespace SELRIVANConsole.ViewModels;

// Mechanical Bypass calibration page. Drives the MechCalibrationFlow: Start the session, live
// blade-position feedback, Done inside the window, Finish back to normal control, Save to keep it.
public partial class CalibrationViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly DispatcherTimer _poll;

    // flow built lazily on the connection's controller (MainViewModel.Telemetry.Controller)
    private MechCalibrationFlow _flow;
    /// <summary>
    /// Controller the cached flow was built on; Flow compares it by reference to detect a new
    /// connection.
    /// </summary>
    private SelrivanController _flowFor;

    /// <summary>
    /// _pageActive tracks tab visibility; _polling stops a timer tick and a command's poll from
    /// running f.Poll at the same time.
    /// </summary>
    private bool _pageActive, _polling;
    private MechCalStatus _status;        // last status, for the button gating
    private bool _pendingSave;            // Done recorded an OK set: Finish hints to Save

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _engineOffConfirmed;

    [ObservableProperty] private string _stateText = "—";
    [ObservableProperty] private string _sourceText = "";
    [ObservableProperty] private string _instruction = "Connect a Mechanical Bypass unit.";
    [ObservableProperty] private string _openText = "—";
    [ObservableProperty] private string _windowText = "";
    [ObservableProperty] private string _windowTone = "idle";
    [ObservableProperty] private string _timerText = "—";
    [ObservableProperty] private double _timerPct;
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private string _lastText = "—";
    [ObservableProperty] private string _cooldownText = "";
    [ObservableProperty] private string _message = "";

    [ObservableProperty] private string _pedalText = "—";
    [ObservableProperty] private bool _pedalOk;
    [ObservableProperty] private string _faultText = "—";
    [ObservableProperty] private bool _faultOk;
    [ObservableProperty] private string _homedText = "—";
    [ObservableProperty] private bool _homedOk;

    [ObservableProperty] private int _timeoutSetting = MechConstants.CalTimeoutDefaultS;
    [ObservableProperty] private string _windowRangeText = WindowRange(MechConstants.CalMinDegDefault, MechConstants.CalMaxDegDefault);
    [ObservableProperty] private double _dialValue;
    [ObservableProperty] private MechDialSpec _dialSpec =
        MechDial.CalSpec(null, MechConstants.CalMinDegDefault, MechConstants.CalMaxDegDefault,
            MechConstants.DefaultCountsPerRev);

    [ObservableProperty] private bool _canStart, _canDone, _canAbort, _canFinish, _canClose, _canSave;
    [ObservableProperty] private bool _inSession;
    [ObservableProperty] private string _finishModeText = "Console confirm (Done button)";
    /// <summary>
    /// Nonzero only when the unit reports a fixed cooldown; while it is above zero, Start stays
    /// disabled.
    /// </summary>
    private int _cooldownLeft;

    public CalibrationViewModel(MainViewModel main)
    {
        _main = main;
        // The timer is created stopped; UpdateTimer starts and stops it as the page and session
        // state change.
        _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // PollAsync catches the exceptions f.Poll throws, so a failed status read does not escape
        // this tick handler.
        _poll.Tick += async (_, _) => await PollAsync();
        // live pedal, fault and home state from telemetry (direct callback)
        main.Telemetry.SnapshotReceived += OnSnapshot;
    }

    partial void OnIsBusyChanged(bool value) => UpdateButtons();

    partial void OnEngineOffConfirmedChanged(bool value) => UpdateButtons();

    /// <summary>Page switched in or out of the tab strip.</summary>
    public void SetPageActive(bool active)
    {
        _pageActive = active;
        // Fire-and-forget: LoadAsync returns at once when there is no controller or a command is
        // still busy.
        if (active) _ = LoadAsync();
        UpdateTimer();
    }

    /// <summary>Connection changed.</summary>
    public void OnSessionChanged()
    {
        // The page is live only for a mechanical unit whose session has reached the Application
        // state.
        IsActive = _main.IsMech && _main.Connection.State is ModuleSessionState.Application;
        if (!IsActive)
        {
            // Dropping the flow and the last status makes the next connection build a fresh flow,
            // and UpdateButtons treats it as having no session.
            _flow = null;
            _flowFor = null;
            _status = null;
            _pendingSave = false;
            StateText = "—";
            InSession = false;
            Message = "";
            UpdateDial(null, MechConstants.CalMinDegDefault, MechConstants.CalMaxDegDefault);
            Instruction = _main.IsMech
                ? "Reconnecting… (a console session ends by itself 10 s after the PC goes quiet)"
                : "Connect a Mechanical Bypass unit.";
        }
        else if (_pageActive)
            _ = LoadAsync();

        UpdateTimer();
        UpdateButtons();
    }

    private void UpdateTimer()
    {
        // Polling continues while a session runs even if the tab is hidden, so the end of a
        // session is still seen and the finish mode is restored.
        bool needed = IsActive && (_pageActive || InSession);
        if (needed && !_poll.IsEnabled) _poll.Start();
        else if (!needed && _poll.IsEnabled) _poll.Stop();
    }

    private MechCalibrationFlow Flow()
    {
        SelrivanController controller = _main.Telemetry.Controller;
        if (controller == null) return null;
        // If the controller is replaced, the old flow and its state are discarded.
        if (_flow == null || _flowFor != controller)
        {
            _flow = new MechCalibrationFlow(controller);
            _flowFor = controller;
        }
        return _flow;
    }

    private async Task LoadAsync()
    {
        MechCalibrationFlow f = Flow();
        // Kept locally: a disconnect during the awaits below clears _flowFor.
        SelrivanController controller = _flowFor;
        // The busy check comes after Flow(), so the flow may be created even when loading is
        // skipped.
        if (f == null || IsBusy) return;
        IsBusy = true;
        try
        {
            // authorise, then read the unit's settings and diagnostics
            await _main.TuningService.EnsureAuthAsync(controller);
            // If the settings read fails, the previous timeout and finish-mode texts stay as they
            // are.
            bool read = await Task.Run(f.LoadSettings);
            if (read)
            {
                // The cast truncates any fractional seconds.
                TimeoutSetting = (int)f.CalTimeoutS;
                FinishModeText = f.UnitAutoFinish
                    ? "Console confirm (Done button). The unit's auto-finish (CALAUTO=1) stays for rotary sessions."
                    : "Console confirm (Done button). CALAUTO=0 on the unit.";
            }
            MechDiagnostics diag = await Task.Run(controller.ReadDiagnostics);
            if (diag != null)
            {
                HomedOk = diag.Homed;
                HomedText = diag.HomeText;
                LastText = diag.LastCalDeg.HasValue ? $"{diag.LastCalDeg.Value:0.0}°" : "never";
            }
        }
        finally { IsBusy = false; }
        // The poll runs after IsBusy is cleared, so the status shown reflects the freshly loaded
        // settings.
        await PollAsync();
    }

    // pedal, fault and home from the telemetry snapshots; snapshots may arrive off the UI thread,
    // so they are passed on to the dispatcher first
    private void OnSnapshot(TelemetrySnapshot s)
    {
        Dispatcher d = Application.Current?.Dispatcher;
        // Re-posts itself to the UI thread; if there is no Application dispatcher, the update runs
        // on the calling thread.
        if (d != null && !d.CheckAccess()) { d.BeginInvoke(() => OnSnapshot(s)); return; }
        if (!IsActive) return;
        // The pedal counts as released only when strictly below CalPedalEnterPct.
        PedalOk = s.AppPct < MechConstants.CalPedalEnterPct;
        PedalText = $"{s.AppPct:0.0} %";
        FaultOk = s.Fault == 0;
        FaultText = FaultOk
            ? "None"
            : TelemetrySnapshot.FaultDisplayName(s.Fault, SelrivanProduct.Mechanical);
        // A fault-free snapshot outside Calibrate mode is taken as proof of homing; this path only
        // ever sets Homed, never clears it.
        if (s.Mode != SelrivanMode.Calibrate && !HomedOk && FaultOk)
        {
            HomedOk = true;
            HomedText = "Homed";
        }
        UpdateButtons();
    }

    private async Task PollAsync()
    {
        MechCalibrationFlow f = Flow();
        // Returns if no controller or a poll is already in flight, so ticks never queue up.
        if (f == null || _polling) return;
        _polling = true;
        try
        {
            try
            {
                // A null status leaves the displayed state untouched.
                MechCalStatus st = await Task.Run(f.Poll);
                if (st != null) Apply(st, f);
            }
            catch (Exception ex) { _main.Log.Detail($"CAL?: {ex.Message}"); }
        }
        finally { _polling = false; }
    }

    private void Apply(MechCalStatus st, MechCalibrationFlow f)
    {
        // Captured before InSession is overwritten, so the in-session to out-of-session transition
        // can be detected below.
        bool wasInSession = InSession;
        _status = st;
        InSession = st.InSession;
        StateText = st.StateText;
        SourceText = st.Source switch
        {
            'H' => "Started from the console",
            'R' => "Started from rotary position 12 (auto-finish)",
            _ => ""
        };
        WindowRangeText = WindowRange(st.MinDeg, st.MaxDeg);
        // With no reading, the previous text is kept, except that the initial "—" becomes "never".
        LastText = st.LastDeg.HasValue ? $"{st.LastDeg.Value:0.0}°" : LastText == "—" ? "never" : LastText;
        ResultText = MechCalStatus.ResultText(st.Result);
        OpenText = MechDial.CalHasReading(st) ? $"{st.OpenDeg:0.0}°  ({st.OpenCounts} counts)" : "—";
        UpdateDial(st, st.MinDeg, st.MaxDeg);

        if (st.State == MechCalState.Hold)
        {
            (string tone, string text) = st.Window switch
            {
                MechCalWindow.NotOpen => ("low", "NOT OPEN YET — keep turning the screw in"),
                MechCalWindow.InWindow => ("pass", "PASS — inside the window"),
                _ => ("high", "FAIL — too far, back the screw out"),
            };
            WindowTone = tone;
            WindowText = text;
        }
        else if (st.State == MechCalState.Done)
        {
            WindowTone = "pass";
            WindowText = "PASS — stop set";
        }
        else
        {
            WindowTone = "idle";
            WindowText = "";
        }

        // timer: counts down the session limit while the motor runs, then shows the cooldown
        int session = Math.Max(1, (int)f.CalTimeoutS);
        int cooldownSec = f.Cooldown.SecondsUntilReady(DateTimeOffset.UtcNow);
        // Only a fixed cooldown blocks Start; the older-firmware estimate is shown as text but
        // does not gate the button.
        _cooldownLeft = f.Cooldown.FixedCooldown ? cooldownSec : 0;
        if (st.MotorOn)
        {
            TimerText = MmSs(st.SecondsLeft) + " left of the " + MmSs(session) + " session limit";
            TimerPct = Math.Clamp(100.0 * st.SecondsLeft / session, 0, 100);
        }
        else if (cooldownSec > 0 && f.Cooldown.FixedCooldown)
        {
            TimerText = "Cooldown " + MmSs(cooldownSec);
            // The bar shows the remaining cooldown against CalCooldownS and is clamped to 0–100.
            TimerPct = Math.Clamp(100.0 * cooldownSec / MechConstants.CalCooldownS, 0, 100);
        }
        else
        {
            TimerText = st.Finished ? "Motor off" : "—";
            TimerPct = 0;
        }
        CooldownText = cooldownSec <= 0
            ? ""
            : f.Cooldown.FixedCooldown
                ? $"Cooldown after the session limit: {cooldownSec} s before a new session can start"
                : $"Cooldown: about {cooldownSec} s before a new session (older firmware, 2:1 estimate)";

        // an OK set waits for Save
        if (st.State == MechCalState.Done && st.Result.Equals("OK", StringComparison.OrdinalIgnoreCase))
            _pendingSave = true;

        // For states not listed, the previous instruction is kept.
        Instruction = st.State switch
        {
            MechCalState.Off =>
                "Engine OFF (ignition on is fine), pedal released, unit homed and no fault. Start closes the blade with light load until it is seated in the bore, then holds it there.",
            MechCalState.Arm =>
                "Rotary 12: the blade will move in 2 s.",
            MechCalState.Blocked =>
                "Release the pedal (below 5 %). The valve is held open until it is released and no fault is active.",
            MechCalState.Seat =>
                "Closing the blade into the bore with light load (under 3 s)…",
            MechCalState.Hold =>
                $"Blade seated in the bore, held at {st.HoldDutyPct:0.0} % duty. SLOWLY turn the positive-stop set screw IN "
                + $"to crack the blade open until the reading sits inside the green window ({st.MinDeg:0.0}–{st.MaxDeg:0.0}°), then press Done. "
                + "If it stays at 0.0° the screw is not touching yet. Amber = too far: back the screw out.",
            MechCalState.Done =>
                $"Set: {st.OpenDeg:0.0}°. Motor is off. Press Finish to return to normal control with the new closed stop, then Save.",
            MechCalState.Timeout =>
                f.Cooldown.FixedCooldown
                    ? "The " + MmSs(session) + " session limit was reached and the blade was released. Close, wait for the 20 s cooldown, then start again."
                    : "The session time ran out and the blade was released. Close, let it cool, then start again.",
            MechCalState.Aborted => $"{MechCalStatus.ResultText(st.Result)}. Close to return to normal control.",
            _ => Instruction
        };

        // Fires once, on the poll that first sees the session gone, and is not awaited.
        if (wasInSession && !InSession)
            _ = RestoreAsync(f);        // session over (Finish, Abort or Close): restore the finish mode

        UpdateTimer();
        UpdateButtons();
    }

    private async Task RestoreAsync(MechCalibrationFlow f)
    {
        await Task.Run(f.RestoreFinishMode);
    }

    private static string MmSs(int seconds) => MechCalText.MmSs(seconds);

    private static string WindowRange(float min, float max) =>
        MechCalText.WindowRange(min, max);

    private void UpdateDial(MechCalStatus st, float min, float max)
    {
        // The dial scale uses the live counts-per-revolution from telemetry, not the default from
        // the initial spec.
        DialSpec = MechDial.CalSpec(st, min, max, _main.Telemetry.MechLive.CountsPerRev);
        DialValue = MechDial.CalNeedleDeg(st, _main.Telemetry.MechLive.CountsPerRev);
    }

    // Start needs the engine off, the pedal released, no fault and no cooldown; Done needs a console
    // session holding inside the window; Finish follows a set stop.
    private void UpdateButtons()
    {
        MechCalStatus s = _status;
        bool ready = IsActive && !IsBusy;
        // Start also needs no open session, the operator's engine-off checkbox, and no fixed
        // cooldown remaining.
        CanStart = ready && (s == null || !s.InSession)
                   && EngineOffConfirmed && PedalOk && FaultOk && _cooldownLeft <= 0;
        // Only console-started sessions ('H') can be confirmed here; rotary-started sessions
        // finish on the unit.
        CanDone = ready && s != null && s.State == MechCalState.Hold
                  && s.Window == MechCalWindow.InWindow && s.Source == 'H';
        CanAbort = ready && s != null && s.MotorOn;
        CanFinish = ready && s != null && s.State == MechCalState.Done;
        // In Done the Finish button replaces Close, and both call Exit.
        CanClose = ready && s != null && s.InSession && s.State != MechCalState.Done;
        // Settings can only be saved while no session is open.
        CanSave = ready && (s == null || !s.InSession);
    }

    // one command round trip off the UI thread, then a poll right away
    private async Task RunAsync(Func<MechCalibrationFlow, string> op, string okText)
    {
        MechCalibrationFlow f = Flow();
        if (f == null) return;
        IsBusy = true;
        try
        {
            // The operation returns null on success or an error code string; its text is built
            // with the last cooldown refusal time.
            string result = await Task.Run(() => op(f));
            Message = result == null ? okText : MechCalibrationFlow.ErrorText(result, f.LastCooldownRefusalS);
            _main.Log.Info(result == null ? $"Calibration: {okText}" : $"Calibration: {result}");
        }
        finally { IsBusy = false; }
        await PollAsync();
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        // Cleared first, so a Finish in the new session hints to Save only if that session's Done
        // recorded an OK set.
        _pendingSave = false;
        await RunAsync(f => f.Start(), "Started");
        // Re-evaluates polling after the post-command poll, in case the session state has just
        // changed.
        UpdateTimer();
    }

    [RelayCommand]
    private async Task DoneAsync()
    {
        // The status is captured before the await, so ConfirmDone receives the reading the
        // operator saw when pressing Done.
        MechCalStatus st = _status;
        if (st == null) return;
        await RunAsync(f => f.ConfirmDone(st), "Done: stop set");
    }

    [RelayCommand]
    private async Task AbortAsync()
        => await RunAsync(f => f.Abort(), "Aborted, motor released");

    [RelayCommand]
    private async Task FinishAsync()
    {
        // The message is chosen when the command is called, based on whether an OK set is still
        // waiting to be saved.
        await RunAsync(f => f.Exit(), _pendingSave ? "Finished — press Save to keep it" : "Finished");
    }

    [RelayCommand]
    private async Task CloseSessionAsync() =>
        await RunAsync(f => f.Exit(), "Closed");

    // write the session limit to the unit
    [RelayCommand]
    private async Task ApplyTimeoutAsync()
    {
        // Out-of-range entries are pulled to the nearest bound, CalTimeoutMinS or CalTimeoutMaxS,
        // before being sent.
        int t = Math.Clamp(TimeoutSetting, MechConstants.CalTimeoutMinS, MechConstants.CalTimeoutMaxS);
        TimeoutSetting = t;     // show the clamped value
        // A false return from SetTimeout is reported as the "TIMEOUT" error code.
        await RunAsync(f => f.SetTimeout(t) ? null : "TIMEOUT", $"Session limit {MmSs(t)} (Save to keep)");
    }

    /// <summary>Store the settings on the unit (CS).</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        await RunAsync(f => f.Save() ? null : "TIMEOUT", "Saved to the unit (CS)");
        // The Save hint is cleared after the round trip, whatever its result.
        _pendingSave = false;
        // By now IsBusy is false again, so the reload is not skipped.
        await LoadAsync();      // settings panel shows the stored values
    }
}
