using HarmonyLib;
using UnityEngine;

/// <summary>
/// When the torso limb itself is cut off, drop every installed augment and clear the slots.
/// </summary>
[HarmonyPatch(typeof(Limb), nameof(Limb.Dismember))]
internal class TorsoSlotDismemberPatch
{
    /// <summary>
    /// Runs before Dismember, while the torso is still attached. An already dismembered torso is
    /// skipped so its augments are not dropped twice, and so is a dismember an earlier prefix skipped.
    /// </summary>
    static void Prefix(Limb __instance, bool __runOriginal)
    {
        if (__instance == null || __instance.dismembered || !__runOriginal) return;
        var name = __instance.gameObject.name ?? "";
        if (!name.StartsWith("UpTorso", System.StringComparison.OrdinalIgnoreCase)) return;
        var slots = __instance.GetComponent<TorsoAugmentSlots>();
        if (slots != null)
            TorsoAugmentOps.DropAndClear(__instance.body, slots);
    }
}
