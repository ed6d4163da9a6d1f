/*
 * Wraps Body.UseItemInHand so the mood gain from food held in the active hand slot is halved for a
 * copper jaw. The prefix snapshots happiness and the postfix scales the increase.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Body), "UseItemInHand")]
internal class CopperJawFoodMoodHandPatch
{
	private static void Prefix(Body __instance, out CopperJawFoodMoodState __state)
	{
		// An empty hand gives a null item, and Capture then returns an inactive state.
		Item item = ((__instance == null || !__instance.HoldingItem(__instance.handSlot)) ? null : __instance.GetItem(__instance.handSlot));
		__state = CopperJawFoodMoodState.Capture(__instance, item);
	}

	private static void Postfix(Body __instance, CopperJawFoodMoodState __state)
	{
		__state.Apply(__instance);
	}
}
