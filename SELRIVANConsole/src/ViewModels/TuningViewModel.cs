/*
 * Holds the calibration tab's state for two controller products: the Hellcat path and the
 * Mechanical Bypass (IsMech) path. The maps, PID, adaptive-blend and per-setting rows are read
 * from the module, edited here, and written back and burned. OnSessionChanged decides whether a
 * load is due, and EnsureLoaded pulls values once per session; telemetry snapshots update the live
 * readouts on the UI thread. The _applying flag lets bulk assignment from the module or a profile
 * set many properties without each change hook writing to the module or rebuilding the hint. Most
 * commands branch on IsMech first, because the two products store and burn different sets of keys.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ScottPlot;
using QuanoVex;
using Microsoft.Win32;

namespace SELRIVANConsole.ViewModels;

/// <summary>
/// Calibration tab: boost-by-pedal maps, valet close limit, and the PID.
/// </summary>
public partial class TuningViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Set only after a complete read from the module. It is cleared on product change, on
    /// disconnect and by Reload, so that EnsureLoaded reads again.
    /// </summary>
    private bool _loaded = false;
    /// <summary>
    /// DIRINV as last read from or burned to the module in a Mechanical Bypass session. It stays
    /// null until then. BurnMechAsync compares against it so that an unchanged direction is not
    /// rewritten.
    /// </summary>
    private float? _loadedDirInv;
    /// <summary>
    /// True while values are copied in bulk. The partial On...Changed hooks then skip their module
    /// writes and hint updates, and the caller refreshes the hint once at the end.
    /// </summary>
    private bool _applying;

    [ObservableProperty] private string _authStatus = "Calibration locked";
    [ObservableProperty] private bool   _isBusy;
    [ObservableProperty] private bool   _isActive;      // Application state
    [ObservableProperty] private string _statusMessage = "";

    // ---- axis (pedal %) ----
    public ObservableCollection<FloatCell> AppAxis { get; } = new();
    // Mechanical Bypass: the LEAST stage map.
    public ObservableCollection<FloatCell> LeastValues { get; } = new();

    // ---- maps ----
    public ObservableCollection<FloatCell> StreetValues { get; } = new();
    public ObservableCollection<FloatCell> RaceValues   { get; } = new();
    public ObservableCollection<FloatCell> ValetValues  { get; } = new();
    public LiveViewModel Live => _main.Live;

    public void CommitStageFieldClamps()
    {
    }

    // ---- scalars ----
    [ObservableProperty] private float _kp = 5.0f;
    [ObservableProperty] private float _ki = 1.0f;
    [ObservableProperty] private float _kd = 0.5f;
    [ObservableProperty] private float _dutyCap = 60f;
    [ObservableProperty] private float _valetMaxClose = 40f;   // valet closes at most this much further

    // ---- live ----
    [ObservableProperty] private string _modeText = "—";
    [ObservableProperty] private float  _appPct;
    [ObservableProperty] private float  _desired;
    [ObservableProperty] private float  _actual;
    [ObservableProperty] private float  _error;
    [ObservableProperty] private float  _duty;
    [ObservableProperty] private float  _score = 50f;
    [ObservableProperty] private string _blendText = "Centered";

    // ---- adaptive blend tuning (rotary 8) ----
    [ObservableProperty]
    private string _adaptHint = "Rotary 8 only. Hard tip-in eases toward Race; calm moving pedal eases toward Street. Rest holds the mix.";
    [ObservableProperty] private bool   _hasRotaryFeatures = true;   // session-derived
    [ObservableProperty] private bool  _isNoRotary;
    [ObservableProperty] private bool  _isMech;                     // Mechanical Bypass session
    [ObservableProperty] private string _limitsText = "—";          // MB: controller-cap readback line
    /// <summary>
    /// Seven per-band limit values. EnsureLoaded overwrites them from the module's limits readback,
    /// and Burn sends them back unchanged beside the valet close limit.
    /// </summary>
    private float[] _maxClose = new float[] { 0, 60, 65, 70, 75, 80, 100 };
    [ObservableProperty] private float _learnS    = 300f;
    [ObservableProperty] private float _forgetS   = 2400f;
    [ObservableProperty] private float _rocDead   = 50f;
    [ObservableProperty] private float _rocMax    = 50f;
    [ObservableProperty] private bool  _freezeAdapt;
    [ObservableProperty] private bool  _onlyOnAdaptive;
    [ObservableProperty] private bool  _invertDir;

    public TuningViewModel(MainViewModel main)
    {
        _main = main;
        float[] street = new[] { 100f, 100f, 80f, 65f, 50f, 35f, 30f, 25f, 20f, 10f, 0f };
        float[] race   = new[] { 100f, 100f, 70f, 50f, 30f, 14f, 5f, 0f, 0f, 0f, 0f };
        // Stock-close defaults: at 100 % throttle = 100 - valetMaxClosePct(40) = 60.
        float[] valet  = new[] { 100f, 100f, 95f, 90f, 85f, 80f, 75f, 70f, 65f, 62f, 60f };
        // Builds eleven cells per map, indices 0..10, on a pedal axis of 0, 10, ..., 100 %. For
        // example, cell 10 of the valet default is 60, which matches 100 minus the default
        // ValetMaxClose of 40.
        for (int i = 0; i <= 10; i++)
        {
            AppAxis.Add(new FloatCell { Index = i, Value = i * 10 });
            StreetValues.Add(new FloatCell { Index = i, MinValue = 0, MaxValue = 100, Value = street[i] });
            RaceValues.Add(new FloatCell   { Index = i, MinValue = 0, MaxValue = 100, Value = race[i] });
            ValetValues.Add(new FloatCell  { Index = i, MinValue = 0, MaxValue = 100, Value = valet[i] });
            LeastValues.Add(new FloatCell  { Index = i, MinValue = 0, MaxValue = 100, Value = MechDefaults.Least[i] });
        }
        // MechSettingRows is filled here, even though it is declared below, because property
        // initializers run before the constructor body.
        foreach (var d in MechSettings.All)
        {
            MechSettingRows.Add(new MechSettingRow { Def = d, Value = d.Default });
        }
        // The subscription lasts as long as the telemetry source. OnSnap may be raised from a
        // non-UI thread.
        main.Telemetry.SnapshotReceived += OnSnap;
    }

    public ObservableCollection<MechSettingRow> MechSettingRows { get; } = new();

    /// <summary>
    /// Re-derives the session flags from the connection, then either locks the tab or triggers a
    /// load.
    /// </summary>
    public void OnSessionChanged()
    {
        IsActive = _main.Connection.State == SELRIVANConsole.Models.ModuleSessionState.Application;
        HasRotaryFeatures = _main.Connection.HasRotarySwitch;
        IsNoRotary = _main.Connection.IsNoRotary;
        bool mech = _main.IsMech;
        // A switch between Hellcat and Mechanical Bypass invalidates what was loaded, because the
        // two products read different key sets.
        if (mech != IsMech) { _loaded = false; IsMech = mech; }
        // MB calibration is never rotary-gated, so the group must stay shown there.
        if (IsMech)
            HasRotaryFeatures = true;
        UpdateAdaptHint();

        if (!IsActive)
        {
            // Clearing the flag here means a later reconnect reloads from the module instead of
            // showing stale values.
            _loaded = false;
            AuthStatus = "Connect to unlock calibration";
            return;
        }

        EnsureLoaded();
    }

    /// <summary>Pulls Hellcat calibration from the module once per session, and
    /// Mechanical Bypass settings in a MECH session. Safe to call repeatedly.</summary>
    public async void EnsureLoaded()
    {
        // A second call after a successful load, or a call with no controller, does nothing. This
        // is why repeated calls from OnSessionChanged are harmless.
        if (_loaded || _main.Telemetry.Controller == null) return;
        if (IsMech) { await EnsureLoadedMechAsync(); return; }

        IsBusy = true;
        try
        {
            var ok = await _main.TuningService.EnsureAuthAsync(_main.Telemetry.Controller);
            AuthStatus = ok ? "Calibration unlocked" : "Couldn't unlock calibration";
            // On auth failure _loaded stays false, so the next session change or Reload tries
            // again.
            if (!ok) return;

            var (street, race) = await _main.TuningService.ReadMapsAsync(_main.Telemetry.Controller);
            Apply(StreetValues, street);
            Apply(RaceValues, race);

            var cal = await _main.TuningService.ReadCalAsync(_main.Telemetry.Controller);
            if (cal != null) ApplyCal(cal);

            var lim = await _main.TuningService.ReadLimitsAsync(_main.Telemetry.Controller);
            // The readback must carry at least eight values. The first seven fill _maxClose and
            // the eighth becomes ValetMaxClose. A shorter or null result leaves both as they were.
            if (lim != null && lim.Length >= 8)
            {
                for (int i = 0; i < 7 && i < lim.Length; i++) _maxClose[i] = lim[i];
                ValetMaxClose = lim[7];
            }
            var valet = await _main.TuningService.ReadValetAsync(_main.Telemetry.Controller);
            if (valet != null) Apply(ValetValues, valet);
            else ApplyValetFromMaxClose();
            _loaded = true;
            StatusMessage = "Loaded from module";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Copies the known Hellcat calibration keys into properties. A key that is absent leaves its
    /// property unchanged, and the 0/1 flags are true at 0.5 or above.
    /// </summary>
    private void ApplyCal(System.Collections.Generic.Dictionary<string, float> cal)
    {
        _applying = true;
        try
        {
            if (cal.TryGetValue("KP", out var kp)) Kp = kp;
            if (cal.TryGetValue("KI", out var ki)) Ki = ki;
            if (cal.TryGetValue("KD", out var kd)) Kd = kd;
            if (cal.TryGetValue("DUTY", out var duty)) DutyCap = duty;
            if (cal.TryGetValue("LEARN", out var learn)) LearnS = learn;
            if (cal.TryGetValue("FORGET", out var forget)) ForgetS = forget;
            // ROCDEAD = engage guard band (%/s).
            // TIPTH is the old name, still honored if only it is present.
            if (cal.TryGetValue("ROCDEAD", out var dead)) RocDead = dead;
            else if (cal.TryGetValue("TIPTH", out var tip)) RocDead = tip;
            if (cal.TryGetValue("ROCMAX", out var rocmax)) RocMax = rocmax;
            if (cal.TryGetValue("FREEZE", out var frz)) FreezeAdapt = frz >= 0.5f;
            if (cal.TryGetValue("ONLY", out var only)) OnlyOnAdaptive = only >= 0.5f;
            if (cal.TryGetValue("DIRINV", out var dir)) InvertDir = dir >= 0.5f;
        }
        finally { _applying = false; }
        // The hint is rebuilt once, after _applying is cleared, because the individual change
        // hooks were suppressed.
        UpdateAdaptHint();
    }

    /// <summary>
    /// Each valet cell becomes the larger of the street value and 100 minus ValetMaxClose. With the
    /// default 40 the floor is 60: a street value of 80 stays 80, and a street value of 30 becomes
    /// 60.
    /// </summary>
    private void ApplyValetFromMaxClose()
    {
        float floor = 100f - ValetMaxClose;
        for (int i = 0; i < ValetValues.Count && i < StreetValues.Count; i++)
            ValetValues[i].Value = Math.Max(StreetValues[i].Value, floor);
    }

    /// <summary>
    /// Copies up to the shorter of the two lengths. Extra cells keep their old values, so an
    /// 8-value array leaves cells 8..10 untouched. A null array changes nothing.
    /// </summary>
    private static void Apply(ObservableCollection<FloatCell> cells, float[]? v)
    {
        if (v == null) return;
        int n = Math.Min(cells.Count, v.Length);
        for (int i = 0; i < n; i++) cells[i].Value = v[i];
    }

    /// <summary>
    /// Takes a snapshot of the cell values in index order; this is the form every write and profile
    /// save uses.
    /// </summary>
    private static float[] ToArray(ObservableCollection<FloatCell> cells)
    {
        var a = new float[cells.Count];
        for (int i = 0; i < cells.Count; i++) a[i] = cells[i].Value;
        return a;
    }

    private void OnSnap(TelemetrySnapshot s)
    {
        var ui = System.Windows.Application.Current?.Dispatcher;
        // Re-posts itself onto the UI dispatcher when called from another thread. With no WPF
        // application there is no dispatcher, and the update runs on the caller's thread.
        if (ui != null && !ui.CheckAccess()) { ui.BeginInvoke(new Action(() => OnSnap(s))); return; }

        // Mechanical Bypass has its own mode and fault names.
        ModeText = IsMech
            ? (s.Mode == SelrivanMode.Fault ? TelemetrySnapshot.FaultDisplayName(s.Fault, SelrivanProduct.Mechanical)
                                       : TelemetrySnapshot.ModeDisplayName(s.Mode, s.Rotary,
                                             SelrivanProduct.Mechanical, s.CalState))
            : (s.Mode == SelrivanMode.Fault ? TelemetrySnapshot.FaultDisplayName(s.Fault)
                                       : TelemetrySnapshot.ModeDisplayName(s.Mode, s.Rotary));
        AppPct = s.AppPct;
        Desired = s.DesiredOpenPct;
        Actual = s.ActualOpenPct;
        Error = s.ErrorPct;
        // The readout shows only the magnitude of the duty, whatever the drive direction.
        Duty = Math.Abs(s.DutyPct);
        Score = s.Score;
        BlendText = FormatBlend(s.Score);
    }

    [RelayCommand]
    private async Task Reload() { _loaded = false; EnsureLoaded(); await Task.CompletedTask; }

    [RelayCommand]
    private async Task Burn()
    {
        if (_main.Telemetry.Controller == null) return;
        if (IsMech) { await BurnMechAsync(); return; }
        IsBusy = true;
        try
        {
            var c = _main.Telemetry.Controller;
            bool ok;
            // Without a rotary switch only the race map is written as the active map. Otherwise
            // the street map is written here.
            if (IsNoRotary)
                ok = await _main.TuningService.WriteRaceAsync(c, ToArray(RaceValues));
            else
                ok = await _main.TuningService.WriteStreetAsync(c, ToArray(StreetValues));
            // With &=, every later write is still attempted after one fails, and BurnAsync runs
            // regardless. Only the final status text reflects the combined result.
            ok &= await _main.TuningService.WritePidAsync(c, Kp, Ki, Kd, DutyCap);
            ok &= await _main.TuningService.WriteCalKeyAsync(c, "DIRINV", InvertDir ? 1 : 0);

            if (HasRotaryFeatures)
            {
                ok &= await _main.TuningService.WriteRaceAsync(c, ToArray(RaceValues));
                ok &= await _main.TuningService.WriteValetAsync(c, ToArray(ValetValues));
                ok &= await _main.TuningService.WriteAdaptAsync(c, LearnS, ForgetS, RocDead, RocMax, FreezeAdapt, OnlyOnAdaptive);
                // Valet close limit: 100 - the Valet value at 100 % pedal.
                float valetFloor = ValetValues.Count > 0 ? ValetValues[ValetValues.Count - 1].Value : 60f;
                // Worked example: a valet value of 60 at 100 % pedal gives a close limit of 40.
                // With no valet cells the floor falls back to 60, and the limit is also 40.
                float maxClosePct = 100f - valetFloor;
                ok &= await _main.TuningService.WriteLimitsAsync(c, _maxClose, maxClosePct);
            }
            ok &= await _main.TuningService.BurnAsync(c);
            StatusMessage = ok ? "Burned to module" : "Burn failed";
            _main.Log.Info(StatusMessage);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void ResetDefaults()
    {
        // Restores the shipped values into the view only. Nothing reaches flash until Burn.
        if (IsMech) { ResetMechDefaults(); return; }
        // Same values the app ships with
        float[] street = new[] { 100f, 100f, 80f, 65f, 50f, 35f, 30f, 25f, 20f, 10f, 0f };
        float[] race   = new[] { 100f, 100f, 70f, 50f, 30f, 14f, 5f, 0f, 0f, 0f, 0f };
        float[] valet  = new[] { 100f, 100f, 95f, 90f, 85f, 80f, 75f, 70f, 65f, 62f, 60f };
        
        Kp = 5f; Ki = 1f; Kd = 0.5f;
        DutyCap = 60f;
        
        // Which maps are reset follows the same rotary split as Burn: race only without a rotary
        // switch, otherwise street, plus race and valet when rotary features exist.
        if (IsNoRotary)
        {
            Apply(RaceValues, race);
        }
        else
        {
            Apply(StreetValues, street);
            
            if (HasRotaryFeatures)
            {
                Apply(RaceValues, race);
                Apply(ValetValues, valet);
                ApplyStockAdapt(); ValetMaxClose = 40;
                Score = 50; BlendText = "Centered";
                // Reset the adaptive mix to center on the module.
                if (_main.Telemetry.Controller != null) _ = CenterMixAsync();
            }
        }

        StatusMessage = "Defaults restored (not burned yet)";
    }

    [RelayCommand]
    private void SaveProfile()
    {        if (IsMech) { SaveMechProfile(); return; }
        var dlg = new SaveFileDialog
        {
            Filter = "Boost tune (*.mbt)|*.mbt", FileName = "boost-tune.mbt"
        };
        // A cancelled dialog leaves everything unchanged.
        if (dlg.ShowDialog() != true) return;
        // A Hellcat profile carries no product tag and no mech settings, which is how LoadProfile
        // tells it apart from SaveMechProfile output.
        new TuningProfile
        {
            StreetOpenPct = ToArray(StreetValues), RaceOpenPct = ToArray(RaceValues), ValetOpenPct = ToArray(ValetValues),
            Kp = Kp, Ki = Ki, Kd = Kd, DutyCapPct = DutyCap,
            ValetMaxClosePct = ValetMaxClose, AdaptLearnS = LearnS, AdaptForgetS = ForgetS,
            AdaptRocDead = RocDead, AdaptRocMax = RocMax, AdaptFreeze = FreezeAdapt,
            AdaptOnlyOnAdaptive = OnlyOnAdaptive, InvertMotorDir = InvertDir,
        }.Save(dlg.FileName);
        StatusMessage = "Profile saved";
    }

    [RelayCommand]
    private void LoadProfile()
    {
        var dlg = new OpenFileDialog { Filter = "Boost tune (*.mbt)|*.mbt" };
        if (dlg.ShowDialog() != true) return;
        var p = TuningProfile.Load(dlg.FileName);
        bool profileMech = p.IsMechanical;
        // A profile from the other product is rejected before any value is touched.
        if (profileMech != IsMech)
        {
            StatusMessage = profileMech
                ? "That profile is for the Mechanical Bypass controller"
                : "That profile is for the Hellcat controller";
            return;
        }
        if (IsMech) { ApplyMechProfile(p); return; }
        // This path does not set _applying. A changed FreezeAdapt, OnlyOnAdaptive or InvertDir is
        // therefore written to a connected module by its change hook right away.
        Apply(StreetValues, p.StreetOpenPct);
        Apply(RaceValues, p.RaceOpenPct);
        // An empty or missing valet map in the profile keeps the current valet cells.
        if (p.ValetOpenPct?.Length > 0) Apply(ValetValues, p.ValetOpenPct);
        Kp = p.Kp; Ki = p.Ki; Kd = p.Kd; DutyCap = p.DutyCapPct;
        ValetMaxClose = p.ValetMaxClosePct;
        LearnS = p.AdaptLearnS; ForgetS = p.AdaptForgetS;
        RocDead = p.AdaptRocDead; RocMax = p.AdaptRocMax; FreezeAdapt = p.AdaptFreeze;
        OnlyOnAdaptive = p.AdaptOnlyOnAdaptive; InvertDir = p.InvertMotorDir;
        UpdateAdaptHint();
        StatusMessage = "Profile loaded (not burned yet)";
    }

    [RelayCommand]
    private async Task ResetScore()
    {
        bool ok = await CenterMixAsync();
        StatusMessage = ok ? "Adaptive mix reset to center" : "Couldn't reset mix";
    }

    /// <summary>
    /// The presets set the learn/forget times and the matching ROC pair. Apart from the FREEZE
    /// write triggered when the mix was held, nothing goes to the module until Burn.
    /// </summary>
    [RelayCommand] private void PresetGentle()
    {
        LearnS = 600; ForgetS = 3600; RocDead = 70; RocMax = 70; FreezeAdapt = false;
        UpdateAdaptHint();
        StatusMessage = "Gentle adapt (not burned yet)";
    }

    [RelayCommand] private void PresetStock()
    {
        ApplyStockAdapt(); StatusMessage = "Stock adapt (not burned yet)";
    }

    [RelayCommand] private void PresetAggressive()
    {
        LearnS = 120; ForgetS = 900; RocDead = 35; RocMax = 35; FreezeAdapt = false;
        UpdateAdaptHint();
        StatusMessage = "Aggressive adapt (not burned yet)";
    }

    private void ApplyStockAdapt()
    {
        LearnS = 300; ForgetS = 2400; RocDead = 50; RocMax = 50; FreezeAdapt = false;
        UpdateAdaptHint();
    }

    /// <summary>
    /// Checked in order. Within 2 points of 50 it reads Centered, so 49 gives "Centered". Below 0.5
    /// it reads Street and above 99.5 Race. Otherwise both shares are shown, so 73 gives "27 %
    /// Street · 73 % Race".
    /// </summary>
    private static string FormatBlend(float score)
    {   // score is the mix in percent toward Race
        if (Math.Abs(score - 50f) < 2f) return "Centered";
        if (score < 0.5f) return "Street";
        if (score > 99.5f) return "Race";
        return $"{100f - score:0} % Street  ·  {score:0} % Race";
    }

    /// <summary>Unfreeze + drive the adaptive mix back to center.</summary>
    private async Task<bool> CenterMixAsync()
    {
        if (_main.Telemetry.Controller == null) return false;
        FreezeAdapt = false;     // raises FreezeAdaptChanged -> firmware unfreezes
        var c = _main.Telemetry.Controller;
        // The single & runs both writes even if the first fails, and succeeds only if both did.
        // The local Score resets only on success.
        bool ok = await _main.TuningService.WriteCalKeyAsync(c, "FREEZE", 0) &
                  await _main.TuningService.WriteScoreAsync(c, 50f);
        if (ok) { Score = 50f; BlendText = "Centered"; }
        return ok;
    }

    /// <summary>
    /// Builds the adaptive-blend explanation from the current values. A held mix shows the same
    /// text for both products.
    /// </summary>
    private void UpdateAdaptHint() {
        if (IsMech) {
            AdaptHint = FreezeAdapt
                ? "Mix is held. Uncheck Hold mix to let rotary 8 learn again."
                : $"Rotary 8 only. Pedal rate above {RocDead:0} %/s ramps toward Race (0→100 % in {LearnS:0.##} s); otherwise the mix decays back toward Street (100→0 % in {ForgetS:0.##} s).";
            return;
         }
        // The Hellcat text rounds times to whole seconds.
        AdaptHint = FreezeAdapt
         ? "Mix is held. Uncheck Hold mix to let rotary 8 learn again."
         : $"Rotary 8 only. Hard tip-in (ROC above {RocDead:0} %/s) eases toward Race over ~{LearnS:0} s. Calm moving pedal eases toward Street over ~{ForgetS:0} s. Rest or a still pedal holds the mix.";
    }

    partial void OnLearnSChanged(float value)
    {
        if (!_applying) UpdateAdaptHint();
    }

    partial void OnForgetSChanged(float value)
    {
        if (!_applying) UpdateAdaptHint();
    }

    partial void OnRocDeadChanged(float value)
    {
        if (!_applying) UpdateAdaptHint();
    }

    partial void OnRocMaxChanged(float value)
    {
        if (!_applying) UpdateAdaptHint();
    }

    /// <summary>
    /// The hint is refreshed even during bulk apply. Only the immediate FREEZE write is suppressed
    /// then, or when no controller is attached.
    /// </summary>
    partial void OnFreezeAdaptChanged(bool value)
    {
        UpdateAdaptHint();
        if (_applying || _main.Telemetry.Controller == null) return;
        _ = _main.TuningService.WriteCalKeyAsync(_main.Telemetry.Controller, "FREEZE", value ? 1 : 0);
    }

    partial void OnOnlyOnAdaptiveChanged(bool value)
    {
        if (_applying || _main.Telemetry.Controller == null) return;
        _ = _main.TuningService.WriteCalKeyAsync(_main.Telemetry.Controller, "ONLY", value ? 1 : 0);
    }

    /// <summary>
    /// Hellcat writes DIRINV to the module as soon as it is toggled. Mechanical Bypass defers it to
    /// the burn and only updates the status.
    /// </summary>
    partial void OnInvertDirChanged(bool value)
    {
        if (_applying || _main.Telemetry.Controller == null) return;
        if (IsMech)
        {
            StatusMessage = "Motor direction changes on Apply & Burn (the unit re-homes)";
            return;
        }
        _ = _main.TuningService.WriteCalKeyAsync(_main.Telemetry.Controller, "DIRINV", value ? 1 : 0);
    }


    /// <summary>
    /// Mechanical Bypass load. It reads all four maps, including the LEAST map through a blocking
    /// controller call moved off the UI thread, then the calibration and limits. Only after all of
    /// that is _loaded set.
    /// </summary>
    private async Task EnsureLoadedMechAsync() {
        var c = _main.Telemetry.Controller; if (c is null) { return; }
        IsBusy = true;
        try {
            var ok = await _main.TuningService.EnsureAuthAsync(c);
            AuthStatus = ok ? "Calibration unlocked" : "Couldn't unlock calibration";
            if (!ok) { return; }
            var (str, race) = await _main.TuningService.ReadMapsAsync(c);
            Apply(StreetValues, str); Apply(RaceValues, race);
            Apply(ValetValues, await _main.TuningService.ReadValetAsync(c));
            Apply(LeastValues, await Task.Run(c.ReadLeastMap));
            var cal = await _main.TuningService.ReadCalAsync(c);
            if (cal != null) { ApplyMechCal(cal); }
            var lim = await _main.TuningService.ReadLimitsAsync(c);
            // In a mech session the limits are shown as text only and are not copied into
            // _maxClose or ValetMaxClose.
            LimitsText = FormatMechLimits(lim);
            _loaded = true; StatusMessage = "Loaded from module"; }
        finally {
            IsBusy = false; }
    }
    /// <summary>
    /// Needs at least eight values. The seven bands are numbered from 1 and the eighth is labelled
    /// Valet, joined with three spaces, as in "1: 0   2: 60 ... Valet: 40". Null or short input
    /// gives "—".
    /// </summary>
    public static string FormatMechLimits(float[]? limits)  {
        if (limits == null || limits.Length < 8) { return "—"; }
        var parts = new System.Collections.Generic.List<string>();
        for (int band = 0; band < 7; band++) { parts.Add($"{band + 1}: {limits[band]:0}"); }
        parts.Add($"Valet: {limits[7]:0}"); return string.Join("   ", parts);
    }
    /// <summary>
    /// Same key handling as ApplyCal, plus the per-setting rows. Each row's Loaded records the
    /// module value, and BurnMechAsync uses it to detect unchanged ENCINV.
    /// </summary>
    private void ApplyMechCal(System.Collections.Generic.Dictionary<string, float> cal)  {
        _applying = true;
        try {
            if (cal.TryGetValue("KP", out var kp)) Kp = kp;
            if (cal.TryGetValue("KI", out var ki)) Ki = ki;
            if (cal.TryGetValue("KD", out var kd)) Kd = kd;
            if (cal.TryGetValue("DUTY", out var duty)) DutyCap = duty;
            if (cal.TryGetValue("LEARN", out var learn)) LearnS = learn;
            if (cal.TryGetValue("FORGET", out var forget)) ForgetS = forget;
            if (cal.TryGetValue("ROCDEAD", out var dead)) RocDead = dead;
            // ROCMAX is never read in this path; RocMax always mirrors RocDead.
            RocMax = RocDead;   // MB adapt pair is symmetric - seed ROCMAX so a later Apply can't asymmetrize the unit
            if (cal.TryGetValue("FREEZE", out var frz)) FreezeAdapt = frz >= 0.5f;
            // The ONLY flag is forced on for this product, whatever the module holds.
            OnlyOnAdaptive = true;
            if (cal.TryGetValue("DIRINV", out var dir)) {
                InvertDir = dir >= 0.5f; _loadedDirInv = dir >= 0.5f ? 1f : 0f;
            } foreach (var row in MechSettingRows) {
                if (cal.TryGetValue(row.Def.Key, out var v)) { row.Value = v; row.Loaded = v; }
            } if (cal.TryGetValue("CPR", out var cpr) && cpr > 0) _main.Telemetry.MechLive.CountsPerRev = (int)cpr;   // so % readouts use the module's scaling
            } finally {
            _applying = false; } UpdateAdaptHint();
    }
    /// <summary>Mechanical Bypass burn: the value cells go out as-is, any write failure is
    /// listed in the status line instead of burning a partially-applied table, and the
    /// controller limits are read back afterwards.</summary>
    private async Task BurnMechAsync()
    {
        var c = _main.Telemetry.Controller;
        if (c == null) return;
        IsBusy = true;
        try
        {
            var fails = new System.Collections.Generic.List<string>();
            void Check(bool ok, string what) { if (!ok) fails.Add(what); }
            // Each write is attempted and a failure only records its label, so the status can name
            // every part that failed.
            Check(await _main.TuningService.WriteStreetAsync(c, ToArray(StreetValues)), "Street");
            Check(await _main.TuningService.WriteRaceAsync(c, ToArray(RaceValues)), "Race");
            Check(await _main.TuningService.WriteValetAsync(c, ToArray(ValetValues)), "Valet");
            // Send all LEAST values in one call
            float[] leastArr = ToArray(LeastValues);
            // The whole LEAST array is sent in one blocking controller call, run on a worker
            // thread.
            Check(await System.Threading.Tasks.Task.Run(() => c.WriteLeastMap(leastArr)), "Least");
            // The duty cap sent is clamped to 10..80 %, while the property itself keeps whatever
            // was entered.
            Check(await _main.TuningService.WritePidAsync(c, Kp, Ki, Kd, Math.Clamp(DutyCap, 10f, 80f)), "PID/duty");
            // Adaptive: per-key writes off the UI thread.
            Check(await System.Threading.Tasks.Task.Run(() => c.WriteCalKey("LEARN", LearnS) && c.WriteCalKey("FORGET", ForgetS)
                                                              && c.WriteCalKey("ROCDEAD", RocDead) && c.WriteCalKey("FREEZE", FreezeAdapt ? 1f : 0f)), "Adaptive");
            foreach (var row in MechSettingRows) {
                // Read-only rows are never written.
                if (row.Def.ReadOnly) { continue; }
                // ENCINV is written only when it differs from the loaded value by at least 0.5, or
                // when no loaded value exists.
                if (row.Def.Key == "ENCINV" && row.Loaded is float lv && Math.Abs(lv - row.Value) < 0.5f) { continue; }   // picker reopen is NOT intent
                Check(await _main.TuningService.WriteCalKeyAsync(c, row.Def.Key, row.Value), row.Def.Key);
            }
            float dirVal = InvertDir ? 1f : 0f;
            // DIRINV is skipped when it matches the last loaded or burned value. When
            // _loadedDirInv is null it is always written.
            if (_loadedDirInv is float loaded && Math.Abs(loaded - dirVal) <= 0.5f) { }
            else Check(await _main.TuningService.WriteCalKeyAsync(c, "DIRINV", dirVal), "DIRINV");
            // Only on success - a partially applied table must NOT be committed to flash as if intended.
            if (fails.Count == 0) Check(await System.Threading.Tasks.Task.Run(c.SaveSettings), "CS");
            StatusMessage = fails.Count == 0 ? "Burned to module"
                                             : $"Burn failed ({string.Join(", ", fails)})";
            _main.Log.Info(StatusMessage);
            // Only a fully applied burn becomes the new loaded baseline.
            if (fails.Count == 0)
            {
                _loadedDirInv = dirVal;
                // The baselines advance only after a clean burn, so a failed burn keeps comparing
                // against the old module state.
                foreach (var row in MechSettingRows) row.Loaded = row.Value;
            }
            // re-read the controller limits
            var lim = await _main.TuningService.ReadLimitsAsync(c);
            LimitsText = FormatMechLimits(lim);
        }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// The maps come from MechDefaults. Read-only rows and ENCINV keep their current values, and
    /// the scalars are set under _applying so that no FREEZE or DIRINV write happens immediately.
    /// </summary>
    private void ResetMechDefaults()  {
        Apply(StreetValues, MechDefaults.Street); Apply(RaceValues, MechDefaults.Race);
        Apply(ValetValues, MechDefaults.Valet); Apply(LeastValues, MechDefaults.Least);
        _applying = true; try { Kp = 3f; Ki = 0.1f; Kd = 0.5f; DutyCap = 43.1f;
            LearnS = 0.5f; ForgetS = 2f; RocDead = 50f; RocMax = 50f; FreezeAdapt = false;
            foreach (var row in MechSettingRows) { if (!row.Def.ReadOnly && row.Def.Key != "ENCINV") row.Value = row.Def.Default; }
        } finally { _applying = false; }
        UpdateAdaptHint();
        StatusMessage = "Defaults restored (not burned yet)";
    }
    /// <summary>
    /// Read-only rows are left out of the saved settings. ROCMAX is saved as RocDead and the ONLY
    /// flag as true, matching how ApplyMechCal treats this product.
    /// </summary>
    private void SaveMechProfile()  {
        var d = new SaveFileDialog { Filter = "Boost tune (*.mbt)|*.mbt", FileName = "mech-bypass-tune.mbt" };
        if (d.ShowDialog() != true) return;
        var vals = new System.Collections.Generic.Dictionary<string, float>();
        foreach (var row in MechSettingRows) { if (!row.Def.ReadOnly) vals[row.Def.Key] = row.Value; }
        new TuningProfile { Product = TuningProfile.ProductMech, StreetOpenPct = ToArray(StreetValues), RaceOpenPct = ToArray(RaceValues), ValetOpenPct = ToArray(ValetValues),
            LeastOpenPct = ToArray(LeastValues),
            Kp = Kp, Ki = Ki, Kd = Kd, DutyCapPct = DutyCap, AdaptLearnS = LearnS, AdaptForgetS = ForgetS,
            AdaptRocDead = RocDead, AdaptRocMax = RocDead, AdaptFreeze = FreezeAdapt, AdaptOnlyOnAdaptive = true,
            InvertMotorDir = InvertDir, MechSettings = vals }.Save(d.FileName);
        StatusMessage = "Profile saved";
    }
    /// <summary>
    /// Null maps in the profile leave those cells unchanged (see Apply). RocMax is again tied to
    /// the profile's RocDead.
    /// </summary>
    private void ApplyMechProfile(TuningProfile p) {
        Apply(StreetValues, p.StreetOpenPct);
         Apply(RaceValues, p.RaceOpenPct); Apply(ValetValues, p.ValetOpenPct);
         Apply(LeastValues, p.LeastOpenPct);
         _applying = true; try { Kp = p.Kp; Ki = p.Ki; Kd = p.Kd; DutyCap = p.DutyCapPct;
             LearnS = p.AdaptLearnS; ForgetS = p.AdaptForgetS; RocDead = p.AdaptRocDead; RocMax = p.AdaptRocDead; FreezeAdapt = p.AdaptFreeze; InvertDir = p.InvertMotorDir;
             if (p.MechSettings != null) {
                foreach (var row in MechSettingRows) {
                    // Keys missing from the profile, and read-only rows, keep their current
                    // values. Row.Loaded is not changed, so ENCINV is still compared against the
                    // module value at burn time.
                    if (!row.Def.ReadOnly && p.MechSettings.TryGetValue(row.Def.Key, out var v)) row.Value = v;
                }   } } finally { _applying = false; } UpdateAdaptHint();
            StatusMessage = "Profile loaded (not burned yet)";
        
    }
}
