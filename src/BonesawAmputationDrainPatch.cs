/*
 * Wears down a bonesaw or makeshift bonesaw each AmputationMinigame.Update that begins with the
 * cut complete. The prefix records the item and the amount, and the postfix subtracts it
 * afterwards.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(AmputationMinigame), "Update")]
internal class BonesawAmputationDrainPatch
{
	private static Item _captured;

	private static float _drain;

	private static void Prefix(AmputationMinigame __instance)
	{
		// Cleared on every call, so a postfix never drains an item recorded on an earlier frame.
		_captured = null;
		if (__instance.cutProgress < 1f)
		{
			return;
		}
		string itemId = MinigameBase.main?.currentItem?.id;
		if (itemId == "bonesaw")
		{
			_captured = MinigameBase.main.currentItem;
			// Each drain costs a bonesaw 0.125 of condition and a makeshift one 0.5, for example
			// 1.0 to 0.875 or 0.5.
			_drain = 0.125f;
		}
		else if (itemId == "makeshiftbonesaw")
		{
			_captured = MinigameBase.main.currentItem;
			_drain = 0.5f;
		}
	}

	private static void Postfix()
	{
		if (_captured != null)
		{
			_captured.condition -= _drain;
			GallanixMPBridge.RouteItemDrain(_captured, _drain);
			_captured = null;
		}
	}
}
