/*
 * Skips Body.UseItem(Item) whenever the prefix returns false: when the item is null, when its
 * Stats are null, or when it is marked usable but has no useAction.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Body), "UseItem", new System.Type[] { typeof(Item) })]
internal class BodyUseItemNullGuardPatch
{
	private static bool Prefix(Item item)
	{
		if (item == null)
		{
			return false;
		}
		ItemInfo stats = item.Stats;
		if ((object)stats == null)
		{
			return false;
		}
		if (stats.usable && (object)stats.useAction == null)
		{
			return false;
		}
		return true;
	}
}
