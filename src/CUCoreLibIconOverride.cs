using HarmonyLib;

// Sets a contents-driven runtime icon through CUCoreLib's runtime override map.
// Reflection-resolved: CUCoreLib is an optional dependency, and its absence must
// leave the mod loading.
internal static class CUCoreLibIconOverride
{
    /// <summary>
    /// The lookup happens once, on the first call.
    /// </summary>
    private static bool _resolved;
    private static System.Reflection.MethodInfo _set;

    public static void Set(Item item, UnityEngine.Sprite sprite)
    {
        if (item == null || sprite == null) return;
        if (!_resolved)
        {
            _resolved = true;
            var apis = AccessTools.TypeByName("CUCoreLib.Patches.ItemRegistryPatches");
            _set = apis != null ? AccessTools.Method(apis, "SetRuntimeIconOverride") : null;
            ProstheticsPlugin.Log?.LogInfo(_set != null
                ? "[Extractor] using CUCoreLib SetRuntimeIconOverride for contents-driven sprites"
                : "[Extractor] CUCoreLib SetRuntimeIconOverride unavailable — relying on the re-assert postfix");
        }
        // Without the method, the call is a no-op.
        if (_set == null) return;
        // After one failure the method is dropped, so later calls skip it.
        try { _set.Invoke(null, new object[] { item, sprite }); }
        catch (System.Exception e) { _set = null; ProstheticsPlugin.Log?.LogWarning("[Extractor] SetRuntimeIconOverride failed: " + e.GetType().Name + ": " + e.Message); }
    }
}
