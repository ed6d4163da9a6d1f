/*
 * Doubles the cutting speed of either bonesaw by adding extra cut progress after each
 * PhysicsUpdate while the hand is within 10 units above maxHandPos.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(AmputationMinigame), "PhysicsUpdate")]
internal class BonesawAmputationSpeedPatch
{
	private static void Postfix(AmputationMinigame __instance)
	{
		string itemId = MinigameBase.main?.currentItem?.id;
		if (!(itemId == "bonesaw") && !(itemId == "makeshiftbonesaw"))
		{
			return;
		}
		if (MinigameBase.main.handPos.y <= __instance.maxHandPos + 10f)
		{
			// Adds the absolute horizontal hand velocity times 0.0001, capped at 1. For example, a
			// velocity of 300 adds 0.03.
			__instance.cutProgress = Mathf.Min(__instance.cutProgress + Mathf.Abs(MinigameBase.main.handVelocity.x) * 5E-05f * 2f, 1f);
		}
	}
}
