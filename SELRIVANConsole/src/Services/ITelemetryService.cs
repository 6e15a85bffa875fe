/*
 * Contract for a telemetry stream that starts on a programmer and product, raises each
 * TelemetrySnapshot through SnapshotReceived, and exposes the latest one with its time.
 */
using QuanoVex;

namespace SELRIVANConsole.Services;

public interface ITelemetryService : IDisposable
{
    TelemetrySnapshot? Latest { get; }
    DateTimeOffset? LastSnapshotUtc { get; }

    event Action<TelemetrySnapshot>? SnapshotReceived;

    SelrivanController Controller { get; }
    SelrivanProduct Product { get; }
    MechLiveState MechLive { get; }

    /// <summary>
    /// Product defaults to default(SelrivanProduct) when omitted.
    /// </summary>
    void Start(SelrivanProgrammer programmer, SelrivanProduct product = default);
    void Stop();
}
