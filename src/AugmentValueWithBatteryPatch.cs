/*
 * Prices five augment ids as their base value plus the fitted battery's catalog value, and returns
 * false so the original GetValue is skipped; other items, or a null item or info, fall through to
 * it.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(ItemInfo), "GetValue")]
static class AugmentValueWithBatteryPatch {
    static bool Prefix(ItemInfo __instance, Item item, ref int __result) {
        if (item == null || __instance == null) return true;
        string id = item.id;
        if (id != "augment_steadyhand" && id != "augment_powergrip"
            && id != "augment_hacking" && id != "augment_powersteps"
            && id != "augment_treadmill") return true;
        float total = __instance.value;
        BatteryItem bat = item.battery;
        if (bat != null && !string.IsNullOrEmpty(bat.batteryType)
            && Item.GlobalItems.TryGetValue(bat.batteryType, out ItemInfo batInfo)
            && batInfo != null) {
            // Condition is clamped to 0..1; for example, base 100, battery 40 and condition 0.5
            // give 120.
            total += batInfo.value * Mathf.Clamp01(item.condition);
        }
        __result = Mathf.RoundToInt(total);
        return false;
    }
}
