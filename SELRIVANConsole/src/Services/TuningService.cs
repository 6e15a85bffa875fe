/*
 * Thin async wrappers that run blocking SelrivanController calls on the thread pool, so callers
 * can await them. Each map is read with a query command plus begin and end markers, and written
 * with a CSV command. Calibration values are sent one key at a time through WriteCalKey. Nothing
 * is kept between calls besides the log, and the controller is passed in every time.
 */
using QuanoVex;

namespace SELRIVANConsole.Services;

public sealed class TuningService : ITuningService
{
    private readonly IAppLog _log;

    public TuningService(IAppLog log) => _log = log;

    public Task<bool> EnsureAuthAsync(SelrivanController c) => Task.Run(() =>
    {
        // A controller that is already authenticated returns at once; only a real attempt, given
        // 2500, is logged.
        if (c.IsAuthenticated) return true;
        var ok = c.Authenticate(2500);
        _log.Detail(ok ? "AUTH2 OK" : "AUTH2 failed");
        return ok;
    });

    public Task<(float[] street, float[] race)> ReadMapsAsync(SelrivanController c) => Task.Run(() =>
    {
        // Street is read before race, as two separate exchanges inside one task.
        var s = c.ReadMap("S?", "SCURVE", "SEND");
        var r = c.ReadMap("R?", "RCURVE", "REND");
        return (s, r);
    });

    public Task<Dictionary<string, float>> ReadCalAsync(SelrivanController c) => Task.Run(c.ReadCal);

    public Task<bool> WriteStreetAsync(SelrivanController c, float[] v) => Task.Run(() => c.WriteCsv("SW:", v));
    public Task<bool> WriteRaceAsync(SelrivanController c, float[] v) => Task.Run(() => c.WriteCsv("RW:", v));
    /// <summary>Valet map (V?).</summary>
    public Task<float[]> ReadValetAsync(SelrivanController c) => Task.Run(() => c.ReadMap("V?", "VCURVE", "VEND"));
    public Task<bool> WriteValetAsync(SelrivanController c, float[] v) => Task.Run(() => c.WriteCsv("VW:", v));
    /// <summary>Launch map (T?).</summary>
    public Task<float[]> ReadLaunchAsync(SelrivanController c) => Task.Run(() => c.ReadMap("T?", "TCURVE", "TEND"));
    public Task<bool> WriteLaunchAsync(SelrivanController c, float[] v) => Task.Run(() => c.WriteCsv("TW:", v));
    /// <summary>Limits map (L?).</summary>
    public Task<float[]> ReadLimitsAsync(SelrivanController c) => Task.Run(() => c.ReadMap("L?", "LCURVE", "LEND"));

    /// <summary>
    /// The &amp;&amp; chain stops at the first key that fails, so later keys are not sent and the
    /// result is false, while keys already written stay written. WriteAdaptAsync behaves the same
    /// and sends its two booleans as 1 or 0.
    /// </summary>
    public Task<bool> WritePidAsync(SelrivanController c, float kp, float ki, float kd, float duty) =>
        Task.Run(() => c.WriteCalKey("KP", kp) && c.WriteCalKey("KI", ki)
                       && c.WriteCalKey("KD", kd) && c.WriteCalKey("DUTY", duty));

    public Task<bool> WriteAdaptAsync(SelrivanController c, float learnS, float forgetS, float rocDead, float rocMax, bool freeze, bool onlyAdaptive) =>
        Task.Run(() => c.WriteCalKey("LEARN", learnS) && c.WriteCalKey("FORGET", forgetS)
                       && c.WriteCalKey("ROCDEAD", rocDead) && c.WriteCalKey("ROCMAX", rocMax)
                       && c.WriteCalKey("FREEZE", freeze ? 1 : 0)
                       && c.WriteCalKey("ONLY", onlyAdaptive ? 1 : 0));

    public Task<bool> WriteScoreAsync(SelrivanController c, float score) =>
        Task.Run(() => c.WriteCalKey("SCORE", score));

    /// <summary>
    /// Writes 7 limit bands plus the valet value (LW: = 8 columns; trailing value = valet).
    /// Bands not supplied by the caller are written as 0.
    /// </summary>
    public Task<bool> WriteLimitsAsync(SelrivanController c, float[] maxClose7, float valet) => Task.Run(() =>
    {
        // The array is always 8 wide. Entries past the seventh are dropped and missing ones stay
        // 0, so a 5-element array writes five values, two zeros, then the valet value.
        float[] all = new float[8];
        var n = Math.Min(7, maxClose7.Length);
        for (int i = 0; i < n; i++) all[i] = maxClose7[i];
        all[7] = valet;
        return c.WriteCsv("LW:", all);
    });

    public Task<bool> WriteCalKeyAsync(SelrivanController c, string key, float value) =>
        Task.Run(() => c.WriteCalKey(key, value));

    public Task<FaultLog?> ReadFaultsAsync(SelrivanController c) => Task.Run(c.ReadFaults);

    public Task<bool> ClearStoredFaultsAsync(SelrivanController c) => Task.Run(c.ClearStoredFaults);

    public Task<bool> BurnAsync(SelrivanController c) => Task.Run(() => c.SendSimple("CS", "OK"));
}
