using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(TraderScript), "GenerateInventory")]
internal class TraderAugmentStockPatch
{
	private static void Postfix(TraderScript __instance)
	{
		if (!ItemLootPool.pool.TryGetValue("augment", out var value) || value.Count == 0)
		{
			return;
		}
		// Character 1 gets an augment 35% of the time, others 10%. This roll is independent of the
		// chip roll and ignores DisableBrainMods.
		float num = ((__instance.character == 1) ? 0.35f : 0.1f);
		if (!(Random.value > num))
		{
			string text = value[Random.Range(0, value.Count)];
			if (!((object)Item.GetItem(text) == null))
			{
				__instance.items.Add(new TraderItem
				{
					id = text,
					preference = ((Random.value < 0.5f) ? TraderScript.TraderItemPreference.dislike : TraderScript.TraderItemPreference.hate),
					value = 50,
					bought = false
				});
				__instance.items.Sort((TraderItem a, TraderItem b) => a.preference.CompareTo(b.preference));
			}
		}
	}
}
