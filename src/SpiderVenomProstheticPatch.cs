/*
 * After a spider damages a limb that is not the head, removes the venom from that hit when the
 * limb is a prosthetic. Venom already in the body is left in place.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(SpiderHandler), "DamageLimb")]
internal class SpiderVenomProstheticPatch
{
	private static void Postfix(SpiderHandler __instance, Limb limb)
	{
		if (limb == null || limb.isHead)
		{
			return;
		}
		if (limb.GetComponent<ProstheticLimb>() != null)
		{
			// Floored at 0, so venomTotal of 3 minus venomAmount of 5 gives 0.
			limb.body.venomTotal = Mathf.Max(0f, limb.body.venomTotal - __instance.venomAmount);
		}
	}
}
