using HarmonyLib;
using UnityEngine;

/// <summary>
/// braingrow = 10 mL cures one stage. The liquid's onDrink delegate is
/// wrapped, so the original drink effect still runs first.
/// </summary>
internal static class PrionCure
{
    public const float MlPerStage = 10f;
    private static bool _wrapped;

    public static void Install()
    {
        // Guards against stacking a second wrapper, which would cure twice per drink.
        if (_wrapped) return;
        if (Liquids.Registry == null || !Liquids.Registry.TryGetValue("braingrow", out var bg) || bg == null)
        {
            ProstheticsPlugin.Log?.LogWarning("[Prion] braingrow liquid not found — no cure wired");
            return;
        }
        // Set only once braingrow is found, so a later Install can retry.
        _wrapped = true;
        LiquidType.OnDrink original = bg.onDrink;
        bg.onDrink = (ml, body) =>
        {
            original?.Invoke(ml, body);
            // Whole stages only: 25 mL cures 2, under 10 mL cures none, and leftovers don't carry
            // over.
            int stages = Mathf.FloorToInt(ml / MlPerStage);
            if (stages > 0) PrionDisease.Cure(body, stages);
        };
        ProstheticsPlugin.Log?.LogInfo(
            $"[Prion] braingrow wired as the cure ({MlPerStage} mL per stage)");
    }
}

/// <summary>Player mindwiped → full prion cure.</summary>
[HarmonyPatch(typeof(MindwipeScript), "Start")]
internal static class PrionMindwipeCurePatch
{
    // Runs ahead of prefixes at priority First.
    [HarmonyPriority(801)]
    private static void Prefix(MindwipeScript __instance)
    {
        // A MindwipeScript already active at Start cures nothing; a missing Body makes Cure return
        // 0.
        if (__instance == null || __instance.active) return;
        Body b = __instance.GetComponent<Body>();
        if (PrionDisease.Cure(b, PrionDisease.MaxStage) > 0)
            ProstheticsPlugin.Log?.LogInfo("[Prion] cured by mindwipe");
    }
}
