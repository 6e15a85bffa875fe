namespace QuanoVex;

/// <summary>State of the Mechanical calibrator.</summary>
public enum MechCalState
{
    /// <summary>
    /// Unknown is 0 so an unset state reads as Unknown rather than Off.
    /// </summary>
    Unknown = 0,
    Off = 1,
    Arm = 2,
    Blocked = 3,
    Seat = 4,
    Hold = 5,
    Done = 6,
    Timeout = 7,
    Aborted = 8,
}

/// <summary>
/// Where the current dial reading sits in the Mechanical calibration launch
/// window. Independent of <see cref="MechCalState"/>.
/// </summary>
public enum MechCalWindow
{
    /// <summary>No open-window information available.</summary>
    NotOpen,

    /// <summary>Inside the launch window.</summary>
    InWindow,

    /// <summary>Past the upper end of the launch window.</summary>
    TooFar,
}

/// <summary>
/// The Mechanical dial's operator-facing zone.
/// </summary>
public enum MechDialZone
{
    /// <summary>Source silent or at idle.</summary>
    Idle,
    /// <summary>Above idle but below the window.</summary>
    Below,
    /// <summary>Inside the window.</summary>
    InWindow,
    /// <summary>Past the upper end of the window.</summary>
    Above,
    /// <summary>Live boost.</summary>
    Live,
    /// <summary>Fault.</summary>
    Fault,
}
