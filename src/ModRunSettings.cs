/// <summary>
/// Reads the current run's settings. A missing key, or a value of another type, gives the default.
/// </summary>
internal static class ModRunSettings
{
    public static bool Bool(string key, bool def)
        => WorldGeneration.runSettings != null && WorldGeneration.runSettings.TryGetValue(key, out var v) && v is bool b ? b : def;

    public static float Float(string key, float def)
    {
        if (WorldGeneration.runSettings == null || !WorldGeneration.runSettings.TryGetValue(key, out var v)) return def;
        return v is float f ? f : v is int i ? i : v is double d ? (float)d : def;
    }
}
