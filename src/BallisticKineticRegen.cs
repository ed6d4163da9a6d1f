using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.Universal;

// Ballistic armor (torso augment "augment_ballistic"). While switched on and charged
// it refunds part of the skin/muscle damage, bleeding, shrapnel and pain each limb
// takes per tick, may mend a fresh fracture and halves a fresh dislocation timer.
// The charge drains by the damage taken; at empty the augment switches off with an
// alert. Switched off it neither refunds nor drains.
public static class BallisticTuning
{
    public const float MitigateFraction = 0.5f;
    public const float PainMitigateFraction = 0.7f;    // pain is felt more: refund a bit more of it

    // Charge drained per HP of damage taken.
    public const float DrainPerHP = 0.00066666666f;
    public const float SyncInterval = 3f;              // seconds: energy-only resend
    public const float FlashSyncInterval = 0.2f;       // seconds: hit-flash relay cadence per limb

    // --- Overlay visuals.
    public const float SweepSeconds = 1.3f;    // one full left->right sweep + fade
    public const float LineThickFrac = 0.13f;  // line width, fraction of global scale
    public const float LineWidthFrac = 1.18f;  // global outline scale
    public static readonly Color TintColor = new Color(0f, 0.682f, 1f, 0.40f);   // sprite outline tint: #00AEFF @ 40%
    public static readonly Color ShineColor = new Color(0f, 0.682f, 1f, 0.85f);  // traveling line / low-power shine: #00AEFF @ 85%
    // Active glow: a soft #00AEFF Light2D while the armor is on.
    public static readonly Color ActiveLightColor = new Color(0f, 0.682f, 1f, 1f);
    public const float ActiveLightInner = 0.15f;
    public const float ActiveLightOuter = 2.30f;
    public const float ActiveLightIntensity = 2.0f;
    public const float LightFadeFloor = 0.1f;

    // Hit flash (red) on a limb whose damage was refunded.
    public static readonly Color FlashColor = new Color(1f, 0f, 0f, 1f);
    public static readonly Color FlashLightColor = new Color(1f, 0f, 0f, 1f);
    public const float FlashDecaySeconds = 1f;
    public const float FlashLightInner = 0.05f;
    public const float FlashLightOuter = 0.85f;
    public const float FlashLightMinIntensity = 1.4f;
    public const float FlashLightMaxIntensity = 5.0f;
    public const float FlashLightRefDamage = 40f;
    public const float FlashLightJitter = 0.09f;
    public const float SheenJitter = 0.11f;
    public const float SheenGlitch = 0.30f;
    public const float SheenFlickerMin = 0.5f;  // low power flickers within [this,1]
}

public static class BallisticRules
{
    // Slot index of the ballistic augment, or -1 (also when s is null).
    public static int Slot(TorsoAugmentSlots s) => s != null ? s.SlotOf("augment_ballistic") : -1;
    public static bool IsActive(Body body)
    {
        TorsoAugmentSlots s = TorsoAugmentOps.Get(body);
        int sl = Slot(s);
        // Reaching the active flag requires sl >= 0, and Slot returns -1 for a null s, so s is
        // non-null here.
        return sl >= 0 && s.active[sl];
    }

    public static bool ActiveWithEnergy(Body body)
    {
        TorsoAugmentSlots s = TorsoAugmentOps.Get(body);
        int sl = Slot(s);
        // 0.005 is the same floor used by Toggle, Tick and the depletion check. Changing one alone
        // lets the armor switch on and then clear at once.
        return sl >= 0 && s.active[sl] && s.energy[sl] >= 0.005f;
    }

    // Switches the augment on (only with enough charge) or off, and syncs the torso state.
    public static void Toggle(Body body)
    {
        TorsoAugmentSlots s = TorsoAugmentOps.Get(body);
        int sl = Slot(s);
        if (sl < 0) return;
        if (!s.active[sl])   // currently OFF → activate
        {
            // Switching on needs charge; switching off never does.
            if (s.energy[sl] < 0.005f)
            {
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.ballistic_charge_too_low_needs_at"));
                return;
            }
            s.active[sl] = true;
            AugmentSfx.Play("ballistic_on");
        }
        else                 // currently ON → deactivate
        {
            s.active[sl] = false;
            AugmentSfx.Play("ballistic_off");
        }
        // Sent after either change, so peers see the new active flag.
        GallanixMPBridge.SendTorsoState(body);
    }

    // Switches the augment off when its charge has run out.
    public static void Deplete(Body body, TorsoAugmentSlots s, int sl)
    {
        // Tick clears the body's snapshots right after this call.
        s.active[sl] = false;
        PlayerCamera.main?.DoAlert(ModLocale.T("alert.ballistic_depleted"));
        AugmentSfx.Play("ballistic_off");
        GallanixMPBridge.SendTorsoState(body);
    }
}

// Applies the refund. Each tick, per limb: diff health, pain, bleeding, shrapnel and
// fracture/dislocation state against the last snapshot, refund part of any new damage,
// flash the limb, and drain charge by the HP lost.
internal static class BallisticMitigation
{
    private const float HitSoundMinGap = 0.12f;
    private static float _lastHitSound;

    private struct Snap { public float skin, muscle, bleed, pain; public int shrapnel; public bool broken, dislocated; public float dislocTimer; }
    private static readonly Dictionary<Limb, Snap> _snaps = new Dictionary<Limb, Snap>();
    // Last time each limb's flash was relayed to clients.
    private static readonly Dictionary<Limb, float> _lastFlashSent = new Dictionary<Limb, float>();

    // Losses recorded by the guard patches below (internal updates, console commands,
    // limb status); they are excluded from the next Tick so the armor does not refund them.
    private struct UnmitLoss { public float skin, muscle, pain; }
    private static readonly Dictionary<Limb, UnmitLoss> _unmitigatedLoss = new Dictionary<Limb, UnmitLoss>();

    // Called from an observing Harmony patch when `limb` lost skin/muscle or gained pain
    // through damage the armor must not refund.
    public static void NoteUnmitigatedLoss(Limb limb, float skin, float muscle, float pain)
    {
        if (limb == null) return;
        // When the limb has no entry, u is zeroed. Several notes before the next Tick add up.
        _unmitigatedLoss.TryGetValue(limb, out UnmitLoss u);
        u.skin += skin;
        u.muscle += muscle;
        u.pain += pain;
        _unmitigatedLoss[limb] = u;
    }

    // Call from Body.Update on the authority each tick.
    public static void Tick(Body body)
    {
        if (body?.limbs == null) return;
        TorsoAugmentSlots s = TorsoAugmentOps.Get(body);
        int sl = BallisticRules.Slot(s);
        // Any off or empty state drops the snapshots, so switching on later starts from a fresh
        // baseline instead of refunding damage taken while off.
        if (sl < 0 || !s.active[sl] || s.energy[sl] < 0.005f)
        {
            ClearBody(body);
            return;
        }

        foreach (Limb limb in body.limbs)
        {
            if (limb == null) continue;
            // Dismembered limbs and non-head prosthetics are never refunded. Their snapshot is
            // dropped, so a restored limb starts over from a baseline.
            if (limb.dismembered || (!limb.isHead && limb.GetComponent<ProstheticLimb>() != null))
            { _snaps.Remove(limb); continue; }
            // Snapshots and current readings are both capped at 100, so health above 100 falling
            // back is not seen as damage. Example: 120 dropping to 110 reads as 100 to 100, a loss
            // of 0.
            float curSkin = Mathf.Min(100f, limb.skinHealth);
            float curMuscle = Mathf.Min(100f, limb.muscleHealth);
            // The first tick for a limb only records a baseline and refunds nothing.
            if (!_snaps.TryGetValue(limb, out Snap snap)) { _snaps[limb] = Capture(limb, curSkin, curMuscle); continue; }
            bool refunded = false;
            float skinLoss = snap.skin - curSkin;
            float muscleLoss = snap.muscle - curMuscle;
            float painGain = limb.pain - snap.pain;
            // The deduction can push a loss below zero, and the checks below then refund nothing.
            // Example: snapshot skin 80, now 60, guards noted 15, so only 5 counts and 2.5 is
            // refunded.
            if (_unmitigatedLoss.TryGetValue(limb, out UnmitLoss u))
            {
                skinLoss -= u.skin;
                muscleLoss -= u.muscle;
                painGain -= u.pain;
                _unmitigatedLoss.Remove(limb);
            }
            if (skinLoss > 0f) { limb.skinHealth += skinLoss * BallisticTuning.MitigateFraction; refunded = true; }
            if (muscleLoss > 0f) { limb.muscleHealth += muscleLoss * BallisticTuning.MitigateFraction; refunded = true; }
            // Refund only the bleeding added since the snapshot.
            float bleedLoss = limb.bleedAmount - snap.bleed;
            if (bleedLoss > 0f) { limb.bleedAmount -= bleedLoss * BallisticTuning.MitigateFraction; refunded = true; }
            // Shrapnel: keep only part of what was added since the snapshot.
            int shrapLoss = limb.shrapnel - snap.shrapnel;
            // Mathf.RoundToInt rounds halves to even, so 3 new pieces keep 2 (1.5 becomes 2) and a
            // single new piece is removed entirely (0.5 becomes 0).
            if (shrapLoss > 0) { limb.shrapnel = snap.shrapnel + Mathf.RoundToInt(shrapLoss * BallisticTuning.MitigateFraction); refunded = true; }
            // Newly dislocated: halve the dislocation timer.
            if (!snap.dislocated && limb.dislocated) { limb.dislocationTimer *= BallisticTuning.MitigateFraction; refunded = true; }
            // Newly broken: chance to mend the bone.
            if (!snap.broken && limb.broken)
            {
                refunded = true;
                if (Random.value < BallisticTuning.MitigateFraction) limb.MendBone();
            }
            // Pain is refunded only together with another refund. Example: 10 pain gained
            // alongside skin loss removes 7.
            if (refunded && painGain > 0f) limb.pain -= painGain * BallisticTuning.PainMitigateFraction;
            // Drain and flash strength use only the skin and muscle loss left after the deduction.
            // Bleeding, shrapnel, bones and pain never drain charge.
            float totalOrigDmg = (skinLoss > 0f ? skinLoss : 0f) + (muscleLoss > 0f ? muscleLoss : 0f);
            if (refunded)
            {
                BallisticOverlay.FlashLimb(limb, totalOrigDmg);
                float now = Time.time;
                // The gap is shared by every limb and body, so a hit on several limbs in one tick
                // plays one sound.
                if (now - _lastHitSound >= HitSoundMinGap)
                {
                    _lastHitSound = now;
                    AugmentSfx.Play("ballistic_hit");
                }
                // Relay the limb hit to clients at a coarse cadence so they can show the flash.
                if (ProstheticsPlugin.GallanixEnabled)
                {
                    if (!_lastFlashSent.TryGetValue(limb, out float last) || now - last >= BallisticTuning.FlashSyncInterval)
                    {
                        _lastFlashSent[limb] = now;
                        // Clients identify the limb by its index in body.limbs.
                        int idx = System.Array.IndexOf(body.limbs, limb);
                        if (idx >= 0) GallanixMPBridge.RouteBallisticFlash(body, idx, totalOrigDmg);
                    }
                }
            }
            if (totalOrigDmg > 0f)
            {
                s.energy[sl] = Mathf.Max(0f, s.energy[sl] - totalOrigDmg * BallisticTuning.DrainPerHP);
                // The break leaves the remaining limbs unprocessed this tick. ClearBody has
                // already dropped their snapshots, so the next activation starts fresh.
                if (s.energy[sl] < 0.005f) { BallisticRules.Deplete(body, s, sl); ClearBody(body); break; }
            }
            // The snapshot is taken after the refund, so the next tick diffs against the refunded
            // values and does not count the refund as a change.
            _snaps[limb] = Capture(limb, Mathf.Min(100f, limb.skinHealth), Mathf.Min(100f, limb.muscleHealth));
        }
    }

    private static Snap Capture(Limb limb, float skin, float muscle) => new Snap { skin = skin, muscle = muscle, bleed = limb.bleedAmount, pain = limb.pain, shrapnel = limb.shrapnel, broken = limb.broken, dislocated = limb.dislocated, dislocTimer = limb.dislocationTimer };


    // Drops every per-limb snapshot, flash timestamp and recorded loss for the body.
    private static void ClearBody(Body body)
    {
        if (body?.limbs == null) return;
        foreach (Limb limb in body.limbs) if (limb != null)
        {
            _snaps.Remove(limb);
            _lastFlashSent.Remove(limb);
            _unmitigatedLoss.Remove(limb);
        }
    }
}

// Records skin/muscle lost and pain gained inside the body's internal update handlers
// as unmitigated, so the armor does not refund it.
[HarmonyPatch]
internal class BallisticInternalDamageGuardPatch
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "HandleVariableUpdates", "HandleBody", "HandleBodyTemperature", "HandleRadiationSickness", "HandlePeriodicChecks" })
        {
            System.Reflection.MethodInfo m = AccessTools.Method(typeof(Body), name);
            if (m != null) yield return m;
        }
    }

    // Snapshot of each limb's skin/muscle/pain before the handler; diffed after.
    private static readonly Dictionary<Limb, Vector3> _pre = new Dictionary<Limb, Vector3>();

    private static void Prefix(Body __instance)
    {
        // Cleared first so snapshots from another body or an earlier call never carry into this
        // Postfix.
        _pre.Clear();
        if (__instance?.limbs == null) return;
        // Recording happens only where Tick runs: the server in multiplayer, otherwise the local
        // player's body.
        if (ProstheticsPlugin.GallanixEnabled) { if (!GallanixMPBridge.IsServer()) return; }
        else if (__instance != PlayerCamera.main?.body) return;
        foreach (Limb l in __instance.limbs)
        {
            if (l == null || l.dismembered) continue;
            if (!l.isHead && l.GetComponent<ProstheticLimb>() != null) continue;
            _pre[l] = new Vector3(l.skinHealth, l.muscleHealth, l.pain);
        }
    }

    private static void Postfix()
    {
        foreach (KeyValuePair<Limb, Vector3> kv in _pre)
        {
            Limb l = kv.Key;
            if (l == null) continue;
            float skin = kv.Value.x - l.skinHealth;
            float muscle = kv.Value.y - l.muscleHealth;
            // Only the positive parts are noted. A handler that heals leaves nothing to deduct.
            float pain = l.pain - kv.Value.z;
            if (skin > 0f || muscle > 0f || pain > 0f)
                BallisticMitigation.NoteUnmitigatedLoss(l, Mathf.Max(0f, skin), Mathf.Max(0f, muscle), Mathf.Max(0f, pain));
        }
        _pre.Clear();
    }

}

// Same for damage dealt to the local player's limbs by console commands.
[HarmonyPatch(typeof(ConsoleScript), "TryExecuteCommand")]
internal class BallisticConsoleDamageGuardPatch
{
    private static readonly Dictionary<Limb, Vector3> _pre = new Dictionary<Limb, Vector3>();

    private static void Prefix()
    {
        _pre.Clear();
        Body body = PlayerCamera.main?.body;
        if (body?.limbs == null) return;
        foreach (Limb l in body.limbs)
        {
            if (l == null || l.dismembered) continue;
            if (!l.isHead && l.GetComponent<ProstheticLimb>() != null) continue;
            _pre[l] = new Vector3(l.skinHealth, l.muscleHealth, l.pain);
        }
    }

    private static void Postfix()
    {
        foreach (KeyValuePair<Limb, Vector3> kv in _pre)
        {
            Limb l = kv.Key;
            if (l == null) continue;
            float skin = kv.Value.x - l.skinHealth;
            float muscle = kv.Value.y - l.muscleHealth;
            float pain = l.pain - kv.Value.z;
            if (skin > 0f || muscle > 0f || pain > 0f)
                BallisticMitigation.NoteUnmitigatedLoss(l, Mathf.Max(0f, skin), Mathf.Max(0f, muscle), Mathf.Max(0f, pain));
        }
        _pre.Clear();
    }

}

// Same for skin/muscle lost during Limb.Update (status effects).
[HarmonyPatch(typeof(Limb), "Update")]
internal class BallisticLimbStatusGuardPatch
{
    private static readonly Dictionary<Limb, Vector2> _pre = new Dictionary<Limb, Vector2>();

    private static void Prefix(Limb __instance)
    {
        // Clear first so an early return never leaves a stale snapshot for this limb.
        _pre.Remove(__instance);
        if (__instance == null || __instance.dismembered) return;
        if (!__instance.isHead && __instance.GetComponent<ProstheticLimb>() != null) return;
        if (ProstheticsPlugin.GallanixEnabled) { if (!GallanixMPBridge.IsServer()) return; }
        else if (__instance.body != PlayerCamera.main?.body) return;
        _pre[__instance] = new Vector2(__instance.skinHealth, __instance.muscleHealth);
    }

    private static void Postfix(Limb __instance)
    {
        if (__instance == null || !_pre.TryGetValue(__instance, out Vector2 before)) return;
        _pre.Remove(__instance);
        float skinLoss = before.x - __instance.skinHealth;
        float muscleLoss = before.y - __instance.muscleHealth;
        if (skinLoss > 0f || muscleLoss > 0f)
            BallisticMitigation.NoteUnmitigatedLoss(__instance, Mathf.Max(0f, skinLoss), Mathf.Max(0f, muscleLoss), 0f);
    }

}

// Per-frame hooks: overlay and light for every body, loop sound for the local player,
// mitigation and periodic energy sync on the authority.
[HarmonyPatch(typeof(Body), "Update")]
internal class BallisticUpdatePatch {
    // Last energy resend per body (multiplayer, server only).
    private static readonly Dictionary<Body, float> _lastEnergySync = new Dictionary<Body, float>();

    private static void Postfix(Body __instance) {
        if (__instance == null) return;
        // Overlay and light run on every peer. Mitigation below runs only on the authority.
        BallisticOverlay.Refresh(__instance);
        BallisticLight.Refresh(__instance);
        // Loop sound follows the local player's ballistic state.
        if (ReferenceEquals(__instance, PlayerCamera.main?.body))
        {
            TorsoAugmentSlots own = TorsoAugmentOps.Get(__instance);
            int ownSl = BallisticRules.Slot(own);
            BallisticLoopSound.SetActive(ownSl >= 0 && own.active[ownSl]);
        }
        // Clients stop here and take the armor state from the server's syncs.
        if (ProstheticsPlugin.GallanixEnabled) { if (!GallanixMPBridge.IsServer()) return; }
        else if (!ReferenceEquals(__instance, PlayerCamera.main?.body)) return;
        BallisticMitigation.Tick(__instance);
        if (!ProstheticsPlugin.GallanixEnabled) return;
        TorsoAugmentSlots s = TorsoAugmentOps.Get(__instance);
        int sl = BallisticRules.Slot(s);
        // Dropping the entry makes the first sync after switching back on immediate.
        if (sl < 0 || !s.active[sl]) { _lastEnergySync.Remove(__instance); return; }
        float now = Time.time;
        if (!_lastEnergySync.TryGetValue(__instance, out float last) || now - last >= BallisticTuning.SyncInterval)
        {
            _lastEnergySync[__instance] = now;
            GallanixMPBridge.SendTorsoState(__instance);
        }
    }
}
