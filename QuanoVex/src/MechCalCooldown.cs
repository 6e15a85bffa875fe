namespace QuanoVex;

/// <summary>
/// Models the firmware's two-phase MECH cooldown from <c>CAL?</c> polls and <c>ERR:COOLDOWN</c> refusals:
/// the release rule, refusal/report seeding and the remaining-seconds arithmetic.
/// </summary>
public sealed class MechCalCooldown
{
    /// <summary>
    /// Set only at the first idle poll after a motor run; while null and _reported is false,
    /// SecondsUntilReady returns 0.
    /// </summary>
    private DateTimeOffset? _endAt;
    private float _usedAtEnd;
    private int _caltoAtEnd;
    /// <summary>True once the firmware has PROVEN it reports the cooldown ('CD' key or an ERR:COOLDOWN refusal).</summary>
    private bool _reported;
    private DateTimeOffset? _readyAt;

    /// <summary>True once the firmware has PROVEN it reports the cooldown (CD key or a refusal). NOT "the CAL? poll
    /// succeeded".</summary>
    public bool FixedCooldown => _reported;

    /// <summary>Last live SecondsLeft seen while the motor ran — the source of 'used', since SecondsLeft stops
    /// updating once the firmware releases the motor.</summary>
    private int _lastLeft = -1;

    /// <summary>
    /// Branch order matters. A CD key beats everything, so a motor-on poll that also carries CD
    /// never feeds _lastLeft. Only motor-off polls without CD can anchor the release.
    /// </summary>
    public void Observe(MechCalStatus s, int calto, DateTimeOffset now)
    {
        if (s.CooldownS is { } cooldown)
        {
            _reported = true;                            // new firmware always reports CD, motor or idle
            _endAt = null;
            _lastLeft = -1;
            // A CD of zero or less clears the floor, so the unit reads Ready at once.
            _readyAt = cooldown > 0 ? now.AddSeconds(cooldown) : null;
        }
        else if (s.MotorOn)
        {
            _lastLeft = s.SecondsLeft;                   // keep feeding the used-seconds source
            _endAt = null;                               // motor (re)started — the wait is live again
        }
        else if (_lastLeft >= 0 && _endAt == null)
        {
            // CALTO release.  Only the first idle poll counts: later idle polls must not push the anchor forward.
            _endAt = now;
            _caltoAtEnd = calto;
            // Example: calto 60 with last live SecondsLeft 15 gives 45 used. The clamp keeps a
            // SecondsLeft above calto from giving a negative figure.
            _usedAtEnd = Math.Max(0, calto - _lastLeft);
            // This disarms the branch until the motor runs again, since a new anchor needs a fresh
            // live SecondsLeft.
            _lastLeft = -1;
        }
    }

    /// <summary>
    /// A start the unit refused up front because its cooldown has not run out.
    /// Seeds the floor from the refusal's own remaining seconds so the timer matches the unit the
    /// instant the click is attempted, rather than waiting for the next CAL? poll.
    /// </summary>
    public void ObserveRefusal(int seconds, DateTimeOffset now)
    {
        _reported = true;                                // an ERR:COOLDOWN refusal reports the real clock by definition
        _endAt = null;
        // Replaces any CAL? release estimate; a zero or negative refusal clears the floor.
        _readyAt = seconds > 0 ? now.AddSeconds(seconds) : null;
    }

    public int SecondsUntilReady(DateTimeOffset now)
    {
        // _reported is never reset here, so once set the release estimate is never consulted
        // again.
        if (_reported)
        {
            // CD IS the floor — the same figure the firmware's ERR:COOLDOWN uses — so the timer and
            // Ready agree with it.
            if (_readyAt is { } ready && ready > now)
            {
                // Ceil: never show Ready a fraction before retries can succeed.
                return (int)Math.Ceiling((ready - now).TotalSeconds);
            }
            return 0;
        }
        if (!(_endAt is { } end))
        {
            return 0;
        }
        // Estimate from the used time recorded at release and the time elapsed since.
        var estimated = _usedAtEnd - 0.5 * (now - end).TotalSeconds - (_caltoAtEnd / 2.0);
        return estimated > 0 ? (int)Math.Ceiling(estimated * 2.0) : 0;
    }

    /// <summary>Seconds asked for by an "ERR:COOLDOWN:&lt;s&gt;" refusal line, or null if it is not one.</summary>
    public static int? ParseRefusalSeconds(string reply)
    {
        if (reply == null)
        {
            return null;
        }
        // Trim drops the reply's line ending so the prefix and the number both match.
        var t = reply.Trim();
        if (!t.StartsWith("ERR:COOLDOWN:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // An empty or non-numeric tail gives null. A leading sign is accepted, so a negative value
        // can come back.
        return int.TryParse(t["ERR:COOLDOWN:".Length..], System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var s)
            ? s : null;
    }
}
