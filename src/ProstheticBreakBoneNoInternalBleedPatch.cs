/*
 * A Harmony prefix records the owning body's internalBleeding before BreakBone runs, and the
 * postfix writes that value back, so any change the original made to it is undone when the limb is
 * a prosthetic.
 */
using HarmonyLib;
using UnityEngine;

// Keeps Limb.BreakBone from raising internal bleeding when the broken limb is a prosthetic.
[HarmonyPatch(typeof(Limb), "BreakBone")]
internal class ProstheticBreakBoneNoInternalBleedPatch
{
    private class State { public bool isProsthetic; public float internalBleed; }

    private static void Prefix(Limb __instance, out State __state)
    {
        __state = new State();
        if (__instance == null || __instance.body == null) return;
        if (__instance.GetComponent<ProstheticLimb>() == null) return; // not a prosthetic
        __state.isProsthetic = true;
        __state.internalBleed = __instance.body.internalBleeding;
    }

    private static void Postfix(Limb __instance, State __state)
    {
        // isProsthetic stays false whenever the prefix returned early, so ordinary limbs and limbs
        // without a body keep whatever BreakBone set.
        if (!__state.isProsthetic || __instance == null || __instance.body == null) return;
        __instance.body.internalBleeding = __state.internalBleed;
    }
}
