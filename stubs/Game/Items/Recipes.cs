// Stand-in for the game's crafting and loot tables (Recipe, Recipes, RecipeItem, RecipeResult, ItemLootPool): only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RecipeItem
{
    public bool specific, isLiquid, destroyItem = true;
    public string specificId;
    public CraftingQuality quality;
    public float minimumCondition;
    // Liquid: millilitres taken. Kept solid (a tool): condition spent.
    public float amount;

    public RecipeItem(float amount) { this.amount = amount; }

    public bool Matches(Item it)
    {
        if (it == null) return false;
        if (isLiquid)
        {
            var wc = it.GetComponent<WaterContainerItem>();
            return wc != null && wc.AmountOf(specificId) >= amount;
        }
        if (it.condition < minimumCondition) return false;
        if (specific) return it.id == specificId;
        if (quality != null && it.Stats != null)
            foreach (var q in it.Stats.qualities) if (q.id == quality.id && q.level >= 0f) return true;
        return false;
    }

    public Item GetMatchingItem(List<Item> items, List<Item> blacklist)
    {
        foreach (var it in items) if (it != null && !blacklist.Contains(it) && Matches(it)) return it;
        return null;
    }

    // Spends this ingredient from the item found for it.
    public void UseItem(Item it)
    {
        if (it == null) return;
        if (isLiquid) { var wc = it.GetComponent<WaterContainerItem>(); wc?.Drain(wc.CalculateDrainSingleLiquid(specificId, amount)); return; }
        if (destroyItem) UnityEngine.Object.Destroy(it.gameObject);
        else if (amount > 0f) it.condition = Mathf.Max(0f, it.condition - amount);
    }
}

public class RecipeResult
{
    public string id;
    public int amount = 1;
    public bool isLiquid;
    // Solid: the made item's condition. Liquid: millilitres made.
    public float resultCondition = 1f;
}

public class Recipe
{
    public RecipeResult result;
    public List<RecipeItem> items = new List<RecipeItem>();
    public Recipes.RecipeCategory category;
    public int INT;
    public bool specialKnown, hasMadeBefore;
    public ushort index;
    public string simpleName;

    // Shown in the crafting menu: known, or within the crafter's intelligence.
    public bool visible
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            var b = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            return specialKnown || hasMadeBefore || (b != null && b.skills != null && b.skills.INT >= INT);
        }
    }

    public (Sprite, Color) resultSprite
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (result.isLiquid)
                return (null, Liquids.Registry.TryGetValue(result.id, out var lt) ? lt.color : Color.white);
            var prefab = Resources.Load<GameObject>(result.id);
            var sr = prefab != null ? prefab.GetComponent<SpriteRenderer>() : null;
            return (sr != null ? sr.sprite : null, Color.white);
        }
    }

    static List<Item> Available(Body body)
    {
        var list = body.GetAllItemsThorough();
        foreach (var c in Physics2D.OverlapCircleAll(body.transform.position, 10f, LayerMask.GetMask("Item")))
            if (c.TryGetComponent<Item>(out var it) && !list.Contains(it) && body.DoPickupCheck(it)) list.Add(it);
        return list;
    }

    // One item per ingredient from what the player carries and can reach, or null when one is missing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Item> GetItemsForRecipe()
    {
        var r = GetItemsForRecipeThorough();
        return r == null || r.Contains(null) ? null : r;
    }

    // As GetItemsForRecipe, but a missing ingredient leaves a null in its place (for the menu).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Item> GetItemsForRecipeThorough()
    {
        var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body == null) return null;
        var pool = Available(body);
        var used = new List<Item>();
        var found = new List<Item>();
        foreach (var ri in items)
        {
            var it = ri.GetMatchingItem(pool, used);
            found.Add(it);
            if (it != null && ri.destroyItem && !ri.isLiquid) used.Add(it);
        }
        return found;
    }

    // Crafts the recipe for the player: spends the ingredients and makes the result at the player's feet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryMake()
    {
        var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body == null || result == null) return false;
        var list = GetItemsForRecipe();
        if (list == null) { PlayerCamera.main.DoAlert("missing ingredients", false); return false; }
        for (int i = 0; i < items.Count && i < list.Count; i++) items[i].UseItem(list[i]);
        if (result.isLiquid)
        {
            foreach (var it in body.GetAllItemsThorough())
            {
                var wc = it != null ? it.GetComponent<WaterContainerItem>() : null;
                if (wc != null && wc.SpaceLeft > 0f) { wc.AddLiquid(result.id, result.resultCondition * result.amount); break; }
            }
        }
        else
            for (int i = 0; i < result.amount; i++)
            {
                var go = Item.Spawn(result.id, body.transform.position, 0f);
                if (go != null && go.TryGetComponent<Item>(out var made)) made.condition = result.resultCondition;
            }
        hasMadeBefore = true;
        return true;
    }
}

public class Recipes
{
    public enum RecipeCategory { Initial, TOOL, MEDICAL, COMBAT_GEAR, Specialist }

    public static List<Recipe> recipes = new List<Recipe>();

    // The game's own recipes this plug-in looks at (its prosthesis recipes).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetUpRecipes()
    {
        recipes = new List<Recipe>
        {
            Make("peglimb", 6, new RecipeItem(0f) { specific = true, specificId = "stick" }, new RecipeItem(0f) { specific = true, specificId = "rope" },
                new RecipeItem(0f) { quality = "cutting", destroyItem = false }),
            Make("steelprosthesis", 12, new RecipeItem(0f) { specific = true, specificId = "scrapmetal" }, new RecipeItem(0f) { specific = true, specificId = "scrapmetal" },
                new RecipeItem(0f) { specific = true, specificId = "nails" }, new RecipeItem(0f) { quality = "hammering", destroyItem = false }),
            Make("peo", 16, new RecipeItem(0f) { specific = true, specificId = "titaniumsheet" }, new RecipeItem(0f) { specific = true, specificId = "titaniumrod" },
                new RecipeItem(0f) { specific = true, specificId = "circuitboard" }, new RecipeItem(0f) { quality = "hammering", destroyItem = false }),
        };
        for (int i = 0; i < recipes.Count; i++) recipes[i].index = (ushort)i;
    }

    static Recipe Make(string id, int intel, params RecipeItem[] ing) => new Recipe
    {
        result = new RecipeResult { id = id, amount = 1 }, items = new List<RecipeItem>(ing), category = RecipeCategory.TOOL, INT = intel, simpleName = id
    };
}

// Which items can turn up in loot, by category (an id appears once per chance).
public class ItemLootPool
{
    public static Dictionary<string, List<string>> pool = new Dictionary<string, List<string>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitializePool()
    {
        pool = new Dictionary<string, List<string>>();
        foreach (var kv in Item.GlobalItems)
        {
            if (kv.Value == null || kv.Key.StartsWith("_")) continue;
            string cat = string.IsNullOrEmpty(kv.Value.category) ? "misc" : kv.Value.category;
            if (!pool.TryGetValue(cat, out var list)) pool[cat] = list = new List<string>();
            list.Add(kv.Key);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ValueTuple<string, ItemInfo> RandomFromPool(string category)
    {
        if (!pool.TryGetValue(category, out var list) || list.Count == 0) return (null, null);
        string id = list[UnityEngine.Random.Range(0, list.Count)];
        return (id, Item.GetItem(id));
    }
}
