using UnityEngine;

/// <summary>RTG tuning — one home for the numbers so a balance pass edits one file.</summary>
public static class RtgTuning
{
    /// <summary>
    /// Full-recharge times by capacity tier: up to 50 takes 360 s, up to 100 takes 480 s, above
    /// that 720 s.
    /// </summary>
    public const float SmallChargeSeconds  = 360f;
    public const float MediumChargeSeconds = 480f;
    public const float LargeChargeSeconds  = 720f;
    public const float RadPerSec  = 0.125f;
    public const float HeatPerSec = 0.03f;
    public const float HeatCap    = 40f;
    /// <summary>
    /// Cells at or above 0.999 count as full and are neither charged nor weighted. A charge step
    /// caps at 1.
    /// </summary>
    public const float FullThreshold = 0.999f;

    // Passive cell trickle = one tenth of the reactor rate.
    public const float PassiveChargeMult = 0.1f;
    public const float RadFlushInterval = 0.4f;

    // Per-body charge slowdown from the weight of modules still charging (total 8 = 2x).
    // Linear in total weight, capped.
    public const float SlowdownCapWeight = 8f;
    /// <summary>
    /// Slowdown works out to 1 + weight/8, capped at 2. Weight 4 gives 1.5, so a 360 s cell takes
    /// 540 s; weight 8 or more doubles every charge time.
    /// </summary>
    public const float MaxSlowdown = 2f;

    /// <summary>Fraction of capacity per second: a full recharge takes the small, medium or large
    /// charge time depending on the capacity tier.</summary>
    public static float FractionPerSec(float batteryMax)
    {
        // Zero or negative capacity falls back to the medium rate.
        if (batteryMax <= 0f) return 1f / MediumChargeSeconds;
        if (batteryMax <= 50f) return 1f / SmallChargeSeconds;
        if (batteryMax <= 100f) return 1f / MediumChargeSeconds;
        return 1f / LargeChargeSeconds;
    }

    /// <summary>Charge-slowdown weight: 0-capacity 2, up to 50 1, up to 100 2, above 4.</summary>
    public static float Weight(float batteryMax)
    {
        // Zero capacity weighs 2, matching the medium-rate fallback in FractionPerSec.
        if (batteryMax <= 0f) return 2f;
        if (batteryMax <= 50f) return 1f;
        if (batteryMax <= 100f) return 2f;
        return 4f;
    }

    public static float Slowdown(float totalWeight)
        => 1f + (MaxSlowdown - 1f) * Mathf.Min(1f, totalWeight / SlowdownCapWeight);

    // Cyan light.
    public static readonly Color LightColor = new Color(0f, 0.894117647f, 1f, 1f);
    public const float LightInnerRadius = 0.2f;
    public const float LightOuterRadius = 3f;
    public const float LightIntensity = 1.2f;
}

/// <summary>
/// RTG torso augment. While its torso slot is active it charges every augment cell on the body:
/// eye sockets, the grappling hook cell, limb mod slots, bio augment slots and torso ability cells.
/// Torso ability cells also trickle passively without it. Turning it on with nothing to charge is refused.
/// </summary>
public static class RtgRules
{

    /// <summary>
    /// Returns -1 when there are no torso slots or no RTG among them.
    /// </summary>
    public static int RtgSlot(TorsoAugmentSlots s) => s != null ? s.SlotOf("augment_rtg") : -1;
    public static bool IsActive(Body body)
    {
        var s = TorsoAugmentOps.Get(body);
        int slot = RtgSlot(s);
        // slot >= 0 is tested first, so a missing RTG never indexes active.
        return slot >= 0 && s.active[slot];
    }

    // ---- charging: one procedure for probing and charging, so the two cannot drift apart.
    public static bool AnythingToCharge(Body body) => ChargeOrProbe(body, 0f, true);
    /// <summary>
    /// 1e6 s times the slowest rate, 1/720, is far above 1, so every cell caps at full in one call.
    /// The weight slowdown is not applied here.
    /// </summary>
    public static bool FillAll(Body body) => ChargeOrProbe(body, 1e6f, false);
    public static bool ChargeAll(Body body, float dt)
    {
        // Weight is measured before charging, so as cells fill, the rest charge faster.
        float slowdown = RtgTuning.Slowdown(ChargingWeight(body));
        return ChargeOrProbe(body, dt / slowdown, false);
    }

    /// <summary>Slowdown weight of what would CHARGE right now — same scan as ChargeOrProbe.</summary>
    public static float ChargingWeight(Body body)
    {
        float w = 0f;
        if (body?.limbs == null) return 0f;
        foreach (var limb in body.limbs)
        {
            if (limb == null) continue;
            var pros = limb.GetComponent<ProstheticLimb>();
            var bio = limb.GetComponent<BioAugmentSlot>();
            var eye = limb.GetComponent<ProstheticEye>();
            if (eye != null && eye.sockets != null)
                foreach (var sock in eye.sockets)
                    if (sock != null && sock.installed && sock.HasBattery && sock.condition < RtgTuning.FullThreshold)
                        w += RtgTuning.Weight(sock.maxCharge);
            float hookMax = GrapplingHookArm.ReadHookBatteryMax(limb);
            if (hookMax > 0f)
            {
                float cond = GrapplingHookArm.ReadHookCondition(limb);
                // A negative hook condition is skipped here and in the charge pump.
                if (cond >= 0f && cond < RtgTuning.FullThreshold) w += RtgTuning.Weight(hookMax);
            }
            if (pros != null && pros.modSlots != null)
                for (int i = 0; i < pros.modSlots.Length; i++)
                {
                    string mod = pros.modSlots[i];
                    if (string.IsNullOrEmpty(mod) || mod == "grapplinghook") continue;   // the grappling hook rides its own cell
                    float max = pros.GetModBatteryMax(i);
                    if (max <= 0f) continue;
                    if (pros.GetModCondition(i) < RtgTuning.FullThreshold) w += RtgTuning.Weight(max);
                }
            if (bio != null && bio.HasAnyAugment() && bio.modId != "grapplinghook"
                && bio.batteryMax > 0f && bio.condition < RtgTuning.FullThreshold)
                w += RtgTuning.Weight(bio.batteryMax);
        }
        // torso ability pool
        var ts = TorsoAugmentOps.Get(body);
        if (ts != null)
            for (int i = 0; i < ts.opened; i++)
                if (!string.IsNullOrEmpty(ts.modId[i]) && ts.modId[i] != "augment_rtg"
                    && ts.energy[i] < RtgTuning.FullThreshold)
                    w += RtgTuning.Weight(TorsoAugmentRegistry.CellMax(ts.modId[i]));
        return w;
    }

    /// <summary>
    /// The one charge pump. In probe mode returns true at the first cell below full; otherwise
    /// raises every cell below full by its tier rate times dt, capped at 1, and returns whether
    /// anything charged. Covers eye sockets, the grappling hook cell, limb mod slots (the hook's
    /// own slot excluded), bio augment slots and the torso ability cells (the RTG itself excluded).
    /// </summary>
    private static bool ChargeOrProbe(Body body, float dt, bool probeOnly)
    {
        bool any = false;
        // A null body or limb list counts as nothing to charge, so Toggle refuses.
        if (body?.limbs == null) return false;   // body has no limb list
        foreach (var limb in body.limbs)
        {
            if (limb == null) continue; // destroyed

            var pros = limb.GetComponent<ProstheticLimb>();
            var bio = limb.GetComponent<BioAugmentSlot>();

            // ---- eye sockets
            var eye = limb.GetComponent<ProstheticEye>();
            if (eye != null && eye.sockets != null)
                foreach (var sock in eye.sockets)
                    if (sock != null && sock.installed && sock.HasBattery && sock.condition < RtgTuning.FullThreshold)
                    {
                        // Probe mode stops at the first cell below full; charge mode visits every
                        // one.
                        if (probeOnly) return true;
                        sock.condition = Mathf.Min(1f, sock.condition + RtgTuning.FractionPerSec(sock.maxCharge) * dt);
                        any = true;
                    }

            // ---- grappling hook cell
            float hookMax = GrapplingHookArm.ReadHookBatteryMax(limb);
            if (hookMax > 0f)
            {
                float cond = GrapplingHookArm.ReadHookCondition(limb);
                if (cond >= 0f && cond < RtgTuning.FullThreshold)
                {
                    if (probeOnly) return true;
                    body.GetComponent<GrapplingHookArm>()?.ChargeHookForLimb(limb, RtgTuning.FractionPerSec(hookMax) * dt);
                    any = true;
                }
            }

            // ---- augment gauges
            if (pros != null && pros.modSlots != null)
            {
                for (int i = 0; i < pros.modSlots.Length; i++)
                {
                    string mod = pros.modSlots[i];
                    if (string.IsNullOrEmpty(mod) || mod == "grapplinghook") continue; // the grappling hook rides its own cell
                    float bmax = pros.GetModBatteryMax(i);
                    if (bmax <= 0f) continue;
                    float cur = pros.GetModCondition(i);
                    if (cur >= RtgTuning.FullThreshold) continue;
                    if (probeOnly) return true;
                    pros.SetModCondition(i, Mathf.Min(1f, cur + RtgTuning.FractionPerSec(bmax) * dt));
                    any = true;
                }
            }
            if (bio != null && bio.HasAnyAugment() && bio.modId != "grapplinghook"
                && bio.batteryMax > 0f && bio.condition < RtgTuning.FullThreshold)
            {
                if (probeOnly) return true;
                bio.condition = Mathf.Min(1f, bio.condition + RtgTuning.FractionPerSec(bio.batteryMax) * dt);
                any = true;
            }
        }

        // torso ability pool
        var ts = TorsoAugmentOps.Get(body);
        if (ts != null)
            for (int i = 0; i < ts.opened; i++)
                if (!string.IsNullOrEmpty(ts.modId[i]) && ts.modId[i] != "augment_rtg"
                    && ts.energy[i] < RtgTuning.FullThreshold)
                {
                    if (probeOnly) return true;
                    ts.energy[i] = Mathf.Min(1f, ts.energy[i]
                        + RtgTuning.FractionPerSec(TorsoAugmentRegistry.CellMax(ts.modId[i])) * dt);
                    any = true;
                }
        return any;
    }

    /// <summary>Always-on trickle for torso ability cells, ungated by the RTG. Torso-only.</summary>
    public static void ChargeTorsoCellsPassive(Body body, float dt)
    {
        var s = TorsoAugmentOps.Get(body);
        if (s == null) return;
        // The rate is a tenth of the reactor's and has no slowdown. A cell of capacity 50 or less,
        // at 1/360 per second, fills in 3600 s.
        for (int i = 0; i < s.opened; i++)
            if (!string.IsNullOrEmpty(s.modId[i]) && s.modId[i] != "augment_rtg"
                && s.energy[i] < RtgTuning.FullThreshold)
                s.energy[i] = Mathf.Min(1f, s.energy[i]
                    + RtgTuning.FractionPerSec(TorsoAugmentRegistry.CellMax(s.modId[i])) * RtgTuning.PassiveChargeMult * dt);
    }

    public static void Toggle(Body body)
    {
        var s = TorsoAugmentOps.Get(body);
        int slot = RtgSlot(s);
        if (slot < 0) return;
        // Only turning on is gated; turning off always succeeds.
        if (!s.active[slot])
        {
            // A refused turn-on returns before the state send.
            if (!AnythingToCharge(body)) { PlayerCamera.main?.DoAlert(ModLocale.T("alert.rtg_nothing_to_charge"), false); return; }
            s.active[slot] = true;
            AugmentSfx.Play("treadmill_on");
        }
        else s.active[slot] = false;
        GallanixMPBridge.SendTorsoState(body);
    }
}
