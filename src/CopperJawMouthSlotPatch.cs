/*
 * Stops an unconscious body with a copper jaw from dropping whatever is in slot 2. It also exposes
 * HasCopperJaw, which checks for a copper prosthetic on limb 0 and is used by the food mood state.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Body), "DropItem", new System.Type[] { typeof(int) })]
internal class CopperJawMouthSlotPatch
{
	private static bool Prefix(Body __instance, int slot)
	{
		// Only slot 2 is guarded, and every other slot drops as usual.
		if (slot != 2)
		{
			return true;
		}
		if (__instance == null || __instance.conscious)
		{
			return true;
		}
		if (!HasCopperJaw(__instance))
		{
			return true;
		}
		// Returning false skips the original DropItem, so the item stays in the slot.
		return false;
	}

	public static bool HasCopperJaw(Body body)
	{
		if ((object)body == null || body.limbs == null || body.limbs.Length == 0)
		{
			return false;
		}
		// Limb 0 is treated as the head.
		Limb head = body.limbs[0];
		if (head == null)
		{
			return false;
		}
		ProstheticLimb prosthetic = head.GetComponent<ProstheticLimb>();
		return prosthetic != null && prosthetic.kindId == "copper";
	}
}
