using System;

using UnityEngine;

using HarmonyLib;

/// <summary>Wetness and chain-health curves shared by the leg speed and attack patches.</summary>
static class DebuffCurves
{
    // No effect up to 15 wetness; above it the factor falls linearly to floor at 100.
    public static float WetnessFactor(float wetness, float floor)
    {
        // Example with floor 0.5: wetness 57.5 gives t = 42.5/85 = 0.5 and a factor of 0.75.
        // Wetness 100 or more gives the floor.
        if (wetness <= 15f) return 1f;
        float t = Mathf.Clamp01((wetness - 15f) / 85f);
        return Mathf.Lerp(1f, floor, t);
    }

    /// <summary>
    /// Lowest muscle health among the prosthetic limbs of the downstream chain,
    /// mapped from 1 (healthy) down to floor (at 0 health).
    /// </summary>
    public static float ChainHpFactor(ProstheticLimb p, float floor)
    {
        if (p == null || p.rootLimb == null) return 1f;
        // Starting at 100 means a chain with no prosthetic limbs, or only healthy ones, returns 1.
        float minHp = 100f;
        foreach (var limb in ProstheticLimb.GetDownstreamChain(p.rootLimb))
        {
            if (limb == null) continue;
            if (limb.GetComponent<ProstheticLimb>() == null) continue;
            if (limb.muscleHealth < minHp) minHp = limb.muscleHealth;
        }
        if (minHp >= 100f) return 1f;
        // Example with floor 0.1: minHp 40 gives t = 0.6 and a factor of 1 - 0.6*0.9 = 0.46.
        float t = 1f - Mathf.Clamp01(minHp / 100f);
        return Mathf.Lerp(1f, floor, t);
    }

    /// <summary>
    /// Blends between 1 and the wetness curve by the total skin damage below 90 across the chain's
    /// prosthetic limbs. Example for a leg: two limbs at skin 45 give defect 90 and t = 1/3. At
    /// wetness 100 the curve is 0.5, so the result is 0.833.
    /// </summary>
    public static float WetnessFactorWithSkinProtection(ProstheticLimb p, float wetness, bool isLeg)
    {
        if (p == null || p.rootLimb == null) return 1f;
        if (wetness <= 15f) return 1f;
        int armCount = 0;
        float totalDefect = 0f;
        foreach (var limb in ProstheticLimb.GetDownstreamChain(p.rootLimb))
        {
            if (limb == null) continue;
            if (limb.GetComponent<ProstheticLimb>() == null) continue;
            armCount++;
            // Skin health at or above 90 adds no defect.
            if (limb.skinHealth < 90f) totalDefect += 90f - limb.skinHealth;
        }
        if (armCount == 0) return 1f;
        if (totalDefect <= 0f) return 1f;
        // Full blend at 270 total defect, for example three limbs with skin 0.
        float t          = Mathf.Clamp01(totalDefect / 270f);
        // Legs floor at 0.5. Arms floor at 0.1, or at 0 when the chain has three or more
        // prosthetic limbs.
        float floor      = isLeg ? 0.5f : (armCount >= 3 ? 0f : 0.1f);
        float wetDebuff  = WetnessFactor(wetness, floor);
        return Mathf.Lerp(1f, wetDebuff, t);
    }
}

/// <summary>
/// Prosthetic of the main hand (Body.handSlot). Falls back to any "Hand*" limb
/// among the slot's useLimbs. Results are resolved to the chain's root prosthetic.
/// </summary>
static class MainHandProstheticRules
{
    /// <summary>
    /// Returns null when handSlot is outside the slots array.
    /// </summary>
    public static ProstheticLimb Get(Body body)
    {
        if (body?.slots == null) return null;
        int idx = body.handSlot;
        if (idx < 0 || idx >= body.slots.Length) return null;
        return GetForSlot(body.slots[idx]);
    }

    public static ProstheticLimb GetForSlot(InventorySlot slot)
    {
        if (slot == null) return null;
        var p = slot.limb?.GetComponent<ProstheticLimb>();
        if (p != null) return ToRoot(p);
        if (slot.useLimbs != null)
            foreach (var limb in slot.useLimbs)
            {
                if (limb == null || limb.gameObject == null || limb.gameObject.name == null) continue;
                // The fallback only considers useLimbs whose GameObject name starts with "Hand".
                if (!limb.gameObject.name.StartsWith("Hand")) continue;
                p = limb.GetComponent<ProstheticLimb>();
                if (p != null) return ToRoot(p);
            }
        return null;
    }

    public static ProstheticLimb ToRoot(ProstheticLimb p)
    {
        if (p == null) return null;
        // A limb with no root counts as its own root. If the root carries no ProstheticLimb, p
        // itself is returned.
        if (p.rootLimb == null) return p;
        var r = p.rootLimb.GetComponent<ProstheticLimb>();
        return r ?? p;
    }

    /// <summary>
    /// Same as GetForSlot but only matches when the hand slot's anchor limb 
    /// directly carries a ProstheticLimb. No "any Hand* fallback". Result is
    /// resolved to the root prosthetic.
    /// </summary>
    public static ProstheticLimb GetForSlotStrict(InventorySlot slot)
    {
        if (slot == null || slot.limb == null) return null;
        var p = slot.limb.GetComponent<ProstheticLimb>();
        return p != null ? ToRoot(p) : null;
    }
}

/// <summary>
/// Scales each prosthetic leg's share of the vanilla leg speed by its kind's
/// legSpeedMultiplier (0.7 for an inactive titanium leg) and by the wetness
/// debuff, then adds a bonus per titanium thigh.
/// </summary>
[HarmonyPatch(typeof(Body), nameof(Body.legSpeedMult), MethodType.Getter)]
static class ProstheticLegSpeedPatch
{
    static void Postfix(Body __instance, ref float __result)
    {
        if ((__instance == null) || __instance.legLimbs == null) return;
        int n = __instance.legLimbs.Length;
        if (n == 0) return;
        foreach (var ll in __instance.legLimbs)
        {
            if (ll == null) continue;
            var p = ll.GetComponent<ProstheticLimb>();
            if (p == null) continue;
            float mult = p.Kind.legSpeedMultiplier;
            // An inactive titanium leg uses 0.7 whatever its kind's multiplier is.
            if ((p.kindId == "titanium") && (!p.IsTitaniumActive())) mult = 0.7f;
            mult *= DebuffCurves.WetnessFactorWithSkinProtection(p, __instance.wetness, isLeg: true);
            // Legs with a multiplier of exactly 1 keep their vanilla contribution unchanged.
            if (mult == 1f) continue;
            // Recalc vanilla term for this limb: remove the average contribution, then add back scaled.
            float term = (__instance.staminaStrength.Evaluate(ll.totalForce)) / (float)n;
            __result += term * (mult - 1f);
        }

        // Titanium-leg bonus: +5% per titanium thigh.
        int thighCount = TitaniumLegRules.CountTitaniumThighs(__instance);
        // Applied after the per-leg scaling. Two thighs multiply the result by 1.1.
        if (thighCount > 0) __result *= 1f + 0.05f * thighCount;
    }
}

/// <summary>Marks when Body.OnCollisionEnter2D is running.</summary>
[HarmonyPatch(typeof(Body), "OnCollisionEnter2D")]
static class TitaniumFallCollisionFlagPatch
{
    static void Prefix()
    {
        // TitaniumNoFallRagdollPatch reads this flag, so only ragdolls started during a body
        // collision are blocked.
        TitaniumFallRagdollState.InBodyCollision = true;
    }

    static void Postfix()
    {
        TitaniumFallRagdollState.InBodyCollision = false;
    }
}

/// <summary>Two titanium thighs prevent ragdolling from body collisions.</summary>
[HarmonyPatch(typeof(Body), "Ragdoll")]
static class TitaniumNoFallRagdollPatch
{
    static bool Prefix(Body __instance)
    {
        if (!TitaniumFallRagdollState.InBodyCollision) return true;
        if (__instance == null) return true;
        // Two or more titanium thighs skip Ragdoll. Any other ragdoll call runs normally.
        return TitaniumLegRules.CountTitaniumThighs(__instance) < 2;
    }
}

/// <summary>Prosthetics whose kind doesn't allow tools can't use items in hand.</summary>
[HarmonyPatch(typeof(Body), "UseItemInHand")]
static class ProstheticToolBlockPatch
{
    static bool Prefix(Body __instance)
    {
        if (__instance?.slots == null) return true;
        int idx = __instance.handSlot;
        if (idx < 0 || idx >= __instance.slots.Length) return true;
        var slot = __instance.slots[idx];
        if (slot?.limb == null) return true;
        var p = slot.limb.GetComponent<ProstheticLimb>();
        // Only the slot's anchor limb is checked, with no Hand* fallback.
        if (p == null || p.Kind.allowsTools) return true;
        // Only the player's body gets the alert. Other bodies are blocked silently.
        if (__instance == PlayerCamera.main?.body) PlayerCamera.main.DoAlert(ModLocale.T("alert.this_prosthetic_can_t_use_tools"), false);
        return false;
    }
}

static class WoodHandRules
{
    public static readonly string[] DigToolIds = { "primitivediggingtool", "makeshiftdiggingtool", "wooddiggingtool", "shovel", "woodshovel" };

    public static bool IsDigTool(string id)
    {
        if (id == null) return false;
        foreach (var d in DigToolIds) if (id == d) return true;
        return false;
    }

    public static bool IsWoodHand(InventorySlot slot)
    {
        if (slot?.limb == null) return false;
        var p = slot.limb.GetComponent<ProstheticLimb>();
        return p != null && p.kindId == "wood";
    }
}

/// <summary>Tools whose attacks are not affected by prosthetic damage multipliers.</summary>
static class ProstheticDamageExempt
{
    public static bool IsExemptTool(Body body)
    {
        if (body == null) return false;
        var item = body.GetItem(body.handSlot);
        if (item == null) return false;
        return item.id == "plasmacutter" || item.id == "heavydrill" || item.id == "minilaserdrill";
    }
}

/// <summary>
/// Main-hand attack damage multipliers. Each patch scales AttackInfo.damage and
/// structuralDamage in a Body.Attack prefix and restores them in the postfix.
/// Exempt tools are never scaled.
/// Wood hand: x0.8, and each such attack wears the hand's muscle slightly.
/// </summary>
[HarmonyPatch(typeof(Body), "Attack")]
static class WoodArmDigDebuffPatch
{
    private const float Mult = 0.8f;   // shared by Factor and Prefix/Postfix to avoid drift
    public static float Factor(Body b)
    {
        if (b?.slots == null || ProstheticDamageExempt.IsExemptTool(b)) return 1f;
        int idx = b.handSlot;
        if (idx < 0 || idx >= b.slots.Length) return 1f;
        return WoodHandRules.IsWoodHand(b.slots[idx]) ? Mult : 1f;
    }

    static void Prefix(Body __instance, AttackInfo atk, out State __state)
    {
        __state = new State();
        // Each Attack patch scales atk in place and divides back in its Postfix, so the AttackInfo
        // ends up with its original values. Factor is only evaluated here, and the Postfix relies
        // on the stored flag.
        if (atk == null || Factor(__instance) == 1f) return;
        __state.active = true;
        atk.damage *= Mult;
        atk.structuralDamage *= Mult;
    }

    static void Postfix(Body __instance, AttackInfo atk, State __state)
    {
        if (__state == null || !__state.active || atk == null) return;
        atk.damage /= Mult;
        atk.structuralDamage /= Mult;
        int idx = __instance.handSlot;
        if (idx < 0 || idx >= __instance.slots.Length) return;
        var slot = __instance.slots[idx];
        // Each scaled attack wears the wood hand's muscle by 0.0005, never below 0.
        if (slot?.limb != null) slot.limb.muscleHealth = Mathf.Max(0f, slot.limb.muscleHealth - 0.0005f);
    }

    private class State
    {
        public bool active;
    }
}

/// <summary>Titanium main hand: x1.8 attack damage.</summary>
[HarmonyPatch(typeof(Body), "Attack")]
static class TitaniumArmDamagePatch
{
    private const float Mult = 1.8f;
    public static float Factor(Body b)
    {
        if (b == null || ProstheticDamageExempt.IsExemptTool(b)) return 1f;
        var p = MainHandProstheticRules.Get(b);
        return (p != null && p.kindId == "titanium") ? Mult : 1f;
    }

    static void Prefix(Body __instance, AttackInfo atk, out State __state)
    {
        __state = new State();
        if (atk == null || Factor(__instance) == 1f) return;
        __state.active = true;
        atk.damage *= Mult;
        atk.structuralDamage *= Mult;
    }

    static void Postfix(AttackInfo atk, State __state)
    {
        if (__state == null || !__state.active || atk == null) return;
        atk.damage /= Mult;
        atk.structuralDamage /= Mult;
    }

    private class State
    {
        public bool active;
    }
}

/// <summary>Main hand with the powergrip augment switched on: x1.8 attack damage.</summary>
[HarmonyPatch(typeof(Body), "Attack")]
static class PowergripDamagePatch
{
    private const float Mult = 1.8f;
    public static float Factor(Body b)
    {
        if (b?.slots == null || ProstheticDamageExempt.IsExemptTool(b)) return 1f;
        int idx = b.handSlot;
        if (idx < 0 || idx >= b.slots.Length) return 1f;
        var handle = AugmentLookup.ForSlotChain(b.slots[idx], "augment_powergrip");
        return (handle.IsValid && handle.IsPowergripOn()) ? Mult : 1f;
    }

    static void Prefix(Body __instance, AttackInfo atk, out State __state)
    {
        __state = new State();
        if (atk == null || Factor(__instance) == 1f) return;
        __state.active = true;
        atk.damage *= Mult;
        atk.structuralDamage *= Mult;
    }

    static void Postfix(AttackInfo atk, State __state)
    {
        if (__state == null || !__state.active || atk == null) return;
        atk.damage /= Mult;
        atk.structuralDamage /= Mult;
    }

    private class State
    {
        public bool active;
    }
}

/// <summary>
/// Prosthetic main hand: attack scaled by the wetness debuff times the chain
/// health factor (floor 0.1). Factors of 0.999 and above count as 1.
/// </summary>
[HarmonyPatch(typeof(Body), "Attack")]
static class WetDegradedArmDamagePatch
{
    private const float FLOOR = 0.1f;
    public static float Factor(Body b)
    {
        if (b == null || ProstheticDamageExempt.IsExemptTool(b)) return 1f;
        var p = MainHandProstheticRules.Get(b);
        if (p == null) return 1f;
        float wetDebuff = DebuffCurves.WetnessFactorWithSkinProtection(p, b.wetness, isLeg: false);
        float chainFactor = DebuffCurves.ChainHpFactor(p, FLOOR);
        float m = wetDebuff * chainFactor;
        // Factors within 0.001 of 1 are left unapplied, so values near 1 skip the
        // multiply-then-divide step.
        return (m >= 0.999f) ? 1f : m;
    }

    // Innermost of the attack scalings (its prefix last, its postfix first), so the values put back
    // after a factor of 0 are the ones the other scalings left and undo.
    [HarmonyPriority(Priority.Last)]
    static void Prefix(Body __instance, AttackInfo atk, out State __state)
    {
        __state = new State();
        if (atk == null) return;
        float m = Factor(__instance);
        if (m == 1f) return;
        __state.active = true;
        // The Postfix divides by this stored value, not a recomputed one, so it undoes exactly
        // what was applied.
        __state.mult = m;
        __state.origDamage = atk.damage;
        __state.origStructuralDamage = atk.structuralDamage;
        atk.damage *= m;
        atk.structuralDamage *= m;
    }

    [HarmonyPriority(Priority.First)]
    static void Postfix(AttackInfo atk, State __state)
    {
        // A factor of 0 is not divided back, since that would yield infinity or NaN; the stored
        // values are put back instead.
        if (__state == null || !__state.active || atk == null) return;
        if (__state.mult <= 0f)
        {
            atk.damage = __state.origDamage;
            atk.structuralDamage = __state.origStructuralDamage;
            return;
        }
        atk.damage /= __state.mult;
        atk.structuralDamage /= __state.mult;
    }

    private class State
    {
        public float mult;
        public float origDamage;
        public float origStructuralDamage;
        public bool active;
    }
}
