namespace QuanoVex;

/// <summary>Rig product identification.</summary>
public enum SelrivanProduct
{
    /// <summary>
    /// Unknown is 0 so a default-initialized value means unidentified.
    /// </summary>
    Unknown = 0,
    Hellcat = 1,
    Mechanical = 2,
}

/// <summary>Hellcat hardware variant.</summary>
public enum HcVariant
{
    Unknown = 0,
    Rotary = 1,
    NoRotary = 2,
}

/// <summary>Control mode as reported on the telemetry line.</summary>
public enum SelrivanMode
{
    /// <summary>
    /// Unknown is 0, matching what ParseMode returns for unrecognized or empty tags.
    /// </summary>
    Unknown = 0,
    Off = 1,
    NoBoost = 2,
    Limiter = 3,
    Adaptive = 4,
    Street = 5,
    Race = 6,
    Valet = 7,
    Calibrate = 8,
    Fault = 9,
}
