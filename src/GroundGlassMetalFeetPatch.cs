/*
 * Changes what happens when a body steps barefoot on ground glass. If the chosen foot, or the
 * first limb connected to it when it is dismembered, is a scrap or titanium prosthetic, the glass
 * shatters without harm. Otherwise the prefix applies its own foot wound and destroys the glass.
 * Bodies with footwear, glass that is not below the body, and bodies with 14 or fewer limbs fall
 * through to the original handler.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(GroundGlass), "OnCollisionEnter2D")]
internal class GroundGlassMetalFeetPatch
{
	private static bool IsMetalFoot(Limb l)
	{
		if (l == null)
		{
			return false;
		}
		// Walks down connectedLimbs[0] past dismembered limbs until it reaches one that is
		// attached or has no connections.
		while (l.dismembered && l.connectedLimbs != null && l.connectedLimbs.Length != 0)
		{
			l = l.connectedLimbs[0];
		}
		ProstheticLimb prosthetic = l.GetComponent<ProstheticLimb>();
		if (prosthetic != null)
		{
			return prosthetic.kindId == "scrap" || prosthetic.kindId == "titanium";
		}
		return false;
	}

	private static bool Prefix(GroundGlass __instance, Collision2D collision)
	{
		if (!collision.gameObject.TryGetComponent<Body>(out Body body))
		{
			return true;
		}
		if (!(__instance.transform.position.y < body.transform.position.y))
		{
			return true;
		}
		if (body.GetWearableBySlotID("feet") != null)
		{
			return true;
		}
		Limb[] limbs = body.limbs;
		// Indices 11 and 14 are used as feet, so at least 15 limbs are needed.
		if (limbs == null || limbs.Length <= 14)
		{
			return true;
		}
		// Picks one foot with even odds, then follows the same walk as IsMetalFoot.
		Limb foot = ((Random.value > 0.5f) ? limbs[11] : limbs[14]);
		while (foot.dismembered && foot.connectedLimbs != null && foot.connectedLimbs.Length != 0)
		{
			foot = foot.connectedLimbs[0];
		}
		if (IsMetalFoot(foot))
		{
			Sound.Play("glassshard", (Vector2)__instance.transform.position, false, true, (Transform)null, 1f, 1f, false, false);
			Sound.Play("glass", (Vector2)__instance.transform.position, false, true, (Transform)null, 1f, 1f, false, false);
			Object.Destroy(__instance.gameObject);
			return false;
		}
		foot.skinHealth -= Random.Range(25f, 40f);
		foot.muscleHealth -= 20f;
		foot.bleedAmount += Random.Range(5f, 20f);
		foot.pain += 80f;
		// The glass sprites stay shown until hasShrapnel turns false, and the health panel image
		// also clears when the foot is dismembered.
		foot.shrapnel = 5;
		body.adrenaline = 70f;
		// The glass sprites persist until the shrapnel is removed; the health panel image also
		// clears if the foot is dismembered.
		foot.CreateTemporarySprite(Resources.Load<Sprite>("Special/footglass"), 0f, (Color?)null, false, 60f, new WoundView.LimbCondition((Limb x) => !x.hasShrapnel));
		WoundView.view.AddImageToLimb(foot, Resources.Load<Sprite>("Special/footglasshealthpanel"), false, new WoundView.LimbCondition((Limb x) => !x.hasShrapnel || x.dismembered));
		Sound.Play("glassshard", (Vector2)__instance.transform.position, false, true, (Transform)null, 1f, 1f, false, false);
		body.DoGoreSound();
		((MonoBehaviour)body.talker).Invoke("TalkGlass", 30f);
		Object.Destroy(__instance.gameObject);
		// Returning false skips the original collision handler, so the glass never applies its own
		// damage as well.
		return false;
	}
}
