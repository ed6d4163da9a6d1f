using HarmonyLib;
using UnityEngine;

/// <summary>
/// Temperature stabiliser torso augment: slot lookup, state queries and
/// toggling. The on/off flag and the charge live in the torso slot arrays.
/// </summary>
public static class TsRules
{
    /// <summary>
    /// Returns -1 when the slot arrays are null or no stabiliser is fitted; every caller tests for
    /// &gt;= 0 before indexing.
    /// </summary>
    public static int Slot(TorsoAugmentSlots s) => s != null ? s.SlotOf("augment_ts") : -1;
    public static bool HasTs(Body body) => Slot(TorsoAugmentOps.Get(body)) >= 0;

    /// <summary>
    /// True on whoever simulates the TS heat: the server in MP, the local
    /// player in single player.
    /// </summary>
    public static bool Authoritative(Body body)
    {
        if (body == null) return false;
        // In multiplayer only the server gets true, so clients never change temperature or drain
        // charge themselves and rely on the synced torso state.
        if (ProstheticsPlugin.GallanixEnabled) return GallanixMPBridge.IsServer();
        return body == PlayerCamera.main?.body;
    }

    /// <summary>Equipped AND switched on.</summary>
    public static bool IsActive(Body body)
    {
        var s = TorsoAugmentOps.Get(body);
        int k = Slot(s);
        return k >= 0 && s.active[k];
    }

    /// <summary>On with any charge — heat control AND draining.</summary>
    public static bool ActiveWithEnergy(Body body)
    {
        var s = TorsoAugmentOps.Get(body);
        int k = Slot(s);
        return k >= 0 && s.active[k] && s.energy[k] >= 0.005f;
    }

    /// <summary>
    /// Instability: the equipped stabiliser's charge is at or below 0.2 (20%),
    /// whether it is switched on or not.
    /// </summary>
    public static bool InstabilityActive(Body body)
    {
        var s = TorsoAugmentOps.Get(body);
        int k = Slot(s);
        return k >= 0 && s.energy[k] <= 0.2f;
    }

    /// <summary>Switches the stabiliser on or off and syncs the torso state.</summary>
    public static void Toggle(Body body)
    {
        var s = TorsoAugmentOps.Get(body);
        int k = Slot(s);
        if (k < 0) return;
        // Switching on uses the same 0.005 floor as ActiveWithEnergy, so the stabiliser can't be
        // switched on with a charge the heat control would ignore.
        if (!s.active[k])
        {
            if (s.energy[k] < 0.005f)
            {
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.temperature_stabiliser_charge_too_low_needs"), false);
                return;
            }
            s.active[k] = true;
            AugmentSfx.Play("ts_on");
        }
        else
        {
            s.active[k] = false;
            AugmentSfx.Play("ts_off");
        }
        GallanixMPBridge.SendTorsoState(body);
    }

    /// <summary>
    /// sl must be a valid stabiliser slot of s; there is no bounds check here. Switches off and
    /// syncs like Toggle, and adds a depleted alert.
    /// </summary>
    public static void Deplete(Body body, TorsoAugmentSlots s, int sl)
    {
        s.active[sl] = false;
        PlayerCamera.main?.DoAlert(ModLocale.T("alert.temperature_stabiliser_depleted"), false);
        AugmentSfx.Play("ts_off");
        GallanixMPBridge.SendTorsoState(body);
    }
}

/// <summary>
/// Heat control: wraps the authoritative temperature update and applies the
/// stabiliser — instability drift first, then a flat pull toward 37 °C while
/// the stabiliser is on and charged.
/// </summary>
[HarmonyPatch(typeof(Body), "HandleBodyTemperature")]
class TsTemperaturePatch
{
    private static float _pre;
    /// <summary>
    /// Prefix and Postfix share these statics and assume Postfix runs for the same body straight
    /// after its Prefix. Clearing _armed stops a later unarmed call from reusing an old _pre.
    /// </summary>
    private static bool _armed;

    static void Prefix(Body __instance)
    {
        _armed = TsRules.Authoritative(__instance) && TsRules.HasTs(__instance);
        if (_armed) _pre = __instance.temperature;
    }

    static void Postfix(Body __instance)
    {
        if (!_armed) return;
        _armed = false;
        float dt = Time.deltaTime;

        // Instability drifts the pre-update temperature toward 27 °C at
        // 0.03 °C/s, never above 44 °C.
        if (TsRules.InstabilityActive(__instance))
        {
            // Because this starts from _pre, the game's own temperature change for this frame is
            // discarded while Instability is active.
            float raised = Mathf.MoveTowards(_pre, 27f, 0.03f * dt);
            __instance.temperature = Mathf.Min(raised, 44f);
        }

        // This runs after the drift, so with both active the 0.3 °C/s pull works against the 0.03
        // °C/s drift and wins.
        if (TsRules.ActiveWithEnergy(__instance))
        {
            var s = TorsoAugmentOps.Get(__instance);
            int k = TsRules.Slot(s);

            float before = __instance.temperature;
            // Flat 0.3 °C/s pull toward 37 °C.
            __instance.temperature = Mathf.MoveTowards(before, 37f,
                0.3f * dt);
            float gained = Mathf.Abs(__instance.temperature - before);

            // Energy drain: 0.025 per second idle plus 1/120 per °C moved.
            float perSec = 0.025f * dt + gained * (1f / 120f);
            // This is the amount for this frame. At full pull for a whole second: 0.025 + 0.3/120
            // = 0.0275, so a full charge of 1.0 lasts about 36 s.
            if (perSec > 0f) s.energy[k] = Mathf.Max(0f, s.energy[k] - perSec);
        }
    }
}

/// <summary>
/// Jumps and attacks gain three times their body heat while Instability is
/// active. Only heat gains are amplified.
/// </summary>
[HarmonyPatch(typeof(Body), "Jump")]
class TsJumpHeatPatch
{
    private static float _t;
    static void Prefix(Body __instance) { _t = __instance.temperature; }
    static void Postfix(Body __instance)
    { __instance.temperature = TsExertion.Amplify(__instance, _t, __instance.temperature); }
}

[HarmonyPatch(typeof(Body), "Attack", new System.Type[] { typeof(AttackInfo), typeof(int) })]
class TsAttackHeatPatch
{
    private static float _t;
    static void Prefix(Body __instance) { _t = __instance.temperature; }
    static void Postfix(Body __instance)
    { __instance.temperature = TsExertion.Amplify(__instance, _t, __instance.temperature); }
}

internal static class TsExertion
{
    public static float Amplify(Body body, float before, float after)
    {
        if (!TsRules.Authoritative(body) || !TsRules.InstabilityActive(body)) return after;
        float gained = after - before;
        // Example: 36.0 before and 36.2 after gives 36.6. Cooling and unchanged temperature pass
        // through as they are.
        return gained > 0f ? before + gained * 3f : after;
    }
}
