/*
 * Counts legs whose Powersteps augment is active and charged, and scales both the body's leg speed
 * multiplier and its max speed by 1 + 0.125 per such leg. Both patches use the same count and
 * factor, so the two values rise together.
 */
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Powersteps speed: each attached leg with an active, charged Powersteps
/// augment adds 12.5% to leg speed and to max speed.
/// </summary>
static class PowerstepsRules
{
    public static int CountActivePowerstepsLegs(Body body)
    {
        if (body == null || body.legLimbs == null) return 0;
        int count = 0;
        foreach (var leg in body.legLimbs)
        {
            // Missing or dismembered legs never count.
            if (leg == null || leg.dismembered) continue;

            // A prosthetic leg is judged only by its mod slot; the BioAugmentSlot check is reached
            // only when the leg has no ProstheticLimb.
            ProstheticLimb pl = leg.gameObject.GetComponent<ProstheticLimb>();
            if (pl != null)
            {
                int slot = pl.FindModSlot("augment_powersteps");
                if (slot < 0 || !pl.GetModActive(slot)) continue;
                string bt = pl.GetModBatteryType(slot);
                // A leg needs a battery type, a positive capacity and a condition of at least
                // 0.005; a battery below that adds nothing.
                if (string.IsNullOrEmpty(bt) || pl.GetModBatteryMax(slot) <= 0f) continue;
                if (pl.GetModCondition(slot) < 0.005f)
                    continue;

                count++;
                continue;
            }

            var bio = leg.gameObject.GetComponent<BioAugmentSlot>();
            if (bio == null || !bio.HasAugment("augment_powersteps")) continue;
            if (!bio.modActive) continue;
            if (string.IsNullOrEmpty(bio.batteryType)) continue;
            if (bio.batteryMax <= 0f || bio.condition < 0.005f) continue;

            count++;
        }
        return count;
    }
}

[HarmonyPatch(typeof(Body), "get_legSpeedMult")]
internal class PowerstepsLegSpeedPatch
{
    static void Postfix(Body __instance, ref float __result)
    {
        if (__instance == null) return;
        // Recounted on every read of the getter; with two qualifying legs, 1 + 0.125 × 2 gives
        // ×1.25.
        int qualifyingLegs = PowerstepsRules.CountActivePowerstepsLegs(__instance);
        if (qualifyingLegs > 0)
            __result *= 1f + 0.125f * qualifyingLegs;
    }
}

/// <summary>Also scales <see cref="Body.actualMaxSpeed"/> — the ceiling runSpeed is
/// clamped to. Without it, extra speed gets flattened past the old cap.</summary>
[HarmonyPatch(typeof(Body), "get_actualMaxSpeed")]
internal class PowerstepsMaxSpeedPatch
{
    static void Postfix(Body __instance, ref float __result)
    {
        if (__instance == null) return;
        // Same factor as the leg speed patch, e.g. one qualifying leg raises the cap by ×1.125.
        int qualifyingLegs = PowerstepsRules.CountActivePowerstepsLegs(__instance);
        if (qualifyingLegs > 0)
            __result *= 1f + 0.125f * qualifyingLegs;
    }
}
