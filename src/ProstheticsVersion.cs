/// <summary>
/// Exposes the mod's version string as one compile-time constant.
/// </summary>
internal static class ProstheticsVersion {
    public const string Current = "1.1.5";
}
