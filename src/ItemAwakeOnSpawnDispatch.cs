using HarmonyLib;
using UnityEngine;

// Runs the registered on-spawn handler for an item's id when the item wakes.
[HarmonyPatch(typeof(Item), "Awake")]
internal class ItemAwakeOnSpawnDispatch
{
    private static void Postfix(Item __instance)
    {
        if (__instance == null || string.IsNullOrEmpty(__instance.id)) return;
        // Items with no registered handler, or a null one, are ignored.
        if (!ProstheticsPlugin._onSpawnHandlers.TryGetValue(__instance.id, out var handler) || handler == null) return;
        // A throwing handler is logged as a warning rather than propagated out of Awake.
        try { handler(__instance.gameObject); }
        catch (System.Exception ex) { ProstheticsPlugin.Log?.LogWarning("onSpawn(" + __instance.id + ") failed: " + ex.Message); }
        ProstheticsPlugin.Log?.LogInfo("[BatDiag] awake-dispatch cleared id=" + __instance.id);
    }
}

// Diagnostics: logs the battery state of every item with an on-spawn handler
// at Start and one frame later.
[HarmonyPatch(typeof(Item), "Start")]
internal class AugmentBatterySpawnDiag
{
    private static void Postfix(Item __instance)
    {
        if (__instance == null || string.IsNullOrEmpty(__instance.id)) return;
        if (!ProstheticsPlugin._onSpawnHandlers.ContainsKey(__instance.id)) return;
        Dump("Start", __instance);
        // The follow-up dump is skipped when there is no plugin instance to run the coroutine.
        ProstheticsPlugin.Instance?.StartCoroutine(Frame1(__instance));
    }

    private static System.Collections.IEnumerator Frame1(Item it)
    {
        // Waits one frame so the dump shows state after other Start logic.
        yield return null;
        // The item may have been destroyed during that frame.
        if (it != null) Dump("Start+1f", it);
    }

    private static void Dump(string tag, Item it)
    {
        BatteryItem bat = it.battery;
        string b = bat != null ? $"'{bat.batteryType}'/{bat.maxCharge:F0} notSpawn={bat.notSpawnWithBattery}" : "<no-batt-comp>";
        ProstheticsPlugin.Log?.LogInfo($"[BatDiag] {tag} id={it.id} bat={b} cond={it.condition:F3}");
    }
}

// Strips the battery from the cached template of each of our ids the moment it
// is created, so clones of it never start out charged.
[HarmonyPatch(typeof(CUCoreLib.Helpers.CustomInstantiate), "GetOrCreateTemplate")]
internal class CustomTemplateBatteryStripPatch
{
    private static void Postfix(string id, GameObject __result)
    {
        if (__result == null || string.IsNullOrEmpty(id)) return;
        if (!ProstheticsPlugin._onSpawnHandlers.ContainsKey(id)) return;
        BatteryItem bat = __result.GetComponent<BatteryItem>();
        if (bat == null) return;
        // No battery type, zero max charge and zero condition, so every clone of this template
        // starts empty.
        bat.notSpawnWithBattery = true;
        bat.batteryType = "";
        bat.maxCharge = 0f;
        Item it = __result.GetComponent<Item>();
        if (it != null) it.condition = 0f;
        // Logged once per id, not on every template request.
        if (!_logged.Contains(id)) { _logged.Add(id); ProstheticsPlugin.Log?.LogInfo("[BatteryStrip] template stripped id=" + id); }
    }
    private static readonly System.Collections.Generic.List<string> _logged =
        new System.Collections.Generic.List<string>();
}

// Flags our ids as not spawning with a battery before BatteryItem.Awake runs,
// so they are not filled with a random charge.
[HarmonyPatch(typeof(BatteryItem), "Awake")]
internal class BatteryItemAwakeNoSpawnFillPatch
{
    /// <summary>
    /// As a Prefix this sets the flag before BatteryItem.Awake itself runs.
    /// </summary>
    private static void Prefix(BatteryItem __instance)
    {
        if (__instance == null) return;
        Item it = __instance.GetComponent<Item>();
        if (it == null || string.IsNullOrEmpty(it.id)) return;
        if (!ProstheticsPlugin._onSpawnHandlers.ContainsKey(it.id)) return;
        __instance.notSpawnWithBattery = true;
    }
}
