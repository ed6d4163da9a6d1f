/*
 * After a trader builds its inventory, sometimes adds one random chip from the neuromod loot pool,
 * valued at 35 and marked dislike or hate with even odds. This is skipped entirely when
 * DisableBrainMods is set.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(TraderScript), "GenerateInventory")]
internal class TraderNeuromodStockPatch
{
	private static void Postfix(TraderScript __instance)
	{
		if (ProstheticsPlugin.DisableBrainMods || !ItemLootPool.pool.TryGetValue("neuromod", out var ids) || ids.Count == 0)
		{
			return;
		}
		// Character 1 stocks a chip 45% of the time, others 12%. A roll at or below chance passes.
		float chance = ((__instance.character == 1) ? 0.45f : 0.12f);
		if (!(Random.value > chance))
		{
			string itemId = ids[Random.Range(0, ids.Count)];
			// Ids with no item definition are skipped without adding anything.
			if (!((object)Item.GetItem(itemId) == null))
			{
				__instance.items.Add(new TraderItem
				{
					id = itemId,
					preference = ((Random.value < 0.5f) ? TraderScript.TraderItemPreference.dislike : TraderScript.TraderItemPreference.hate),
					value = 35,
					bought = false
				});
				// Sorting by preference again places the new chip among items of the same
				// preference.
				__instance.items.Sort((TraderItem a, TraderItem b) => a.preference.CompareTo(b.preference));
			}
		}
	}
}
