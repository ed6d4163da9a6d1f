/*
 * Treadmill leg augments are tracked per body. Each leg whose augment is switched on, has a
 * battery and is not yet full slows the body and gains charge from movement. Body patches feed
 * charge into ChargeActiveLegs from three sources (per-frame walking, squat workouts and jumps)
 * and scale the leg-speed and max-speed getters by the debuff factor. Charge is stored in a
 * ProstheticLimb mod slot or a BioAugmentSlot, and reaching the full threshold switches the
 * augment off, which also ends its slowdown. Recent charging is timestamped so the sound and the
 * thigh overlay can show it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

internal static class TreadmillTuning
{
    public const float DebuffPerLeg = 0.25f;
    public const float DebuffFloor = 0.2f;
    public const float ChargePerJumpUnits = 1.5f;
    public const float WalkChargePerSec = 0.3f;
    public const float FullThreshold = 0.999f;
    public const string ModId = "augment_treadmill";
    public const float LargeBatteryThreshold = 200f;
    public const float LargeChargeEfficiency = 0.5f;

    /// <summary>
    /// Batteries with a maximum above 200 charge at half rate.
    /// </summary>
    public static float ChargeEfficiency(float maxCharge) =>
        maxCharge > LargeBatteryThreshold ? LargeChargeEfficiency : 1f;
}

/// <summary>
/// Treadmill leg augment: active legs slow the body down and charge their
/// battery from walking, squats and jumps, switching off once full.
/// </summary>
internal static class TreadmillRules
{
    private const float ChargeVisualHold = 0.35f;

    /// <summary>
    /// Both maps are keyed by Body instance. One holds the workout type from the last DoWorkout
    /// call; the other holds the Time.time of the last frame that charged any leg.
    /// </summary>
    private static readonly Dictionary<Body, bool> _squatting = new Dictionary<Body, bool>();
    private static readonly Dictionary<Body, float> _lastCharge = new Dictionary<Body, float>();

    public static void SetWorkoutIsSquat(Body body, bool isSquat)
    {
        if (body != null) _squatting[body] = isSquat;
    }

    public static bool IsSquatWorkout(Body body)
    {
        return body != null && _squatting.TryGetValue(body, out bool squat) && squat;
    }

    /// <summary>True if the leg carries an active, not yet full treadmill with a battery.</summary>
    private static bool IsChargeableTreadmill(Limb leg)
    {
        ProstheticLimb prosthetic = leg.GetComponent<ProstheticLimb>();
        if (prosthetic != null)
        {
            int slot = prosthetic.FindModSlot(TreadmillTuning.ModId);
            // A leg counts only while switched on, fitted with a battery whose maximum is
            // positive, and below 0.999 condition. A ProstheticLimb takes priority; the
            // BioAugmentSlot is checked only on legs without one.
            return slot >= 0
                && prosthetic.GetModActive(slot)
                && !string.IsNullOrEmpty(prosthetic.GetModBatteryType(slot))
                && prosthetic.GetModBatteryMax(slot) > 0f
                && prosthetic.GetModCondition(slot) < TreadmillTuning.FullThreshold;
        }

        BioAugmentSlot bio = leg.GetComponent<BioAugmentSlot>();
        return bio != null
            && bio.HasAugment(TreadmillTuning.ModId)
            && bio.modActive
            && !string.IsNullOrEmpty(bio.batteryType)
            && bio.batteryMax > 0f
            && bio.condition < TreadmillTuning.FullThreshold;
    }

    public static int CountActiveTreadmillLegs(Body body)
    {
        if (body?.legLimbs == null) return 0;
        int count = 0;
        foreach (Limb leg in body.legLimbs)
        {
            if (leg == null || leg.dismembered) continue;
            if (IsChargeableTreadmill(leg)) count++;
        }
        return count;
    }

    private static float DebuffFactor(Body body)
    {
        int legs = CountActiveTreadmillLegs(body);
        if (legs <= 0) return 1f;
        // Each counted leg removes 0.25 from the factor, with a floor of 0.2: one leg gives 0.75,
        // two give 0.5, and four would give 0 but are held at 0.2. Full legs are not counted, so
        // the slowdown ends as each battery fills.
        return Mathf.Max(TreadmillTuning.DebuffFloor, 1f - TreadmillTuning.DebuffPerLeg * legs);
    }

    public static float DebuffFactorFor(Body body) => DebuffFactor(body);

    private static void StampCharged(Body body)
    {
        if (body != null) _lastCharge[body] = Time.time;
    }

    public static bool RecentlyCharged(Body body)
    {
        return body != null
            && _lastCharge.TryGetValue(body, out float last)
            && Time.time - last < ChargeVisualHold;
    }

    public static bool IsBodyMoving(Body body)
    {
        if (body == null) return false;
        // A body that is neither grounded nor standing counts as still.
        if (!body.grounded && !body.standing) return false;
        float speed = body.rb != null ? Mathf.Abs(body.rb.velocity.x) : 0f;
        // Only horizontal velocity is measured; below 0.05 the body counts as still.
        return speed >= 0.05f;
    }

    public static bool IsLegCharging(Limb thigh)
    {
        if (thigh == null || thigh.dismembered) return false;
        Body body = thigh.body;
        // Per-leg charging state combines the body-wide timestamp with this leg's own eligibility.
        // A full or switched-off leg therefore shows as not charging even while another leg
        // charges.
        if (body == null || !RecentlyCharged(body)) return false;
        return IsChargeableTreadmill(thigh);
    }

    public static void ChargeActiveLegs(Body body, float units)
    {
        if (body?.legLimbs == null || units <= 0f) return;
        bool charged = false;
        foreach (Limb leg in body.legLimbs)
        {
            if (leg == null || leg.dismembered) continue;

            ProstheticLimb prosthetic = leg.GetComponent<ProstheticLimb>();
            if (prosthetic != null)
            {
                int slot = prosthetic.FindModSlot(TreadmillTuning.ModId);
                if (slot < 0 || !prosthetic.GetModActive(slot)) continue;
                float max = prosthetic.GetModBatteryMax(slot);
                if (max <= 0f || string.IsNullOrEmpty(prosthetic.GetModBatteryType(slot))) continue;
                float condition = prosthetic.GetModCondition(slot);
                if (condition >= TreadmillTuning.FullThreshold) continue;

                // Condition is a 0–1 fraction, so units are multiplied by efficiency and divided
                // by battery maximum. Example: a 1.5-unit jump into a battery with max 100 takes
                // 0.5 to 0.515. With max 300 it adds only 1.5 × 0.5 / 300 = 0.0025.
                float next = Mathf.Min(1f, condition + units * TreadmillTuning.ChargeEfficiency(max) / max);
                prosthetic.SetModCondition(slot, next);
                charged = true;
                // The same units go to every eligible leg independently. A leg that crosses 0.999
                // is switched off in the same pass.
                if (next >= TreadmillTuning.FullThreshold) AutoOffProsthetic(body, prosthetic, slot);
            }
            else
            {
                BioAugmentSlot bio = leg.GetComponent<BioAugmentSlot>();
                if (bio == null || !bio.HasAugment(TreadmillTuning.ModId) || !bio.modActive) continue;
                if (bio.batteryMax <= 0f || string.IsNullOrEmpty(bio.batteryType)) continue;
                if (bio.condition >= TreadmillTuning.FullThreshold) continue;

                bio.condition = Mathf.Min(1f, bio.condition + units * TreadmillTuning.ChargeEfficiency(bio.batteryMax) / bio.batteryMax);
                charged = true;
                if (bio.condition >= TreadmillTuning.FullThreshold) AutoOffBio(body, leg, bio);
            }
        }
        // The timestamp is set only when at least one leg actually took charge.
        if (charged) StampCharged(body);
    }

    private static void AutoOffProsthetic(Body body, ProstheticLimb p, int slot)
    {
        // The active check makes the alert and sound fire once per fill.
        if (!p.GetModActive(slot)) return;
        p.SetModActive(slot, false);
        NotifyFull(body);
        if (ProstheticsPlugin.GallanixEnabled)
        {
            // Multiplayer sync identifies the leg by its index in body.limbs, using rootLimb when
            // set. If the limb is not found there, nothing is sent.
            int index = System.Array.IndexOf(body.limbs, p.rootLimb ?? p.GetComponent<Limb>());
            if (index >= 0) GallanixMPBridge.SendTmActive(body, index, false);
        }
    }

    private static void AutoOffBio(Body body, Limb rootLimb, BioAugmentSlot bio)
    {
        if (!bio.modActive) return;
        bio.modActive = false;
        NotifyFull(body);
        if (ProstheticsPlugin.GallanixEnabled)
        {
            int index = System.Array.IndexOf(body.limbs, rootLimb);
            if (index >= 0)
                GallanixMPBridge.SendBioSlot(body, index, true, bio.modId, bio.condition, bio.batteryType, bio.batteryMax, bio.modActive);
        }
    }

    private static void NotifyFull(Body body)
    {
        // Only the local player sees the alert; the off sound plays for any body.
        if (body == PlayerCamera.main?.body)
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.treadmill_battery_full"), false);
        AugmentSfx.Play("treadmill_off");
    }
}

[HarmonyPatch(typeof(Body), "get_legSpeedMult")]
class TreadmillLegSpeedPatch
{
    static void Postfix(Body __instance, ref float __result)
    {
        if (__instance == null) return;
        // The getter result is multiplied by the debuff factor on every read, and the legs are
        // recounted each time.
        __result *= TreadmillRules.DebuffFactorFor(__instance);
    }
}

[HarmonyPatch(typeof(Body), "get_actualMaxSpeed")]
class TreadmillMaxSpeedPatch
{
    static void Postfix(Body __instance, ref float __result)
    {
        if (__instance == null) return;
        __result *= TreadmillRules.DebuffFactorFor(__instance);
    }
}

[HarmonyPatch(typeof(Body), "DoWorkout")]
class TreadmillSquatTrackPatch
{
    static void Prefix(Body __instance, Body.WorkoutType type)
    {
        // This is recorded before the workout runs, so the Update patch can tell squats from other
        // workouts while exercising is true.
        TreadmillRules.SetWorkoutIsSquat(__instance, type == Body.WorkoutType.Squat);
    }
}

/// <summary>
/// Squat workouts charge at the full walking rate; walking charges in
/// proportion to the current speed. Drives the charging loop for the local player.
/// </summary>
[HarmonyPatch(typeof(Body), "Update")]
class TreadmillWalkChargePatch
{
    static void Postfix(Body __instance)
    {
        if (__instance?.legLimbs == null) return;
        float dt = Time.deltaTime;
        bool moving = TreadmillRules.IsBodyMoving(__instance);
        if (dt > 0f)
        {
            // Squats take priority over walking and charge at the full 0.3 units per second
            // whatever the speed.
            if (__instance.exercising && TreadmillRules.IsSquatWorkout(__instance))
            {
                TreadmillRules.ChargeActiveLegs(__instance, TreadmillTuning.WalkChargePerSec * dt);
            }
            else if (moving)
            {
                float speed = __instance.rb != null ? Mathf.Abs(__instance.rb.velocity.x) : 0f;
                float maxSpeed = __instance.actualMaxSpeed;
                // Walking charge scales with speed as a fraction of actualMaxSpeed, which the
                // debuff patch has already reduced. Example: at 0.02 s per frame and half of max
                // speed, 0.3 × 0.02 × 0.5 = 0.003 units go to each eligible leg.
                float fraction = maxSpeed > 0.01f ? Mathf.Clamp01(speed / maxSpeed) : 0f;
                if (fraction > 0f)
                    TreadmillRules.ChargeActiveLegs(__instance, TreadmillTuning.WalkChargePerSec * dt * fraction);
            }
        }

        if (__instance == PlayerCamera.main?.body)
        {
            // The loop plays only while charge arrived within the hold window and at least one leg
            // can still charge, so it stops once the last battery fills.
            bool charging = TreadmillRules.RecentlyCharged(__instance)
                && TreadmillRules.CountActiveTreadmillLegs(__instance) > 0;
            TreadmillChargeSound.SetCharging(charging);
        }
    }
}

[HarmonyPatch(typeof(Body), "Jump")]
class TreadmillJumpChargePatch
{
    static void Prefix(Body __instance, out float __state)
    {
        // Vertical velocity before the jump is saved so the postfix can compare against it.
        __state = __instance != null && __instance.rb != null ? __instance.rb.velocity.y : 0f;
    }

    static void Postfix(Body __instance, float __state)
    {
        if (__instance == null || __instance.rb == null) return;
        float vy = __instance.rb.velocity.y;
        // Charge is given only if the jump raised vertical velocity by more than 0.5 and left it
        // at 40% of jumpSpeed or more. Calls that did not launch the body give nothing.
        if (vy <= __state + 0.5f || vy < __instance.jumpSpeed * 0.4f) return;
        TreadmillRules.ChargeActiveLegs(__instance, TreadmillTuning.ChargePerJumpUnits);
    }
}
