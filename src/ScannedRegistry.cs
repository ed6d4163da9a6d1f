using System.Collections.Generic;
using UnityEngine;

// Session memory for augment tools learned by scanning.
public static class ScannedRegistry
{
    public const char InsightPrefix = '*';

    private static readonly List<string> _ids = new List<string>();

    public static IEnumerable<string> Ids => _ids;
    public static int Count => _ids.Count;

    public static void Add(string id)
    {
        // Null, empty and already-scanned ids are ignored.
        if (string.IsNullOrEmpty(id) || _ids.Contains(id)) return;
        _ids.Add(id);
        ApplyId(id);
        RefreshIntDiscounts();
    }

    public static void Clear()
    {
        _insight.Clear();
        // Only flags this registry set are cleared. Recipes the game already knew stay known.
        foreach (Recipe r in _scanSpecialKnown) if (r != null) r.specialKnown = false;
        _scanSpecialKnown.Clear();
        // Puts back the pristine INT of every recipe that was ever discounted.
        foreach (var kv in _pristineInt) if (kv.Key != null) kv.Key.INT = kv.Value;
        _ids.Clear();
    }

    public static void ApplyAll()
    {
        foreach (string id in _ids) ApplyId(id);
        RefreshIntDiscounts();
    }

    // Floors the item's recipe difficulty at 0.
    private static void ApplyId(string id)
    {
        // Sets the result item's recipe min to 0.
        if (Item.GlobalItems != null && Item.GlobalItems.TryGetValue(id, out ItemInfo info)
            && info != null && info.rec != null)
            info.rec.min = 0;

        // Every recipe that yields this item is flagged specialKnown; the ones
        // flagged here are remembered so Clear can undo them.
        if (Recipes.recipes != null)
        {
            for (int i = 0; i < Recipes.recipes.Count; i++)
            {
                Recipe r = Recipes.recipes[i];
                // Recipes already specialKnown are not recorded, so Clear never unsets them.
                if (r?.result != null && r.result.id == id && !r.specialKnown)
                {
                    r.specialKnown = true;
                    _scanSpecialKnown.Add(r);
                }
            }
        }
    }

    // Recipes whose specialKnown flag we set — Clear releases exactly these.
    private static readonly List<Recipe> _scanSpecialKnown = new List<Recipe>();

    // ---- INT schema economy ----
    // Scanned and insight recipes are priced at 75% of their pristine INT
    // (floored).

    private const float IntDiscount = 0.75f;

    // Pristine per-recipe INT, captured on first discount.
    private static readonly Dictionary<Recipe, int> _pristineInt = new Dictionary<Recipe, int>();

    // Recipe INT captured by SnapshotBeforeLoad; used as the pristine value when
    // a recipe is first discounted.
    private static Dictionary<Recipe, int> _preLoadInt;

    public static void SnapshotBeforeLoad()
    {
        List<Recipe> rs = Recipes.recipes;
        if (rs == null) return;
        var snap = new Dictionary<Recipe, int>();
        foreach (Recipe r in rs)
        {
            if (r == null || _pristineInt.ContainsKey(r)) continue;
            // An earlier snapshot's value wins, so a recipe whose INT is currently discounted is
            // not captured as pristine. Recipes with a known pristine value are skipped.
            snap[r] = _preLoadInt != null && _preLoadInt.TryGetValue(r, out int pre) ? pre : r.INT;
        }
        _preLoadInt = snap;
    }

    // Remove discounts before a save so INT is clean data on disk.
    public static void StripDiscountsForSave()
    {
        foreach (var kv in _pristineInt)
        {
            Recipe r = kv.Key;
            if (r == null) continue;
            int discounted = Mathf.Max(0, Mathf.FloorToInt(kv.Value * IntDiscount));
            // Restores only while INT still holds the discounted value, so a value changed
            // elsewhere is kept. For example, pristine 10 gives discounted 7; 7 goes back to 10.
            if (r.INT == discounted && r.INT != kv.Value) r.INT = kv.Value;
        }
    }

    // Idempotent recompute. Called at mod startup (ApplyAll), when the recipe
    // list refreshes, and after every save.
    public static void RefreshIntDiscounts()
    {
        List<Recipe> rs = Recipes.recipes;
        if (rs == null) return;
        bool chip = false;
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body != null)
        {
            BrainChip bc = body.GetComponent<BrainChip>();
            chip = bc != null && bc.HasMod("neuromod_scanningchip");
        }
        for (int i = 0; i < rs.Count; i++)
        {
            Recipe r = rs[i];
            if (r?.result == null) continue;
            // Insight ids always count. Scanned ids count only with the scanning chip installed.
            bool inList = _insight.Contains(r.result.id) || (chip && _ids.Contains(r.result.id));
            if (inList)
            {
                if (!_pristineInt.TryGetValue(r, out int baseCost))
                {
                    // The first pristine value comes from the pre-load snapshot when one exists,
                    // otherwise from the current INT.
                    baseCost = (_preLoadInt != null && _preLoadInt.TryGetValue(r, out int pre))
                        ? pre : r.INT;
                    // Stored once, so repeated refreshes never compound the discount.
                    _pristineInt[r] = baseCost;
                }
                // floor(10 × 0.75) = 7; floor(1 × 0.75) = 0.
                int discounted = Mathf.Max(0, Mathf.FloorToInt(baseCost * IntDiscount));
                if (r.INT != discounted) r.INT = discounted;
            }
            else if (_pristineInt.TryGetValue(r, out int recovered))
            {
                if (r.INT != recovered) r.INT = recovered;
            }
        }
    }

    // Insight ids are discounted regardless of the scanning chip; scanned ids
    // only while the chip is installed.
    private static readonly List<string> _insight = new List<string>();
    public static bool IsInsight(string id) => id != null && _insight.Contains(id);

    public static void AddInsight(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        if (!_insight.Contains(id)) _insight.Add(id);
        // Insight also counts as scanned.
        if (!_ids.Contains(id))
        {
            _ids.Add(id);
            ApplyId(id);
        }
        RefreshIntDiscounts();
    }
}

// Runs on every crafting-list refresh, so INT discounts are reapplied.
[HarmonyLib.HarmonyPatch(typeof(PlayerCamera), "RefreshRecipeList")]
internal class ScannedRecipeIntDiscountRefreshPatch
{
    private static void Prefix()
    {
        ScannedRegistry.RefreshIntDiscounts();
    }
}

// Strips the INT discounts for the duration of a save, ahead of CasualtiesMP's
// prefixes; a depth counter lets only the outermost save sweep.
[HarmonyLib.HarmonyPatch(typeof(SaveSystem), "SaveGame")]
[HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
[HarmonyLib.HarmonyBefore(new string[] { "CasualtiesMP" })]
internal class ScanDiscountSaveGuard
{
    private static int _depth;

    private static void Prefix()
    {
        // Only the outermost save strips discounts. Nested SaveGame calls only bump the depth.
        if (_depth++ == 0) ScannedRegistry.StripDiscountsForSave();
    }

    private static void Finalizer()
    {
        // A Finalizer runs even if the save throws, so discounts come back either way.
        if (--_depth <= 0)
        {
            // Clamped so that an unmatched Finalizer cannot leave the depth negative.
            _depth = 0;
            ScannedRegistry.RefreshIntDiscounts();
        }
    }
}
