using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// ---- recipe sync when a recipe's visibility is checked / a recipe is made
[HarmonyPatch(typeof(Recipe), nameof(Recipe.TryMake))]
internal static class ConnectomeRecipeMakeSyncPatch
{
    /// <summary>
    /// As a prefix, Sync finishes before TryMake reads the recipe.
    /// </summary>
    static void Prefix(Recipe __instance)
    {
        if (ConnectomeRecipe.Is(__instance)) ConnectomeRecipe.Sync();
    }
}

/// <summary>
/// Runs before every read of visible on any recipe, so the Is check keeps Sync to the one custom
/// recipe and off the others.
/// </summary>
[HarmonyPatch(typeof(Recipe), nameof(Recipe.visible), MethodType.Getter)]
internal static class ConnectomeRecipeVisibleSyncPatch
{
    static void Prefix(Recipe __instance)
    {
        if (ConnectomeRecipe.Is(__instance)) ConnectomeRecipe.Sync();
    }
}

// ---- attach a light to the new hazards WorldGeneration places
[HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.DistributeEntities))]
internal static class NewHazardTrapGlowPatch
{
    /// <summary>
    /// Matched by exact, case-sensitive name.
    /// </summary>
    static readonly HashSet<string> Hazards = new HashSet<string>
    {
        "ceilingturret", "laserdrone",
        "sidestabber", "sidestabberflip", "piston", "pistonleft", "pistonright",
        "fan", "grabberplant", "grabbershroom",
    };

    /// <summary>
    /// Harmony binds these parameters by name, so they must keep the original method's parameter
    /// names. Non-trap entities are skipped.
    /// </summary>
    static void Prefix(GameObject basObj, bool isTrap)
    {
        if (isTrap && basObj != null && Hazards.Contains(basObj.name)) TrapGlowHelper.Attach(basObj);
    }
}

// ---- also light the ceiling turret when it starts
[HarmonyPatch(typeof(CeilingTurret), "Start")]
internal static class CeilingTurretGlowPatch
{
    static void Postfix(CeilingTurret __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

// ---- ditto, for a laser drone
[HarmonyPatch(typeof(LaserDroneScript), "Start")]
internal static class LaserDroneGlowPatch
{
    static void Postfix(LaserDroneScript __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

// ---- ditto, for a piston (piston / pistonleft / pistonright)
[HarmonyPatch(typeof(PistonScript), "Start")]
internal static class PistonGlowPatch
{
    static void Postfix(PistonScript __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

// ---- ditto, for a fan
[HarmonyPatch(typeof(FanTrap), "Start")]
internal static class FanTrapGlowPatch
{
    static void Postfix(FanTrap __instance) => TrapGlowHelper.Attach(__instance.gameObject);
}

// ---- add the "Prosthetics" tab to the settings menu panel
[HarmonyPatch(typeof(SettingsMenu), "Start")]
internal static class ProstheticsSettingsTabPatch
{
    static void Postfix(SettingsMenu __instance)
    {
        // An exception here would otherwise escape through SettingsMenu.Start; it is only logged,
        // and not at all while Log is null.
        try
        {
            ProstheticsSettingsTab.Inject(__instance);
        }
        catch (System.Exception e)
        {
            ProstheticsPlugin.Log?.LogError("ProstheticsSettingsTab.Inject: " + e);
        }
    }
}
