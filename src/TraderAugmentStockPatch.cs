/*
 * After a trader builds its inventory, sometimes adds one random item from the augment loot pool,
 * valued at 50 and marked dislike or hate with even odds.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(TraderScript), "GenerateInventory")]
internal class TraderAugmentStockPatch
{
	private static void Postfix(TraderScript __instance)
	{
		if (!ItemLootPool.pool.TryGetValue("augment", out var ids) || ids.Count == 0)
		{
			return;
		}
		// Character 1 adds an augment 35% of the time and others 10%. A roll at or below the
		// chance adds one.
		float chance = ((__instance.character == 1) ? 0.35f : 0.1f);
		if (!(Random.value > chance))
		{
			string itemId = ids[Random.Range(0, ids.Count)];
			// Ids with no item definition are skipped, so nothing is added for them.
			if (!((object)Item.GetItem(itemId) == null))
			{
				__instance.items.Add(new TraderItem
				{
					id = itemId,
					preference = ((Random.value < 0.5f) ? TraderScript.TraderItemPreference.dislike : TraderScript.TraderItemPreference.hate),
					value = 50,
					bought = false
				});
				// Re-sorts by preference so the added item sits among items of the same
				// preference.
				__instance.items.Sort((TraderItem a, TraderItem b) => a.preference.CompareTo(b.preference));
			}
		}
	}
}
