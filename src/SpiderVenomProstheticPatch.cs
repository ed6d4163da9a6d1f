using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(SpiderHandler), "DamageLimb")]
internal class SpiderVenomProstheticPatch
{
	/// <summary>
	/// Refunds this hit's venom when it lands on a prosthetic limb other than the head, never going
	/// below zero.
	/// </summary>
	private static void Postfix(SpiderHandler __instance, Limb limb)
	{
		if ((Object)(object)limb == (Object)null || limb.isHead)
		{
			return;
		}
		if (!((Object)(object)((Component)limb).GetComponent<ProstheticLimb>() == (Object)null))
		{
			limb.body.venomTotal = Mathf.Max(0f, limb.body.venomTotal - __instance.venomAmount);
		}
	}
}
