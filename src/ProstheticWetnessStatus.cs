using CUCoreLib.Data;

/// <summary>
/// Status type the mod's moodle contributors are registered against. CUCoreLib's registry takes a
/// status type argument, so the moodle plumbing needs a concrete status type to point at; this one
/// has no fields of its own — the moodle factories read the body's state directly.
/// <c>SaveEnabled = false</c> keeps it out of saves.
/// </summary>
[StatusOptions(SaveEnabled = false)]
public sealed class ProstheticWetnessStatus : BodyStatus
{
    /// <summary>
    /// Left empty: the factories registered against this type read the body, not this object.
    /// </summary>
    public ProstheticWetnessStatus() { }
}
