using System.IO.Ports;

namespace QuanoVex;

/// <summary>Fault code log.</summary>
public readonly record struct FaultLog(
    int      Current,   // current fault code
    int[]    Stored);   // stored fault codes
