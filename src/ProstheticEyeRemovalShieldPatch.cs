/*
 * When the head limb carries a ProstheticEye, AbsorbEyeRemoval decides: true skips Body.RemoveEye,
 * false runs it; a missing body, limb or component also lets it run.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Body), "RemoveEye")]
static class ProstheticEyeRemovalShieldPatch {
    static bool Prefix(Body __instance) {
        if (__instance == null || __instance.limbs == null || __instance.limbs.Length == 0) return true;
        Limb limb = __instance.limbs[0];
        if (limb == null) return true;
        ProstheticEye eyeCtl = limb.GetComponent<ProstheticEye>();
        if (eyeCtl == null) return true;
        return !eyeCtl.AbsorbEyeRemoval();
    }
}
