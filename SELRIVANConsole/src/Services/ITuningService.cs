/*
 * Contract for reading and writing tuning data on a controller. It covers street and race maps,
 * calibration values by key, limits, valet and launch tables, PID and adaptation settings, score,
 * and stored faults, plus authentication and a burn call. Reads hand back plain arrays, tuples or
 * dictionaries, so the caller keeps any edited copy.
 */
using QuanoVex;

namespace SELRIVANConsole.Services;

/// <summary>
/// Every call takes the SelrivanController to act on. Reads return arrays or dictionaries, and writes
/// report the outcome as a bool.
/// </summary>
public interface ITuningService
{
    Task<bool> EnsureAuthAsync(SelrivanController c);
    Task<(float[] street, float[] race)> ReadMapsAsync(SelrivanController c);
    Task<Dictionary<string, float>> ReadCalAsync(SelrivanController c);
    Task<float[]> ReadLimitsAsync(SelrivanController c);
    Task<bool> WriteStreetAsync(SelrivanController c, float[] v);
    Task<bool> WriteRaceAsync(SelrivanController c, float[] v);
    Task<float[]> ReadValetAsync(SelrivanController c);
    Task<bool> WriteValetAsync(SelrivanController c, float[] v);
    Task<float[]> ReadLaunchAsync(SelrivanController c);
    Task<bool> WriteLaunchAsync(SelrivanController c, float[] v);
    Task<bool> WritePidAsync(SelrivanController c, float kp, float ki, float kd, float duty);
    /// <summary>
    /// The two bools travel with the four float adaptation parameters in a single write.
    /// </summary>
    Task<bool> WriteAdaptAsync(SelrivanController c, float learnS, float forgetS, float rocDead, float rocMax, bool freeze, bool onlyAdaptive);
    Task<bool> WriteScoreAsync(SelrivanController c, float score);
    Task<bool> WriteLimitsAsync(SelrivanController c, float[] maxClose7, float valet);
    Task<bool> WriteCalKeyAsync(SelrivanController c, string key, float value);
    Task<FaultLog?> ReadFaultsAsync(SelrivanController c);
    Task<bool> ClearStoredFaultsAsync(SelrivanController c);
    Task<bool> BurnAsync(SelrivanController c);
}
