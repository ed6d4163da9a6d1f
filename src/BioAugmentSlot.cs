/*
 * Holds one augment per limb as an id, condition, battery type, battery maximum and a shared
 * active flag, and answers whether each augment kind is on or powered. AugmentHandle wraps either
 * a prosthetic or one of these slots and forwards each query to whichever is set, checking the
 * prosthetic first. Powered checks need a battery type, a battery maximum above zero and condition
 * of at least 0.005, and on checks also need the active flag. Treadmill checks replace the
 * condition floor with a ceiling. SetConditionAndSync clamps and stores a new condition, then
 * sends it over the multiplayer bridge when that is enabled.
 */
using System;
using UnityEngine;

/// <summary>
/// Per-limb bio-augment slot. Lives on a limb GameObject when the player has
/// augmented that specific limb. Mirrors ProstheticLimb's augment surface so
/// both can be read through a common AugmentHandle wrapper.
/// </summary>
public class BioAugmentSlot : MonoBehaviour
{
    public string modId = "";
    public float condition = 0f;
    public string batteryType = "";
    public float batteryMax = 0f;
    public bool modActive = false;

    /// <summary>
    /// An empty modId never matches, even when id is also empty.
    /// </summary>
    public bool HasAugment(string id) => !string.IsNullOrEmpty(modId) && modId == id;
    public bool HasAnyAugment() => !string.IsNullOrEmpty(modId);

    /// <summary>
    /// Condition is tested against 0.005, so a slot at 0.004 reads as off even while active with a
    /// battery fitted.
    /// </summary>
    public bool IsPowergripOn() => HasAugment("augment_powergrip") && modActive
        && !string.IsNullOrEmpty(batteryType) && batteryMax > 0f && condition >= 0.005f;
    /// <summary>
    /// Same checks as IsPowergripOn but without modActive, so it reports whether the grip could run
    /// if switched on.
    /// </summary>
    public bool IsPowergripPowered() => HasAugment("augment_powergrip")
        && !string.IsNullOrEmpty(batteryType) && batteryMax > 0f && condition >= 0.005f;

    public bool IsHackingPowered() => HasAugment("augment_hacking")
        && !string.IsNullOrEmpty(batteryType) && batteryMax > 0f && condition >= 0.005f;

    public bool IsSteadyHandPowered() => HasAugment("augment_steadyhand")
        && !string.IsNullOrEmpty(batteryType) && batteryMax > 0f && condition >= 0.005f;

    /// <summary>
    /// Flips the single modActive flag without checking power. It returns false only when the slot
    /// holds a different augment.
    /// </summary>
    public bool TogglePowergrip()
    {
        if (!HasAugment("augment_powergrip")) return false;
        modActive = !modActive;
        return true;
    }

    public bool IsPowerstepsOn() => HasAugment("augment_powersteps") && modActive
        && !string.IsNullOrEmpty(batteryType) && batteryMax > 0f && condition >= 0.005f;
    public bool IsPowerstepsPowered() => HasAugment("augment_powersteps")
        && !string.IsNullOrEmpty(batteryType) && batteryMax > 0f && condition >= 0.005f;

    public bool TogglePowersteps()
    {
        if (!HasAugment("augment_powersteps")) return false;
        modActive = !modActive;
        return true;
    }

    /// <summary>
    /// Treadmill counts as on while the limb has a battery and isn't already
    /// at 100%.
    /// </summary>
    public bool IsTreadmillOn() => HasAugment("augment_treadmill") && modActive
        && !string.IsNullOrEmpty(batteryType) && batteryMax > 0f && condition < 0.999f;
    /// <summary>
    /// Uses condition below 0.999 in place of the 0.005 floor, so a slot at 1.0 is not activatable
    /// while one at 0.0 still is.
    /// </summary>
    public bool IsTreadmillActivatable() => HasAugment("augment_treadmill")
        && !string.IsNullOrEmpty(batteryType) && batteryMax > 0f && condition < 0.999f;

    public bool ToggleTreadmill()
    {
        if (!HasAugment("augment_treadmill")) return false;
        modActive = !modActive;
        return true;
    }
}

/// <summary>
/// Unified wrapper around either a ProstheticLimb or a BioAugmentSlot, so
/// callers can iterate body-wide augments without worrying about
/// which is which. Exactly one of the two is non-null per handle.
/// </summary>
public readonly struct AugmentHandle
{
    /// <summary>
    /// Each constructor sets only one of these two fields and leaves the other null.
    /// </summary>
    public readonly ProstheticLimb prosthetic;
    public readonly BioAugmentSlot bio;
    /// <summary>
    /// The root limb the handle belongs to; used to find the limb's index in
    /// body.limbs when syncing a bio augment.
    /// </summary>
    public readonly Limb rootLimb;

    public AugmentHandle(ProstheticLimb p, Limb root) { prosthetic = p; bio = null; rootLimb = root; }
    public AugmentHandle(BioAugmentSlot b, Limb root) { prosthetic = null; bio = b; rootLimb = root; }

    /// <summary>
    /// A default-constructed handle has both fields null, so IsValid is false and every query below
    /// returns false or 0.
    /// </summary>
    public bool IsValid => prosthetic != null || bio != null;

    public bool IsPowergripOn()
    {
        if (prosthetic != null) return prosthetic.IsPowergripOn();
        if (bio != null) return bio.IsPowergripOn();
        return false;
    }

    public bool IsPowergripPowered()
    {
        if (prosthetic != null) return prosthetic.IsPowergripPowered();
        if (bio != null) return bio.IsPowergripPowered();
        return false;
    }

    public bool IsHackingPowered()
    {
        if (prosthetic != null) return prosthetic.IsHackingPowered();
        if (bio != null) return bio.IsHackingPowered();
        return false;
    }

    public bool IsSteadyHandPowered()
    {
        if (prosthetic != null) return prosthetic.IsSteadyHandPowered();
        if (bio != null) return bio.IsSteadyHandPowered();
        return false;
    }

    public bool IsPowerstepsOn()
    {
        if (prosthetic != null)
        {
            // Prosthetic powersteps are checked here against the mod slot's own active flag and
            // battery fields, with the same thresholds BioAugmentSlot uses.
            int idx = prosthetic.FindModSlot("augment_powersteps");
            if (idx < 0 || !prosthetic.GetModActive(idx)) return false;
            return !string.IsNullOrEmpty(prosthetic.GetModBatteryType(idx))
                && prosthetic.GetModBatteryMax(idx) > 0f && prosthetic.GetModCondition(idx) >= 0.005f;
        }
        if (bio != null) return bio.IsPowerstepsOn();
        return false;
    }

    public bool IsPowerstepsPowered()
    {
        if (prosthetic != null)
        {
            int idx = prosthetic.FindModSlot("augment_powersteps");
            if (idx < 0) return false;
            return !string.IsNullOrEmpty(prosthetic.GetModBatteryType(idx))
                && prosthetic.GetModBatteryMax(idx) > 0f && prosthetic.GetModCondition(idx) >= 0.005f;
        }
        if (bio != null) return bio.IsPowerstepsPowered();
        return false;
    }

    public bool IsTreadmillOn()
    {
        if (prosthetic != null)
        {
            // Mirrors the bio treadmill rule on the prosthetic's mod slot: active, battery fitted,
            // and condition below 0.999.
            int idx = prosthetic.FindModSlot("augment_treadmill");
            if (idx < 0 || !prosthetic.GetModActive(idx)) return false;
            return !string.IsNullOrEmpty(prosthetic.GetModBatteryType(idx))
                && prosthetic.GetModBatteryMax(idx) > 0f && prosthetic.GetModCondition(idx) < 0.999f;
        }
        if (bio != null) return bio.IsTreadmillOn();
        return false;
    }

    public bool IsTreadmillActivatable()
    {
        if (prosthetic != null)
        {
            int idx = prosthetic.FindModSlot("augment_treadmill");
            if (idx < 0) return false;
            return !string.IsNullOrEmpty(prosthetic.GetModBatteryType(idx))
                && prosthetic.GetModBatteryMax(idx) > 0f && prosthetic.GetModCondition(idx) < 0.999f;
        }
        if (bio != null) return bio.IsTreadmillActivatable();
        return false;
    }

    public bool HasMod(string id)
    {
        if (prosthetic != null) return prosthetic.HasMod(id);
        if (bio != null) return bio.HasAugment(id);
        return false;
    }

    /// <summary>
    /// A missing augment returns 0, the same value as an augment worn down to zero.
    /// </summary>
    public float GetCondition(string id)
    {
        if (prosthetic != null)
        {
            int idx = prosthetic.FindModSlot(id);
            return idx >= 0 ? prosthetic.GetModCondition(idx) : 0f;
        }
        // A bio slot yields its condition only when it holds this id, since one slot carries one
        // augment.
        if (bio != null && bio.HasAugment(id)) return bio.condition;
        return 0f;
    }

    public float GetBatteryMax(string id)
    {
        if (prosthetic != null)
        {
            int idx = prosthetic.FindModSlot(id);
            return idx >= 0 ? prosthetic.GetModBatteryMax(idx) : 0f;
        }
        if (bio != null && bio.HasAugment(id)) return bio.batteryMax;
        return 0f;
    }

    /// <summary>
    /// Updates condition and, when multiplayer is enabled, sends the change
    /// through the MP bridge.
    /// </summary>
    public bool SetConditionAndSync(string id, float newCond, Body body)
    {
        // Clamped before storing for both kinds, so 1.3 becomes 1 and -0.2 becomes 0.
        newCond = Mathf.Clamp01(newCond);

        if (prosthetic != null)
        {
            int idx = prosthetic.FindModSlot(id);
            if (idx < 0) return false;
            prosthetic.SetModCondition(idx, newCond);
            if (ProstheticsPlugin.GallanixEnabled && body != null)
            {
                // Prefers the prosthetic's rootLimb and falls back to the Limb on its own
                // GameObject. When neither is in body.limbs, IndexOf gives -1 and nothing is sent.
                int bodyIdx = Array.IndexOf(body.limbs, prosthetic.rootLimb ?? prosthetic.GetComponent<Limb>());
                if (bodyIdx >= 0)
                {
                    // Only these four ids have a bridge message. Any other id is still stored
                    // locally and the method returns true.
                    if (id == "augment_powergrip") GallanixMPBridge.SendFwCondition(body, bodyIdx, newCond);
                    else if (id == "augment_hacking") GallanixMPBridge.SendHkCondition(body, bodyIdx, newCond);
                    else if (id == "augment_steadyhand") GallanixMPBridge.SendHandCondition(body, bodyIdx, newCond);
                    else if (id == "augment_powersteps") GallanixMPBridge.SendPsCondition(body, bodyIdx, newCond);
                }
            }
            return true;
        }

        if (bio != null && bio.HasAugment(id))
        {
            bio.condition = newCond;
            // A bio sync needs rootLimb to locate the limb index, so a handle built with a null
            // root updates locally only.
            if (ProstheticsPlugin.GallanixEnabled && body != null && rootLimb != null)
            {
                int bodyIdx = Array.IndexOf(body.limbs, rootLimb);
                // The whole slot state is sent, not just the condition, so the receiver sees id,
                // battery and active flag together.
                if (bodyIdx >= 0)
                    GallanixMPBridge.SendBioSlot(body, bodyIdx, true, bio.modId, bio.condition, bio.batteryType, bio.batteryMax, bio.modActive);
            }
            return true;
        }

        // Reached when neither side holds the id, and nothing is changed.
        return false;
    }
}
