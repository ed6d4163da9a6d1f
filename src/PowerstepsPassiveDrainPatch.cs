using HarmonyLib;
using UnityEngine;

/// <summary>
/// Active Powersteps drain their battery while worn, every frame Body.Update
/// runs — faster while conscious and awake, much slower while unconscious or
/// asleep. Covers both carriers: ProstheticLimb's modules and legacy
/// BioAugmentSlot augments.
/// </summary>
[HarmonyPatch(typeof(Body), "Update")]
internal class PowerstepsPassiveDrainPatch
{
    // Battery divisor while conscious and awake.
    private const float ActiveDivisor = 4f;
    // Battery divisor while unconscious or asleep.
    private const float IdleDivisor = 1000f;

    private static void Postfix(Body __instance)
    {
        if (__instance?.legLimbs == null) return;
        float deltaTime = Time.deltaTime;
        // A paused or zero-length frame drains nothing.
        if (deltaTime <= 0f) return;
        float divisor = !__instance.conscious || __instance.sleeping ? IdleDivisor : ActiveDivisor;

        foreach (Limb limb in __instance.legLimbs)
        {
            if (limb == null || limb.dismembered) continue;

            ProstheticLimb prosthetic = limb.GetComponent<ProstheticLimb>();
            // A limb with a ProstheticLimb never falls back to BioAugmentSlot, even without a
            // powersteps module.
            if (prosthetic != null)
            {
                int slot = prosthetic.FindModSlot("augment_powersteps");
                if (slot < 0) continue;
                if (!prosthetic.GetModActive(slot)) continue;
                float fullMax = prosthetic.GetModBatteryMax(slot);
                // A non-positive battery max skips the limb, which also keeps the divisor below
                // from being zero or negative.
                if (fullMax <= 0f) continue;
                float cond = prosthetic.GetModCondition(slot);
                if (cond <= 0f) continue;
                // Drain per second is 1/(fullMax*divisor): with fullMax 10, awake loses 0.025 per
                // second and asleep 0.0001.
                float newCond = Mathf.Max(0f, cond - deltaTime / (fullMax * divisor));
                // A tiny drain can round to no change, and then the write is skipped.
                if (newCond == cond) continue;
                prosthetic.SetModCondition(slot, newCond);
            }
            else
            {
                BioAugmentSlot aug = limb.GetComponent<BioAugmentSlot>();
                if (aug == null || !aug.HasAugment("augment_powersteps") || !aug.modActive) continue;
                if (aug.batteryMax <= 0f || aug.condition <= 0f) continue;
                float drain = deltaTime / (aug.batteryMax * divisor);
                float newCond = Mathf.Max(0f, aug.condition - drain);
                if (newCond == aug.condition) continue;
                aug.condition = newCond;
            }
        }
    }
}
