/*
 * Wraps Body.UseItem(Item) so food used directly gets the same halved mood gain for a copper jaw
 * as food used from the hand. It uses a state captured before the call.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Body), "UseItem", new System.Type[] { typeof(Item) })]
internal class CopperJawFoodMoodUsePatch
{
	private static void Prefix(Body __instance, Item item, out CopperJawFoodMoodState __state)
	{
		__state = CopperJawFoodMoodState.Capture(__instance, item);
	}

	private static void Postfix(Body __instance, CopperJawFoodMoodState __state)
	{
		__state?.Apply(__instance);   // null when an earlier prefix skipped UseItem
	}
}
