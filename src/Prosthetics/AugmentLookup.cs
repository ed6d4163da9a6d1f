/*
 * Finds the augment host behind an inventory slot or a mod id: either a ProstheticLimb or a
 * BioAugmentSlot, wrapped in an AugmentHandle together with its root limb. A default handle means
 * nothing was found. ForSlotStrict checks for a main-hand prosthetic first and only then maps the
 * slot's limb to a bio root by name through ResolveBioArmRoot. ForSlotChain matches limbs that
 * share a chain id, and the two enumerators scan body.limbs or body.legLimbs lazily for a given
 * mod.
 */
using UnityEngine;

namespace Prosthetics;

public static class AugmentLookup
{
	// Either a major-hand root prosthetic (Unity != null) OR a bio-augmented stump root.
	public static AugmentHandle ForSlotStrict(InventorySlot slot)
	{
		if (!slot) return default;

		// The prosthetic takes priority; a bio slot is consulted only when no strict prosthetic
		// serves this slot.
		ProstheticLimb pl = MainHandProstheticRules.GetForSlotStrict(slot);
		if ((bool)pl)
		{
			// When rootLimb is unset, the prosthetic's own Limb is used as the handle's root.
			Limb root = pl.rootLimb ?? pl.GetComponent<Limb>();
			return new AugmentHandle(pl, root);
		}

		if (!slot.limb) return default;

		Limb bioRoot = ResolveBioArmRoot(slot.limb);
		if (!bioRoot) return default;
		BioAugmentSlot bio = bioRoot.GetComponent<BioAugmentSlot>();
		if (!bio) return default;
		return new AugmentHandle(bio, bioRoot);
	}

	public static AugmentHandle ForBodyHandSlot(Body body, int slotIdx)
	{
		// A missing slot array or an out-of-range index returns a default handle instead of
		// throwing.
		if (body?.slots == null || slotIdx < 0 || slotIdx >= body.slots.Length) return default;
		return ForSlotStrict(body.slots[slotIdx]);
	}

	public static AugmentHandle ForSlotChain(InventorySlot slot, string modId)
	{
		if (!slot || slot.limb == null || string.IsNullOrEmpty(modId)) return default;
		Body body = slot.limb.body;
		if (body?.limbs == null) return default;

		// Bio/monster arm may not have wired limb == slot.limb yet — match by rootLimb + chain id.
		string chainId = LimbChainUtil.GetChainId(slot.limb);
		// A limb outside any chain falls back to the strict lookup, so ordinary arms still
		// resolve.
		if (chainId == null) return ForSlotStrict(slot);
		// An unrooted chain yields nothing, even when an augment sits on one of its limbs.
		if (!LimbChainUtil.IsChainRooted(body, chainId)) return default;

		foreach (Limb limb in body.limbs)
		{
			if (!limb) continue;
			if (LimbChainUtil.GetChainId(limb) != chainId) continue;

			ProstheticLimb pl = limb.GetComponent<ProstheticLimb>();
			// A prosthetic counts only on its own root limb and only with a mod slot for modId.
			// The first match in body.limbs order wins, checking the prosthetic before the bio
			// slot on each limb.
			if (pl && pl.rootLimb == limb && pl.FindModSlot(modId) >= 0)
				return new AugmentHandle(pl, limb);

			BioAugmentSlot bio = limb.GetComponent<BioAugmentSlot>();
			if (bio && bio.HasAugment(modId))
				return new AugmentHandle(bio, limb);
		}

		return default;
	}

	/// <summary>
	/// A root ("UpArm..." or "Thigh...") is returned as it is. Otherwise the trailing F or B picks
	/// the side and the name picks arm or leg: "HandF" gives "UpArmF" and "ShinB" gives "ThighB". A
	/// name with neither suffix, or with no arm or leg part, gives null.
	/// </summary>
	public static Limb ResolveBioArmRoot(Limb limb)
	{
		if (!limb) return null;
		string name = limb.gameObject.name ?? "";

		if (name.StartsWith("UpArm", System.StringComparison.OrdinalIgnoreCase) ||
			name.StartsWith("Thigh", System.StringComparison.OrdinalIgnoreCase))
			return limb;

		Body body = limb.body;
		if (!body) return null;

		// F is tested before B; a name ending in neither fails before any lookup.
		bool right = name.EndsWith("F", System.StringComparison.OrdinalIgnoreCase);
		bool left = name.EndsWith("B", System.StringComparison.OrdinalIgnoreCase);
		if (!right && !left) return null;

		string rootName;
		if (name.IndexOf("Hand", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
			name.IndexOf("DownArm", System.StringComparison.OrdinalIgnoreCase) >= 0)
			rootName = right ? "UpArmF" : "UpArmB";
		else if (name.IndexOf("Foot", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
			name.IndexOf("Crus", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
			name.IndexOf("Shin", System.StringComparison.OrdinalIgnoreCase) >= 0)
			rootName = right ? "ThighF" : "ThighB";
		else
			return null;

		return body.LimbByName(rootName);
	}

	/// <summary>
	/// Yields every bio slot that has the mod, in body.limbs order, so one body can yield several
	/// entries.
	/// </summary>
	public static System.Collections.Generic.IEnumerable<(Limb limb, BioAugmentSlot bio)> BioSlotsWithAugment(
		Body body, string modId)
	{
		if (body?.limbs == null) yield break;
		for (int i = 0; i < body.limbs.Length; i++)
		{
			Limb l = body.limbs[i];
			if (!l) continue;
			BioAugmentSlot b = l.GetComponent<BioAugmentSlot>();
			if (b && b.HasAugment(modId))
				yield return (l, b);
		}
	}

	public static System.Collections.Generic.IEnumerable<AugmentHandle> LegsWithAugment(Body body, string modId)
	{
		// Only body.legLimbs is scanned, so arm augments are never returned here.
		if (body?.legLimbs == null) yield break;
		foreach (Limb l in body.legLimbs)
		{
			if (!l) continue;
			ProstheticLimb p = l.GetComponent<ProstheticLimb>();
			if (p)
			{
				if (p.FindModSlot(modId) >= 0)
					yield return new AugmentHandle(p, p.rootLimb ?? l);
				// A limb with a ProstheticLimb never falls through to the bio check, even when the
				// prosthetic lacks the mod.
				continue;
			}

			BioAugmentSlot b = l.GetComponent<BioAugmentSlot>();
			if (b && b.HasAugment(modId))
				yield return new AugmentHandle(b, l);
		}
	}
}
