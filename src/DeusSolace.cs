/*
 * Keeps per-Body happiness boosts that fade linearly to zero and adds them to Body.totalHappiness
 * through a postfix on its getter, so every reader of that property sees them. RawMoodFor works
 * out how much raw happiness a gain would need by temporarily writing body.happiness and then
 * restoring it. Boosts sit in one static dictionary that is emptied when PreRunScript.Start runs.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

internal static class DeusSolace {
    const float RawCeiling = 100f;

    // Raw happiness needed to lift total happiness by gain, capped at the raw ceiling.
    // Shortfall is the part of the target that stays out of reach even at that ceiling.
    public static float RawMoodFor(Body body, float gain, out float shortfall) {
        shortfall = 0f;
        if (body == null || body.mindWipe) return 0f;
        float saved = body.happiness;
        float target = Mathf.Min(RawCeiling, body.totalHappiness + gain);
        // Probes at the ceiling, or at the current raw value if that is already higher.
        float raw = Mathf.Max(saved, RawCeiling);
        try {
            body.happiness = raw;
            float reachable = body.totalHappiness;
            if (reachable < target) { shortfall = target - reachable; return Mathf.Max(0f, raw - saved); }

            // Bisection keeps hi meeting the target, and 24 halvings shrink a 100-wide range to
            // under 0.00001.
            float lo = saved, hi = raw;
            for (int i = 0; i < 24; i++) {
                float mid = (lo + hi) * 0.5f;
                body.happiness = mid;
                if (body.totalHappiness >= target) hi = mid; else lo = mid;
            }
            return Mathf.Max(0f, hi - saved);
        } finally {
            body.happiness = saved;
        }
    }

    struct Entry { public float amount, start, duration; }
    static readonly Dictionary<Body, Entry> _active = new Dictionary<Body, Entry>();

    public static void Grant(Body body, float amount, float duration) {
        if (body == null || amount <= 0f) return;
        // A repeat grant folds in what is left and restarts the fade over the new duration: 10
        // over 20s, then 10 more at 10s, gives 15 fading from that moment.
        _active[body] = new Entry { amount = amount + Current(body), start = Time.time, duration = Mathf.Max(1f, duration) };
    }

    public static float Current(Body body) {
        if (body == null || !_active.TryGetValue(body, out var e)) return 0f;
        float t = (Time.time - e.start) / e.duration;
        if (t >= 1f) { _active.Remove(body); return 0f; }
        return e.amount * (1f - t);
    }

    public static void Clear() => _active.Clear();

    [HarmonyPatch(typeof(Body), "get_totalHappiness")]
    static class TotalHappinessPatch {
        static void Postfix(Body __instance, ref float __result) {
            if (_active.Count == 0) return;
            float add = Current(__instance);
            if (add > 0f) __result = Mathf.Clamp(__result + add, -100f, RawCeiling);
        }
    }

    [HarmonyPatch(typeof(PreRunScript), "Start")]
    static class RunResetPatch {
        static void Postfix() => Clear();
    }
}
