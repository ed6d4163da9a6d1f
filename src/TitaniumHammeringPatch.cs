using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// A titanium limb crafted from its scrap counterpart keeps the scrap's own
// durability: the matching scrap ingredient's current condition is written to
// the recipe's result.resultCondition, read from the craft's ingredient list.
internal static class TitaniumConditionTransfer {
    // Which scrap id pairs with a titanium-limb recipe result id. Its condition
    // transfers onto result.resultCondition. Null for every other recipe.
    public static string ScrapIdFor(Recipe r) {
        string resultId = r?.result?.id;
        // Only these two results carry condition over. Every other recipe gets null and is left
        // untouched.
        if (resultId == "prosthetic_arm_titanium")      return "prosthetic_arm_scrap";
        if (resultId == "prosthetic_leg_titanium")      return "prosthetic_leg_scrap";
        return null;
    }

    // Copy the first matching scrap item's condition in the list onto
    // r.result.resultCondition.
    public static void ApplyFromList(Recipe r, List<Item> list) {
        string scrapId = ScrapIdFor(r);
        if (scrapId == null || list == null || r.result == null) return;
        foreach (var item in list)
            if (item != null && item.id == scrapId) { r.result.resultCondition = Mathf.Clamp01(item.condition); return; }
    }

    // Find the scrap the craft itself takes for the recipe's scrap slot (from the crafter's
    // items or lying within reach) and copy its condition onto r.result.resultCondition.
public static void ApplyFromCrafter(Recipe r, Body crafter) {
    string scrapId = ScrapIdFor(r);
    if (scrapId == null || crafter == null || r.items == null || r.result == null) return;
    var list = r.GetItemsForRecipe();
    if (list == null) return;
    foreach (var ri in r.items) {
        // Only specific slots asking for that exact scrap id are considered.
        if (!ri.specific || ri.specificId != scrapId) continue;
        // An empty blacklist excludes nothing from the match.
        var item = ri.GetMatchingItem(list, new List<Item>());
        if (item != null) r.result.resultCondition = Mathf.Clamp01(item.condition);
        // Stops at the first scrap slot. With no matching item, resultCondition keeps whatever
        // value it already had.
        return;
    }
}
}

// Before a recipe is made, carry the scrap's condition over to the result.
[HarmonyPatch(typeof(Recipe), nameof(Recipe.TryMake))]
internal static class TitaniumCraftConditionPatch {
    private static void Prefix(Recipe __instance) {
        // The crafter is always the local player.
        TitaniumConditionTransfer.ApplyFromCrafter(__instance, PlayerCamera.main?.body);
    }
}

// With a titanium hand, a recipe's hammering slot needs no tool: the slot is
// left null and every other ingredient is matched from the player's items and
// the pickable items nearby.
[HarmonyPatch(typeof(Recipe), nameof(Recipe.GetItemsForRecipe))]
internal class TitaniumHammeringRecipePatch {
    public static bool IsHammeringSlot(RecipeItem ri) =>
        ri != null && !ri.isLiquid && !ri.specific && ri.quality != null && ri.quality.id == "hammering";

    // Recipes without a hammering slot run the original.
    private static bool Prefix(Recipe __instance, ref List<Item> __result) {
        if (__instance?.items == null) return true;
        var body = PlayerCamera.main?.body;
        if (body == null) return true;
        bool hasHammering = false;
        foreach (var ri in __instance.items) {
            if (IsHammeringSlot(ri)) { hasHammering = true; break; }
        }
        if (!hasHammering) return true;
        // Without a titanium hand, the original search runs unchanged.
        if (!TitaniumLegRules.HasTitaniumHand(body)) return true;

        var satisfied = new List<Item>();
        var blacklisted = new List<Item>();
        var list = body.GetAllItemsThorough();
        // Nearby items within 10 units on the "Item" layer join the pool only if the body passes
        // its pickup check.
        var picks = Physics2D.OverlapCircleAll(body.transform.position, 10f, LayerMask.GetMask("Item"));
        for (int j = 0; j < picks.Length; j++)
            if (picks[j].TryGetComponent<Item>(out var it) && body.DoPickupCheck(it)) list.Add(it);

        foreach (var ri in __instance.items) {
            // The null placeholder keeps indices aligned with items. The UI patch fills by the
            // same index.
            if (IsHammeringSlot(ri)) { satisfied.Add(null); continue; }
            var found = ri.GetMatchingItem(list, blacklisted);
            // Any unmatched ingredient makes the whole recipe unavailable.
            if (found == null) { __result = null; return false; }
            satisfied.Add(found);
            // Consumed solid items are blacklisted so a single item can't fill two slots. Kept
            // tools and liquids stay reusable.
            if (ri.destroyItem && !ri.isLiquid) blacklisted.Add(found);
        }
        __result = satisfied;
        return false;
    }
}

// Fills the hammering slots still null with the phantom so the recipe shows
// a tool there; slots that hold a real item are left alone.
[HarmonyPatch(typeof(Recipe), nameof(Recipe.GetItemsForRecipeThorough))]
internal class TitaniumHammeringRecipeUIPatch {
    private static void Postfix(Recipe __instance, ref List<Item> __result) {
        if (__result == null || __instance?.items == null) return;
        var body = PlayerCamera.main?.body;
        if (body == null) return;
        if (!TitaniumLegRules.HasTitaniumHand(body)) return;

        // Bounded by both counts in case the lists differ in length.
        for (int i = 0; i < __result.Count && i < __instance.items.Count; i++) {
            if (__result[i] != null) continue;
            if (!TitaniumHammeringRecipePatch.IsHammeringSlot(__instance.items[i])) continue;
            __result[i] = TitaniumHammerPhantom.Get();
        }
    }
}
