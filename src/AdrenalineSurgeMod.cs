/*
 * Gives a brain chip mod that gets a downed, conscious body back on its feet at the cost of added
 * limb pain, and returns the chip as an item when it is ejected. OnInstall, GetUses and
 * RestoreUses hold no state, so the use count is always 1. The limit on repeated activations comes
 * only from the shared ChipCooldown entry, which Activate starts after a successful surge.
 */
using UnityEngine;

public static class AdrenalineSurgeMod
{
	public const int MaxUses = 1;

	public const float CooldownSeconds = 60f;

	public static void OnInstall(Body body, Item item = null)
	{
	}

	public static int GetUses(Body body)
	{
		return 1;
	}

	public static void RestoreUses(Body body, int uses)
	{
	}

	public static void OnEject(Body body)
	{
		if (body != null)
		{
			// When GallanixEnabled is set and IsServer is false, the drop is sent through
			// GallanixMPBridge and no chip is spawned here.
			if (ProstheticsPlugin.GallanixEnabled && !GallanixMPBridge.IsServer())
			{
				GallanixMPBridge.SendChipEjectDrop(body, "neuromod_adrenalinesurge", 1f);
				return;
			}
			GameObject chipObject = ProstheticsSpawn.Create("neuromod_adrenalinesurge", (Vector2)body.transform.position, 0f);
			if (chipObject != null)
			{
				Item chipItem = chipObject.GetComponent<Item>();
				if (chipItem != null)
				{
					chipItem.condition = 1f;
					body.AutoPickUpItem(chipItem);
				}
			}
		}
	}

	public static void Activate(Body body)
	{
		// The surge needs four things: a body, a ready cooldown, a body that is not standing, and
		// a body that is conscious. If any is missing, the call returns before the chip is even
		// checked.
		if (body == null || !ChipCooldown.IsReady("neuromod_adrenalinesurge") || body.standing || !body.conscious)
		{
			return;
		}
		BrainChip chip = body.GetComponent<BrainChip>();
		if (chip != null && chip.HasMod("neuromod_adrenalinesurge"))
		{
			body.shock = 0f;
			body.Stand(true);
			if (body.limbs != null)
			{
				Limb[] limbs = body.limbs;
				foreach (Limb limb in limbs)
				{
					if (limb != null)
					{
						// The added pain is capped at 85 for each limb, for example 70 + 22 gives
						// 85. A limb already above 85 is lowered to 85.
						limb.pain = Mathf.Min(limb.pain + Random.Range(18f, 28f), 85f);
					}
				}
			}
			Sound.Play("pain", (Vector2)body.transform.position, false, true, (Transform)null, 1f, 1f, false, false);
			ChipCooldown.Start("neuromod_adrenalinesurge", CooldownSeconds);
			if (ProstheticsPlugin.GallanixEnabled)
			{
				GallanixMPBridge.SendChipState(body);
			}
		}
	}
}
