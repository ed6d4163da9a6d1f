/*
 * Records each registered recipe's INT and hasMadeBefore the first time Apply sees it, and on
 * every later call puts changed values back to that record. The recipe list is read by reflection
 * from CUCoreLib's RecipeRegistry; if that fails, Apply warns once and does nothing.
 */
using System.Collections.Generic;
using System.Reflection;
using CUCoreLib.Registries;
using HarmonyLib;

internal static class PersistentRecipeReset
{
    struct Pristine { public int INT; public bool hasMadeBefore; }
    /// <summary>
    /// Keyed by recipe instance. Entries are never removed, so a recipe's first-seen values stay
    /// its baseline.
    /// </summary>
    static readonly Dictionary<Recipe, Pristine> _pristine = new();
    static readonly FieldInfo _registeredField =
        AccessTools.Field(typeof(RecipeRegistry), "RegisteredRecipes");
    static bool _warned;

    public static void Apply()
    {
        var reg = _registeredField?.GetValue(null) as List<Recipe>;
        if (reg == null)
        {
            if (!_warned)
            {
                _warned = true;
                ProstheticsPlugin.Log?.LogWarning(
                    "[RecipeReset] CUCoreLib RecipeRegistry.RegisteredRecipes not found — blueprint INT may leak between saves");
            }
            return;
        }

        int reset = 0;
        foreach (var r in reg)
        {
            if (r == null) continue;
            // A recipe not yet recorded is only recorded, not reset, so whatever values it has on
            // first sight become its baseline.
            if (!_pristine.TryGetValue(r, out var p))
            {
                _pristine[r] = new Pristine { INT = r.INT, hasMadeBefore = r.hasMadeBefore };
                continue;
            }
            if (r.INT != p.INT || r.hasMadeBefore != p.hasMadeBefore)
            {
                r.INT = p.INT;
                r.hasMadeBefore = p.hasMadeBefore;
                reset++;
            }
        }
        if (reset > 0)
            ProstheticsPlugin.Log?.LogInfo(
                $"[RecipeReset] restored {reset} persistent recipe(s) to registered INT");
    }
}
