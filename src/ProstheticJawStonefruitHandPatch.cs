/*
 * Wraps Body.UseItemInHand so a body with a prosthetic head can use a closed stonefruit held in
 * the active hand without losing stamina or energy or gaining head pain.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Body), "UseItemInHand")]
internal class ProstheticJawStonefruitHandPatch
{
	/// <summary>
	/// An empty hand gives a null item, which leaves the state inactive.
	/// </summary>
	private static void Prefix(Body __instance, out ProstheticJawStonefruitState __state)
	{
		Item item = ((__instance == null || !__instance.HoldingItem(__instance.handSlot)) ? null : __instance.GetItem(__instance.handSlot));
		__state = ProstheticJawStonefruitState.Capture(__instance, item);
	}

	private static void Postfix(Body __instance, ProstheticJawStonefruitState __state)
	{
		__state.Apply(__instance);
	}
}
