using HarmonyLib;
using UnityEngine;

/// <summary>Carry halving: while a Powergrip hand is on, half the weight of the
/// held item and half its container's encumbrance are taken off the total.</summary>
[HarmonyPatch(typeof(Body), "GetTotalEncumberance")]
internal class PowergripWeightPatch
{
    const float Discount = 0.5f;

    static void Postfix(Body __instance, ref float __result)
    {
        if (__instance?.slots == null) return;
        // Only slots 0 and 1 are checked. Each slot with an active Powergrip discounts its own
        // held item.
        for (int s = 0; s <= 1 && s < __instance.slots.Length; s++)
        {
            var arm = AugmentLookup.ForSlotChain(__instance.slots[s], "augment_powergrip");
            if (!arm.IsValid || !arm.IsPowergripOn()) continue;

            var held = __instance.GetItem(s);
            if (held != null)
                __result -= held.totalWeight * Discount;
            // A held container's encumbrance is discounted separately, e.g. 8 takes off another 4.
            if (held != null && held.TryGetComponent<Container>(out var heldCon))
                __result -= heldCon.GetEncumberance() * Discount;
        }
        // Floored at 0 so the discounts can never make the total negative.
        if (__result < 0f) __result = 0f;
    }
}

/// <summary>x1.5 throw speed for an item thrown from a Powergrip hand.</summary>
[HarmonyPatch(typeof(Body), "ThrowVelocity")]
internal class PowergripThrowPatch
{
    const float Boost = 1.5f;

    static void Postfix(Body __instance, ref Vector2 __result)
    {
        if (__instance?.slots == null) return;
        // The Powergrip has to be on the hand slot that throws.
        int hs = __instance.handSlot;
        if (hs < 0 || hs >= __instance.slots.Length) return;
        var arm = AugmentLookup.ForSlotChain(__instance.slots[hs], "augment_powergrip");
        if (!arm.IsValid || !arm.IsPowergripOn()) return;

        // Scale only the throw's own part, not the wielder's velocity.
        var vel = __instance.rb.velocity;
        __result = vel + (__result - vel) * Boost;
    }
}

/// <summary>A Powergrip hand keeps its item when the body is unconscious or asleep.</summary>
[HarmonyPatch(typeof(Body), "DropItem", new[] { typeof(int) })]
internal class PowergripDropGuardPatch
{
    static bool Prefix(Body __instance, int slot)
    {
        if (__instance == null) return true;
        // A conscious, awake body drops normally, Powergrip or not.
        if (__instance.conscious && !__instance.sleeping) return true;
        // Only slots 0 and 1 are guarded. Any other slot drops as usual.
        if (slot < 0 || slot > 1) return true;
        if (__instance.slots == null || slot >= __instance.slots.Length) return true;
        var arm = AugmentLookup.ForSlotChain(__instance.slots[slot], "augment_powergrip");
        if (!arm.IsValid || !arm.IsPowergripOn()) return true;
        // Returning false skips the original DropItem, so the item stays in the hand.
        return false;
    }
}

/// <summary>
/// Passive battery drain of an active Powergrip, from the prosthetic slot or,
/// when there is none, the BioAugmentSlot.
/// </summary>
[HarmonyPatch(typeof(Body), "Update")]
internal class PowergripPassiveDrainPatch
{
    // An unconscious / sleeping body drains slowly.
    const float ActiveDivisor = 6f;
    const float IdleDivisor = 1000f;

    static void Postfix(Body __instance)
    {
        if (__instance?.slots == null) return;
        if (__instance.limbs == null) return;
        float dt = Time.deltaTime;
        if (dt <= 0f) return;

        // A body that is unconscious or asleep uses IdleDivisor, which drains about 167 times
        // slower.
        float divisor = (!__instance.conscious || __instance.sleeping)
            ? IdleDivisor
            : ActiveDivisor;

        for (int s = 0; s <= 1 && s < __instance.slots.Length; s++)
        {
            var arm = AugmentLookup.ForSlotChain(__instance.slots[s], "augment_powergrip");
            if (!arm.IsValid) continue;
            // A prosthetic takes precedence. The BioAugmentSlot is used only when there is no
            // prosthetic.
            if (arm.prosthetic != null)
            {
                var pl = arm.prosthetic;
                int idx = pl.FindModSlot("augment_powergrip");
                if (idx < 0) continue;
                if (!pl.GetModActive(idx)) continue;
                float battMax = pl.GetModBatteryMax(idx);
                if (battMax <= 0f) continue;
                float cur = pl.GetModCondition(idx);
                if (cur <= 0f) continue;
                // Condition falls by dt / (battMax * divisor) each frame, so 1.0 of condition
                // lasts battMax * divisor seconds. For example, battMax 100 lasts 600s awake and
                // 100000s idle.
                float f = dt / (battMax * divisor);
                float next = Mathf.Max(0f, cur - f);
                // Skips the write when the step is too small to change the float.
                if (next == cur) continue;
                pl.SetModCondition(idx, next);
            }
            else
            {
                var bio = arm.bio;
                if (bio == null || !bio.modActive) continue;
                if (bio.batteryMax <= 0f || bio.condition <= 0f) continue;
                float f = dt / (bio.batteryMax * divisor);
                float next = Mathf.Max(0f, bio.condition - f);
                if (next == bio.condition) continue;
                bio.condition = next;
            }
        }
    }
}
