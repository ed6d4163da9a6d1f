using System;
using System.Collections.Generic;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using UnityEngine;

/// <summary>
/// Each factory returns null for a null or dead body. It builds at most once per frame through its
/// own frame stamp.
/// </summary>
internal static class Moodles
{
    private const string ArmIconId = "prosthetics_wet_arm";
    private const string LegIconId = "prosthetics_wet_leg";

    /// <summary>
    /// Guards against a second Init, which would register every contributor again.
    /// </summary>
    private static bool _initDone;

    // Floor passed to DebuffCurves.ChainHpFactor; also the bound of the first intensity band.
    private const float MuscleFloor = 0.1f;

    public static void Init()
    {
        if (_initDone) return;
        _initDone = true;

        // Arms and legs are separate contributors with separate frame stamps, so both badges can
        // show in the same frame.
        MoodleRegistry.RegisterBody<ProstheticWetnessStatus>((body, _) => BuildWetMoodle(body, legs: false));
        MoodleRegistry.RegisterBody<ProstheticWetnessStatus>((body, _) => BuildWetMoodle(body, legs: true));
        MoodleRegistry.RegisterBody<ProstheticWetnessStatus>((body, _) => BuildMuscleMoodle(body));
        MoodleRegistry.RegisterBody<ProstheticWetnessStatus>((body, _) => BuildFleshMoodle(body));
        MoodleRegistry.RegisterBody<ProstheticWetnessStatus>((body, _) => BuildTempUnstableMoodle(body));
        MoodleRegistry.RegisterBody<ProstheticWetnessStatus>((body, _) => BuildDeusActiveMoodle(body));
        MoodleRegistry.RegisterBody<ProstheticWetnessStatus>((body, _) => BuildDeusHollowMoodle(body));
        MoodleRegistry.RegisterBody<ProstheticWetnessStatus>((body, _) => PrionMoodle.Build(body));

        ProstheticsPlugin.Log?.LogInfo("[Moodles] wetness-debuff moodle contributors registered");
    }

    /// <summary>
    /// "Dead flesh" badge: shown while passive regeneration is suppressed for the body.
    /// </summary>
    private static CUCoreLib.Data.StatusMoodleDefinition BuildFleshMoodle(Body body)
    {
        if (body == null || !body.alive) return null;

        // At most one build per frame.
        int frame = Time.frameCount;
        // The stamp is shared by all bodies, so within one frame only the first call to this
        // factory builds a badge.
        if (_lastFrameFlesh == frame) return null;
        _lastFrameFlesh = frame;

        // The frame stamp is taken before this check, so the frame is used up even when no badge
        // results.
        if (!RegenRules.PassiveRegenSuppressed(body)) return null;

        return new CUCoreLib.Data.StatusMoodleDefinition
        {
            Intensity = 2,
            Icon = WetMoodleIcons.FleshIconId(),
            Name = ModLocale.Get("moodles", "deadflesh"),
            Description = ModLocale.Get("moodles", "deadflesh_dsc"),
            Critical = false,
            ChippedOnly = false,
            Important = true
        };
    }

    /// <summary>
    /// ThermalSteel instability badge: shown while <c>TsRules.InstabilityActive</c> holds for the body.
    /// </summary>
    private static CUCoreLib.Data.StatusMoodleDefinition BuildTempUnstableMoodle(Body body)
    {
        if (body == null || !body.alive) return null;

        // At most one build per frame.
        int frame = Time.frameCount;
        if (_lastFrameTemp == frame) return null;
        _lastFrameTemp = frame;

        if (!TsRules.InstabilityActive(body)) return null;

        return new CUCoreLib.Data.StatusMoodleDefinition
        {
            Intensity = 0,
            Icon = WetMoodleIcons.TempIconId(),
            Name = ModLocale.Get("moodles", "tsunstable"),
            Description = ModLocale.Get("moodles", "tsunstable_dsc"),
            Critical = true,
            ChippedOnly = false,
            Important = true
        };
    }

    /// <summary>
    /// Deus Est Machina active badge: shown while
    /// <see cref="DeusEstMachina.IsChargedActive"/> holds for the body.
    /// </summary>
    private static CUCoreLib.Data.StatusMoodleDefinition BuildDeusActiveMoodle(Body body)
    {
        if (body == null || !body.alive) return null;

        // At most one build per frame.
        int frame = Time.frameCount;
        if (_lastFrameDeusActive == frame) return null;
        _lastFrameDeusActive = frame;

        if (!DeusEstMachina.IsChargedActive(body)) return null;

        return new CUCoreLib.Data.StatusMoodleDefinition
        {
            Intensity = 8,
            Icon = WetMoodleIcons.DeusActiveIconId(),
            Name = ModLocale.Get("moodles", "deus"),
            Description = ModLocale.Get("moodles", "deus_dsc"),
            Critical = false,
            ChippedOnly = false,
            Important = true
        };
    }

    /// <summary>
    /// Deus Est Machina hollow badge: the body has achieved the soul (<c>achieved</c>) but is not
    /// currently charged (<c>charged</c> is false). A body without a <c>DeusEstMachina</c> record
    /// shows nothing.
    /// </summary>
    private static CUCoreLib.Data.StatusMoodleDefinition BuildDeusHollowMoodle(Body body)
    {
        if (body == null || !body.alive) return null;

        // At most one build per frame, as in BuildDeusActiveMoodle above.
        int frame = Time.frameCount;
        if (_lastFrameDeusHollow == frame) return null;
        _lastFrameDeusHollow = frame;

        DeusEstMachina d = DeusEstMachina.Get(body);
        // Shows only when the soul is achieved and the body is not charged. Having no record
        // counts as not achieved.
        if (d == null || !d.achieved || d.charged) return null;

        return new CUCoreLib.Data.StatusMoodleDefinition
        {
            Intensity = 0,
            Icon = WetMoodleIcons.DeusHollowIconId(),
            Name = ModLocale.Get("moodles", "hollow"),
            Description = ModLocale.Get("moodles", "hollow_dsc"),
            Critical = false,
            ChippedOnly = false,
            Important = true
        };
    }

    /// <summary>
    /// Starting at -1 lets the first call always build, since Time.frameCount is never negative.
    /// </summary>
    private static int _lastFrameArm = -1;
    private static int _lastFrameLeg = -1;
    private static int _lastFrameMuscle = -1;
    private static int _lastFrameFlesh = -1;
    private static int _lastFrameTemp = -1;
    private static int _lastFrameDeusActive = -1;
    private static int _lastFrameDeusHollow = -1;

    private static CUCoreLib.Data.StatusMoodleDefinition BuildWetMoodle(Body body, bool legs)
    {
        if (body == null || body.limbs == null || !body.alive) return null;

        // At most one build per frame for arms and one for legs.
        int frame = Time.frameCount;
        if (legs) { if (_lastFrameLeg == frame) return null; _lastFrameLeg = frame; }
        else      { if (_lastFrameArm == frame) return null; _lastFrameArm = frame; }

        // At wetness 15 or below no wet badge is shown, whatever the limbs are.
        if (body.wetness <= 15f)
            return null;

        // Starts at 1, meaning unaffected. Only factors below 0.995 lower it.
        float worst = 1f;          // lowest applicable factor seen across all wet qualifying limbs
        List<string> lines = null;

        foreach (Limb limb in body.limbs)
        {
            if (limb == null) continue;
            if (legs ? !limb.isLegLimb : !limb.isArm) continue;

            var pl = limb.GetComponent<ProstheticLimb>();
            // Only the root limb is counted, so each prosthetic gives at most one line.
            if (pl == null || pl.rootLimb != limb) continue;   // not the prosthetic's root limb

            float factor = DebuffCurves.WetnessFactorWithSkinProtection(pl, body.wetness, legs);
            if (factor >= 0.995f) continue;   // effectively unaffected

            if (factor < worst) worst = factor;

            lines ??= new List<string>();
            // The loss shown is a percentage: a factor of 0.7 is shown as 30.
            lines.Add(ModLocale.F("moodle.wet_line", LimbSideName(limb), (1f - factor) * 100f, legs ? ModLocale.T("moodle.speed") : ModLocale.T("moodle.strike_power")));
        }

        if (lines == null) return null;   // nothing qualifying is actually hurt right now

        float severity = 1f - worst;
        // Bands of severity: below 0.1 gives 0, below 0.25 gives 1, below 0.45 gives 2, otherwise
        // 3. Worst 0.7 gives severity 0.3 and intensity 2.
        int intensity = severity < MuscleFloor ? 0
                      : severity < 0.25f       ? 1
                      : severity < 0.45f       ? 2
                      :                          3;

        string bodyLine = legs ? ModLocale.T("moodle.wet_legs_dsc") : ModLocale.T("moodle.wet_arms_dsc");
        string description = bodyLine + "\n" + string.Join("\n", lines);

        return new CUCoreLib.Data.StatusMoodleDefinition
        {
            Intensity = intensity,
            Icon = WetMoodleIcons.IconIdFor(legs),
            Name = legs ? ModLocale.T("moodle.wet_legs") : ModLocale.T("moodle.wet_arms"),
            Description = description,
            Critical = false,
            ChippedOnly = false,
            Important = true
        };
    }

    /// <summary>
    /// Damaged-arm badge: shown for a body with at least one prosthetic arm below full integrity,
    /// listing each damaged arm's loss.
    /// </summary>
    private static CUCoreLib.Data.StatusMoodleDefinition BuildMuscleMoodle(Body body)
    {
        if (body == null || body.limbs == null || !body.alive) return null;

        // At most one build per frame.
        int frame = Time.frameCount;
        if (_lastFrameMuscle == frame) return null;
        _lastFrameMuscle = frame;

        float worst = 1f;
        List<string> lines = null;

        foreach (Limb limb in body.limbs)
        {
            if (limb == null || !limb.isArm) continue;

            var pl = limb.GetComponent<ProstheticLimb>();
            if (pl == null || pl.rootLimb != limb) continue;   // not the prosthetic's root limb

            // MuscleFloor is passed as the floor for the chain HP factor.
            float factor = DebuffCurves.ChainHpFactor(pl, MuscleFloor);
            if (factor >= 0.995f) continue;   // effectively undamaged

            if (factor < worst) worst = factor;
            lines ??= new List<string>();
            lines.Add(ModLocale.F("moodle.damaged_arm_line", LimbSideName(limb), (1f - factor) * 100f));
        }

        if (lines == null) return null;   // nothing qualifying damaged this frame

        float severity = 1f - worst;
        // Same bands as the wet badge. Worst 0.5 gives severity 0.5 and intensity 3.
        int intensity = severity < MuscleFloor ? 0
                      : severity < 0.25f       ? 1
                      : severity < 0.45f       ? 2
                      :                          3;

        string description = ModLocale.T("moodle.damaged_arms_dsc") + "\n" + string.Join("\n", lines);
        return new CUCoreLib.Data.StatusMoodleDefinition
        {
            Intensity = intensity,
            Icon = WetMoodleIcons.MuscleIconId(),
            Name = ModLocale.Get("moodles", "damagedarms"),
            Description = description,
            Critical = true,
            ChippedOnly = true,
            Important = true
        };
    }

    /// <summary>Which side a limb is on, for the moodle description. Front
    /// limbs are the ones whose GameObject name ends with "F".</summary>
    private static string LimbSideName(Limb limb)
    {
        string id = limb.gameObject != null ? limb.gameObject.name : "";
        // A limb with no GameObject gets the name "", so it is reported as a back limb.
        bool front = id.EndsWith("F");
        if (limb.isArm) return front ? ModLocale.T("limb.front_arm") : ModLocale.T("limb.back_arm");
        return front ? ModLocale.T("limb.front_leg") : ModLocale.T("limb.back_leg");
    }
}
