/*
 * Gives a brain chip mod that trades brain health and head muscle for a forced wake. Activate
 * takes the costs, wakes the body and sets consciousness to 100. It then starts a LockinWatcher
 * that holds consciousness there for a time before easing it down. IsHolding reports whether that
 * hold is still in effect. Uses are fixed at 1, and repeated activations are limited by a 600
 * second ChipCooldown entry.
 */
using UnityEngine;

public static class LockinMod
{
	public const int MaxUses = 1;

	public const float CooldownSeconds = 600f;

	public const float BrainCost = 10f;

	public const float HeadMuscleCost = 15f;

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

	/// <summary>
	/// True only while a LockinWatcher is attached and its Holding property is true.
	/// </summary>
	public static bool IsHolding(Body body)
	{
		if (body != null)
		{
			LockinWatcher watcher = body.GetComponent<LockinWatcher>();
			return (object)watcher != null && watcher.Holding;
		}
		return false;
	}

	public static void OnEject(Body body)
	{
		if (body != null)
		{
			// When GallanixEnabled is set and IsServer is false, the eject drop is sent through
			// GallanixMPBridge and no chip is spawned here.
			if (ProstheticsPlugin.GallanixEnabled && !GallanixMPBridge.IsServer())
			{
				GallanixMPBridge.SendChipEjectDrop(body, "neuromod_lockin", 1f);
				return;
			}
			GameObject chipObject = ProstheticsSpawn.Create("neuromod_lockin", (Vector2)body.transform.position, 0f);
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
		if (body != null && ChipCooldown.IsReady("neuromod_lockin"))
		{
			BrainChip chip = body.GetComponent<BrainChip>();
			if (chip != null && chip.HasMod("neuromod_lockin"))
			{
				// Both costs are floored at 0, so brain health of 6 becomes 0 and not -4.
				body.brainHealth = Mathf.Max(0f, body.brainHealth - BrainCost);
				if (body.limbs != null && body.limbs.Length != 0 && body.limbs[0] != null)
				{
					body.limbs[0].muscleHealth = Mathf.Max(0f, body.limbs[0].muscleHealth - HeadMuscleCost);
				}
				body.sleeping = false;
				body.consciousness = 100f;
				// Reuses an existing watcher so repeated activations restart one hold and do not
				// stack components.
				LockinWatcher lockinWatcher = body.GetComponent<LockinWatcher>() ?? body.gameObject.AddComponent<LockinWatcher>();
				lockinWatcher.Begin();
				AugmentSfx.Play("neuromod_lockin");
				// The cooldown starts only after a successful activation, so a body without the
				// mod does not consume it.
				ChipCooldown.Start("neuromod_lockin", CooldownSeconds);
				if (ProstheticsPlugin.GallanixEnabled)
				{
					GallanixMPBridge.SendChipState(body);
				}
			}
		}
	}
}
