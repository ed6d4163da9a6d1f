using HarmonyLib;
using UnityEngine;

// Non-metal prosthetics never fracture. Metal prosthetics may break, but the body's
// internal bleeding is kept as it was before the fracture.
[HarmonyPatch(typeof(Limb), "BreakBone")]
class ProstheticNoFracturePatch
{
    static bool Prefix(Limb __instance, out float __state)
    {
        // NaN means no snapshot was taken, and the postfix then does nothing.
        __state = float.NaN;
        if (__instance == null || __instance.isHead) return true;
        var prosthetic = __instance.GetComponent<ProstheticLimb>();
        if (prosthetic == null) return true;

        // Returning false skips BreakBone entirely for non-metal kinds.
        if (!LimbUpdateProstheticPatch.IsMetalKind(prosthetic))
            return false; // rubber/soft: no fracture effects

        if (__instance.body != null) __state = __instance.body.internalBleeding;
        return true;
    }

    static void Postfix(Limb __instance, float __state)
    {
        if (float.IsNaN(__state) || __instance?.body == null) return;
        // Undo any internal bleeding the fracture added.
        if (__instance.body.internalBleeding > __state)
            __instance.body.internalBleeding = __state;
    }
}
