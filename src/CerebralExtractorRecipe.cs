using System.Collections.Generic;
using CUCoreLib.Registries;

// The recipe is registered hidden; the Scanner route marks it known explicitly.
internal static class CerebralExtractorRecipe
{
    /// <summary>
    /// Recipes with INT at or above this are never granted by GrantRandomRecipe.
    /// </summary>
    public const int UnreachableInt = 999;
    private static Recipe _recipe;
    /// <summary>
    /// Records reveals made here, so ResetForNewRun hides only those.
    /// </summary>
    private static readonly List<Recipe> _unlockedByUs = new List<Recipe>();

    public static bool IsUnlocked => _recipe != null && _recipe.specialKnown;

    public static void Register()
    {
        var recipe = new Recipe
        {
            result = new RecipeResult { id = "cerebral_extractor", amount = 1 },
            items = new List<RecipeItem>
            {
                new RecipeItem(0f)    { specific = true, specificId = "titaniumsheet" },
                new RecipeItem(0f)    { specific = true, specificId = "titaniumsheet" },
                new RecipeItem(0f)    { specific = true, specificId = "titaniumrod" },
                new RecipeItem(0f)    { specific = true, specificId = "plasticchunk" },
                new RecipeItem(0f)    { specific = true, specificId = "plasticchunk" },
                new RecipeItem(50f)   { specific = true, specificId = "biochem", isLiquid = true },
                new RecipeItem(0f)    { specific = true, specificId = "autoinjector" },
                new RecipeItem(0.9f)  { specific = true, specificId = "circuitboard" },
                new RecipeItem(0f)    { specific = true, specificId = "bundleofwires" },
                new RecipeItem(0f)    { specific = true, specificId = "soothingcrystalshard", minimumCondition = 0.4f },
                new RecipeItem(0f)    { quality = (CraftingQuality)"cutting", destroyItem = false },
                new RecipeItem(0f)    { quality = (CraftingQuality)"hammering", destroyItem = false }
            },
            category = Recipes.RecipeCategory.COMBAT_GEAR,
            INT = 16,
            // Starting true gets the recipe added to everyone's book at New Game
            // (CUCoreLib calls the real AddNewRecipe). A recipe that shipped visible
            // and then disappears for everyone reads as a bug — hiding it matches the
            // intent, and the Scanner route marks it known explicitly.
            specialKnown = false
        };
        RecipeRegistry.Register(recipe);
        _recipe = recipe;
        ProstheticsPlugin.Log?.LogInfo("[Extractor] recipe registered (hidden — INT can never reveal it)");
    }

    // Scanner deconstruct path.
    public static void Unlock(string source)
    {
        // Does nothing if the recipe is already known, so the alert shows once.
        if (_recipe == null || _recipe.specialKnown) return;
        Reveal(_recipe);
        ProstheticsPlugin.Log?.LogInfo($"[Extractor] recipe unlocked via {source}");
        PlayerCamera.main?.DoAlert(ModLocale.T("alert.schematic_acquired_cerebral_extractor"), false);
    }

    private static void Reveal(Recipe r)
    {
        if (r == null || r.specialKnown) return;
        r.specialKnown = true;
        _unlockedByUs.Add(r);
    }

    // Overdose reward: grants an insight into a random recipe that is out of the
    // character's INT reach.
    public static bool GrantRandomRecipe()
    {
        if (Recipes.recipes == null || Recipes.recipes.Count == 0) return false;
        var body = PlayerCamera.main?.body;
        if (body?.skills == null) return false;

        var candidates = new List<Recipe>();
        foreach (var r in Recipes.recipes)
        {
            if (r?.result == null || r.specialKnown) continue;
            if (r.result.id == "cerebral_extractor") continue;
            // Only recipes more than 3 INT above the character qualify. For example, INT 10 admits
            // INT 14 and up.
            if (body.skills.INT - r.INT >= -3) continue;
            if (r.INT >= UnreachableInt) continue;
            candidates.Add(r);
        }
        // False when nothing qualifies, so the caller knows no insight was granted.
        if (candidates.Count == 0) return false;

        var pick = candidates[UnityEngine.Random.Range(0, candidates.Count)];

        ScannedRegistry.AddInsight(pick.result.id);
        var name = pick.result != null ? Locale.GetItem(pick.simpleName) : "something";
        PlayerCamera.main?.DoAlert(ModLocale.F("alert.insight", name), false);
        ProstheticsPlugin.Log?.LogInfo($"[Extractor] overdose taught recipe '{pick.result?.id}'");
        return true;
    }

    // Reveals made by this mod belong to the run they happened in.
    public static void ResetForNewRun()
    {
        // Only recipes revealed here are hidden again. Recipes known by other means stay known.
        foreach (var r in _unlockedByUs) if (r != null) r.specialKnown = false;
        _unlockedByUs.Clear();
    }
}

/// <summary>
/// Runs when the pre-run screen starts, before a new run begins.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(PreRunScript), "Start")]
internal static class CerebralExtractorRecipeResetPatch
{
    private static void Postfix() => CerebralExtractorRecipe.ResetForNewRun();
}
