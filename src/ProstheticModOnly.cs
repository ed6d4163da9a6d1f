using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// What the player's "only modded prosthetics" run setting means right now.
/// </summary>
internal static class ProstheticModOnly
{
    public const string Key = "prostheticmodonly";

    public static bool On
    {
        get
        {
            // The menu's live run-settings dictionary wins; outside the
            // pre-run screen fall back to the saved settings.
            var pre = PreRunScript.instance;
            // A live entry wins even when it differs from the saved settings.
            if (pre != null && pre.runSettings != null &&
                pre.runSettings.TryGetValue(Key, out object live))
                return live is bool b ? b : ModRunSettings.Bool(Key, true);
            return ModRunSettings.Bool(Key, true);
        }
    }
}

/// <summary>
/// Hides the "amputee" run-setting row while only modded prosthetics are
/// allowed (forcing that setting off), shows it otherwise, and reflows the
/// visible rows so nothing overlaps.
/// </summary>
internal static class AmputeeRunSettingVisibility
{
    private const string Setting = "amputee";

    public static void Apply()
    {
        var pre = PreRunScript.instance;
        if (pre == null || pre.runSettingObjects == null || pre.customSettingContent == null) return;
        RunSettingDisplay row = pre.runSettingObjects.Find(
            d => d != null && d.associated != null && d.associated.name == Setting);
        if (row == null) return;

        bool modOnly = ProstheticModOnly.On;
        // Forced off on every Apply while mod-only, even when the row is already hidden.
        if (modOnly && pre.runSettings != null)
            pre.runSettings[Setting] = false;
        // If visibility already matches, the layout is left as it is.
        if (row.gameObject.activeSelf == !modOnly) return;
        row.gameObject.SetActive(!modOnly);
        // A reshown row reloads its display from the run settings.
        if (!modOnly && pre.runSettings != null)
            row.UpdateSettingDisplay(pre.runSettings);

        float height = 0f;
        foreach (Transform child in pre.customSettingContent)
        {
            // Hidden rows take no space; rows stack in hierarchy order.
            if (!child.gameObject.activeSelf) continue;
            RectTransform rect = child as RectTransform;
            if (rect == null) continue;
            // Rows overlap by 3: with rows 50 high, the first centers at -25, the second at -72,
            // and the content ends 94 high.
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -(height + rect.sizeDelta.y * 0.5f));
            height += rect.sizeDelta.y - 3f;
        }
        pre.customSettingContent.sizeDelta = new Vector2(pre.customSettingContent.sizeDelta.x, height);
    }
}

/// <summary>Apply the amputee row's visibility when the run-setup screen opens.</summary>
[HarmonyPatch(typeof(PreRunScript), "Start")]
internal static class AmputeeRunSettingVisibilityPatch
{
    private static void Postfix() => AmputeeRunSettingVisibility.Apply();
}

/// <summary>
/// Toggling "only modded prosthetics" by hand re-checks the amputee row.
/// </summary>
[HarmonyPatch(typeof(RunSettingDisplay), "UpdateSetting")]
internal static class ProstheticModOnlyToggledPatch
{
    private static void Postfix(RunSettingDisplay __instance)
    {
        if (__instance?.associated == null) return;
        string name = __instance.associated.name;
        if (name == ProstheticModOnly.Key)
            AmputeeRunSettingVisibility.Apply();
    }
}

/// <summary>Every row refresh rewrites the rows — re-check amputee's.</summary>
[HarmonyPatch(typeof(PreRunScript), "UpdateAllSettingDisplays")]
internal static class ProstheticModOnlyPresetPatch
{
    private static void Postfix() => AmputeeRunSettingVisibility.Apply();
}

/// <summary>
/// Keeps the flag honest at run start: "amputee" is forced off in the run
/// settings while only modded prosthetics are allowed.
/// </summary>
[HarmonyPatch(typeof(PreRunScript), "StartRun")]
internal static class AmputeeForcedOffPatch
{
    private static void Prefix(PreRunScript __instance)
    {
        // Applied again at StartRun, independent of the row display.
        if (ProstheticModOnly.On && __instance.runSettings != null)
            __instance.runSettings["amputee"] = false;
    }
}

/// <summary>
/// "Only modded prosthetics" turns vanilla prosthesis recipes off by raising
/// their INT out of reach and forgetting them; turning the setting off puts
/// the original INT back.
/// </summary>
internal static class VanillaProsthesisRecipeHider
{
    private const int Hidden = 999;
    private static readonly Dictionary<Recipe, int> _original = new Dictionary<Recipe, int>();

    public static void Apply()
    {
        if (Recipes.recipes == null) return;
        foreach (Recipe recipe in Recipes.recipes)
        {
            if (recipe?.result == null || !VanillaProstheses.Is(recipe.result.id)) continue;
            if (ProstheticModOnly.On)
            {
                // Only the first value seen is kept, so a repeated Apply while on never records
                // 999 as the original.
                if (!_original.ContainsKey(recipe)) _original[recipe] = recipe.INT;
                recipe.INT = Hidden;
                // Turning the setting off restores INT only; specialKnown stays false.
                recipe.specialKnown = false;
            }
            else if (_original.TryGetValue(recipe, out int originalInt))
            {
                // Only recipes hidden earlier have an entry; others are left untouched.
                recipe.INT = originalInt;
                _original.Remove(recipe);
            }
        }
    }
}

[HarmonyPatch(typeof(Recipes), "SetUpRecipes")]
internal static class VanillaProsthesisRecipeHiderPatch
{
    /// <summary>
    /// Runs after every SetUpRecipes, so the hiding is reapplied to each rebuilt recipe list.
    /// </summary>
    private static void Postfix() => VanillaProsthesisRecipeHider.Apply();
}

/// <summary>
/// The "neural connectomes" recipe: 10 units each of braingrow and cerebral
/// soup liquids make 10 units of connectomes. It needs INT 18 unless the
/// local player's body already has the relic chip installed.
/// </summary>
internal static class ConnectomeRecipe
{
    public const int Int = 18;

    /// <summary>Registered Recipe ref, for the per-body INT gate.</summary>
    private static Recipe _recipe;

    /// <summary>True when r is the registered connectome recipe.</summary>
    public static bool Is(Recipe r) => r != null && r == _recipe;

    public static void Register()
    {
        var recipe = new Recipe();
        recipe.result = new RecipeResult
        {
            id = "neuralconnectomes",
            isLiquid = true,
            resultCondition = 10f,
            amount = 1
        };
        recipe.items = new List<RecipeItem>
        {
            new RecipeItem(10f) { specific = true, specificId = "braingrow", isLiquid = true },
            new RecipeItem(10f) { specific = true, specificId = "cerebralsoup", isLiquid = true }
        };
        recipe.category = Recipes.RecipeCategory.TOOL;
        recipe.INT = Int;
        CUCoreLib.Registries.RecipeRegistry.Register(recipe);
        _recipe = recipe;
    }

    /// <summary>
    /// Sets the recipe's INT before the recipe list is built: free once the
    /// local player's body has the relic chip, INT 18 otherwise.
    /// </summary>
    public static void Sync()
    {
        if (_recipe == null) return;
        // Recomputed on each list refresh, so whenever AlreadyInstalled reports false the
        // requirement returns to 18.
        _recipe.INT = RelicChipInstall.AlreadyInstalled(PlayerCamera.main?.body) ? 0 : Int;
    }
}

[HarmonyPatch(typeof(PlayerCamera), "RefreshRecipeList")]
internal static class ConnectomeRecipeListSyncPatch
{
    /// <summary>
    /// Prefix, so the INT gate is set before the list is built.
    /// </summary>
    private static void Prefix() => ConnectomeRecipe.Sync();
}
