/*
 * Two prefix/postfix pairs put values back after a game method runs: the body's internalBleeding
 * around Limb.ImpactDamage, and the target limb's skinHealth and pain around Item.Defibrillate.
 * Each prefix takes the snapshot only when the limb carries a ProstheticLimb. The matching postfix
 * then overwrites whatever the original method did to those fields. Muscle health is not restored
 * after defibrillation.
 */
using HarmonyLib;
using UnityEngine;

// Keeps Limb.ImpactDamage from raising internal bleeding when the hit limb is a prosthetic.
[HarmonyPatch(typeof(Limb), "ImpactDamage")]
internal class ProstheticImpactDamageNoInternalBleedPatch
{
    private class State { public bool isProsthetic; public float internalBleed; }

    private static void Prefix(Limb __instance, out State __state)
    {
        // State is created before any early return, so the postfix never gets null and reads
        // isProsthetic as false.
        __state = new State();
        if (__instance == null || __instance.body == null) return;
        if (__instance.GetComponent<ProstheticLimb>() == null) return;
        __state.isProsthetic = true;
        __state.internalBleed = __instance.body.internalBleeding;
    }

    private static void Postfix(Limb __instance, State __state)
    {
        if (!__state.isProsthetic || __instance == null || __instance.body == null) return;
        __instance.body.internalBleeding = __state.internalBleed;
    }
}

// Prevents a prosthetic limb from taking skin damage or pain when defibrillated.
[HarmonyPatch(typeof(Item), "Defibrillate")]
internal class ProstheticDefibrillateNoDamagePatch
{
    private class State { public bool isProsthetic; public float skin; public float pain; }

    /// <summary>
    /// The limb comes from DefibInfo rather than __instance, so a null info or a null limb leaves
    /// nothing recorded.
    /// </summary>
    private static void Prefix(Item.DefibInfo info, out State __state)
    {
        __state = new State();
        Limb limb = info?.limb;
        if (limb == null || limb.GetComponent<ProstheticLimb>() == null) return;
        __state.isProsthetic = true;
        __state.skin = limb.skinHealth;
        __state.pain = limb.pain;
    }

    private static void Postfix(Item.DefibInfo info, State __state)
    {
        if (!__state.isProsthetic) return;
        Limb limb = info?.limb;
        if (limb == null) return;
        limb.skinHealth = __state.skin;
        limb.pain = __state.pain;
    }
}
