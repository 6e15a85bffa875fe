using QuanoVex;

namespace SELRIVANConsole.Services;

/// <summary>
/// Subscribes to SELRIVAN telemetry on an open programmer's serial port.
/// </summary>
public sealed class TelemetryService : ITelemetryService, IDisposable
{
    private SelrivanController? _controller;

    public TelemetrySnapshot? Latest { get; private set; }
    public DateTimeOffset? LastSnapshotUtc { get; private set; }

    /// <summary>Live controller when streaming.</summary>
    public SelrivanController? Controller => _controller;

    /// <summary>Product the streaming controller was started as; Unknown when not streaming.</summary>
    public SelrivanProduct Product { get; private set; } = SelrivanProduct.Unknown;

    public event Action<TelemetrySnapshot>? SnapshotReceived;

    public void Start(SelrivanProgrammer programmer, SelrivanProduct product = SelrivanProduct.Unknown)
    {
        // Stops any earlier controller first, so only one subscribes to the port.
        Stop();
        if (programmer.UnderlyingPort == null || !programmer.IsOpen)
            throw new InvalidOperationException("Programmer port is not open.");

        Product = product;
        // MechLive restarts from empty on every Start. Only Mechanical snapshots feed it.
        MechLive.Reset();
        _controller = new SelrivanController(programmer.UnderlyingPort, product);
        _controller.SnapshotReceived += s =>
        {
            if (product == SelrivanProduct.Mechanical)
                MechLive.Update(s);
            Latest = s;
            LastSnapshotUtc = DateTimeOffset.UtcNow;
            SnapshotReceived?.Invoke(s);
        };
        _controller.Start();
    }

    public void Stop()
    {
        try { _controller?.Dispose(); } catch { }
        _controller = null;
        // LastSnapshotUtc is kept after Stop. Latest and Product are cleared.
        Latest = null;
        Product = SelrivanProduct.Unknown;
    }

    public void Dispose() => Stop();

    /// <summary>Live transient state accumulated across snapshots; reset on <see cref="Start"/>.</summary>
    public MechLiveState MechLive { get; } = new();
}
