/*
 * Wraps Body.UseItem(Item) so a closed stonefruit used directly is handled the same way as one
 * used from the hand: stamina, energy and head pain are captured before the call and restored
 * after.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Body), "UseItem", new System.Type[] { typeof(Item) })]
internal class ProstheticJawStonefruitUsePatch
{
	private static void Prefix(Body __instance, Item item, out ProstheticJawStonefruitState __state)
	{
		__state = ProstheticJawStonefruitState.Capture(__instance, item);
	}

	private static void Postfix(Body __instance, ProstheticJawStonefruitState __state)
	{
		__state?.Apply(__instance);   // null when an earlier prefix skipped UseItem
	}
}
