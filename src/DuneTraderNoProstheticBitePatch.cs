/*
 * Replaces TryHaggle for trader character 2 with a bite. The trader's reputation and value given
 * rise, and a random natural limb of the focused body takes damage. If no natural limb beyond the
 * first three remains, the trader only speaks a line. Every path for character 2 returns false, so
 * the original TryHaggle never runs for it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(TraderScript), "TryHaggle")]
internal class DuneTraderNoProstheticBitePatch
{
	private static bool Prefix(TraderScript __instance)
	{
		if (__instance.character != 2)
		{
			return true;
		}
		// Clients do nothing here, and no bite is applied on their side.
		if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient())
		{
			return false;
		}
		// Once totalValueGiven has reached MAX_VALUE_GIVEN, haggling stops without a bite.
		if (!(__instance.totalValueGiven < TraderScript.MAX_VALUE_GIVEN))
		{
			return false;
		}
		Body body = null;
		if (ProstheticsPlugin.GallanixEnabled)
		{
			// Falls back to the camera's body when the bridge gives no focused body.
			body = GallanixMPBridge.GetTraderFocusedBody(__instance);
		}
		if (body == null)
		{
			body = PlayerCamera.main?.body;
		}
		if (body == null)
		{
			return false;
		}
		Limb[] limbs = body.limbs;
		List<Limb> naturalLimbs = new List<Limb>();
		// Starts at index 3, so the first three limbs are never candidates. Dismembered and
		// prosthetic limbs are skipped as well.
		for (int i = 3; i < limbs.Length; i++)
		{
			Limb limb = limbs[i];
			if (!limb.dismembered && limb.GetComponent<ProstheticLimb>() == null)
			{
				naturalLimbs.Add(limb);
			}
		}
		if (naturalLimbs.Count == 0)
		{
			__instance.talker.Talk(ModLocale.T("speech.tastes_like_poo"));
			return false;
		}
		float reputationGain = Random.Range(20f, 28f);
		__instance.reputation += reputationGain;
		int valueGain = Random.Range(6, 11);
		__instance.valueGiven += valueGain;
		__instance.totalValueGiven += valueGain;
		// Both totals are clamped to MAX_VALUE_GIVEN after the random 6 to 10 gain.
		if (__instance.valueGiven > TraderScript.MAX_VALUE_GIVEN)
		{
			__instance.valueGiven = TraderScript.MAX_VALUE_GIVEN;
		}
		if (__instance.totalValueGiven > TraderScript.MAX_VALUE_GIVEN)
		{
			__instance.totalValueGiven = TraderScript.MAX_VALUE_GIVEN;
		}
		__instance.talker.Talk(Locale.GetCharacter("traderbite", __instance.character));
		// One candidate is picked uniformly. The integer Random.Range excludes Count, so the index
		// stays in bounds.
		Limb bitten = naturalLimbs[Random.Range(0, naturalLimbs.Count)];
		bitten.muscleHealth -= Random.Range(25f, 40f);
		bitten.skinHealth -= Random.Range(12f, 20f);
		bitten.bleedAmount += Random.Range(6f, 12f);
		bitten.pain += Random.Range(37f, 55f);
		body.adrenaline += 40f;
		body.DoGoreSound();
		Sound.Play("eatFlesh", (Vector2)body.transform.position, false, true, (Transform)null, 1f, 1f, false, false);
		return false;
	}
}
