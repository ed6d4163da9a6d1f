/*
 * Applies a one-use implant tool to a limb, with two outcomes chosen by the limb's GameObject
 * name. A limb named "UpTorso..." asks TorsoAugmentOps.OpenSlot to open a torso slot. A limb named
 * "UpArm..." or "Thigh..." gets a new, empty BioAugmentSlot component and its implant overlay.
 * Both branches run the same steps: reject missing or prosthetic limbs, pass an intelligence check
 * of difficulty 5, inflict the same wound and pain, play sounds and set the tool's condition to
 * zero. Only the arm/leg branch rebuilds the cybernetics UI and sends the new slot to the
 * multiplayer bridge.
 */
using UnityEngine;

namespace Prosthetics;

public static class AugmentImplantToolItem
{
    public static void Apply(Limb limb, Item item)
    {
        if (limb == null || item == null) return;
        Body body = limb.body;
        if (body == null) return;
        // Alerts are shown only when the target is the body the main camera follows; on any other
        // body, every rejection and success is silent.
        bool localPlayer = body == PlayerCamera.main?.body;
        string limbName = limb.gameObject.name ?? "";

        // The torso branch returns at its end, so it never reaches the arm/leg checks and never
        // adds a BioAugmentSlot.
        if (limbName.StartsWith("UpTorso", System.StringComparison.OrdinalIgnoreCase))
        {
            if (limb.dismembered)
            {
                if (localPlayer) PlayerCamera.main?.DoAlert(ModLocale.T("alert.limb_is_missing"));
                return;
            }
            if (limb.GetComponent<ProstheticLimb>() != null)
            {
                if (localPlayer) PlayerCamera.main?.DoAlert(ModLocale.T("alert.this_limb_is_already_a_prosthetic"));
                return;
            }
            // A failed check returns here with no alert from this method, and the tool keeps its
            // condition.
            if (!ProstheticsSetupPatch.PassesIntCheck(limb, 5)) return;
            // OpenSlot runs last, after every local check; if it returns false, no damage is dealt
            // and the tool is not used up.
            if (!TorsoAugmentOps.OpenSlot(body, localPlayer)) return;

            // Wounds clamp at zero: a limb with skinHealth 12 ends at 0, not -8.
            limb.skinHealth = Mathf.Max(0f, limb.skinHealth - 20f);
            limb.muscleHealth = Mathf.Max(0f, limb.muscleHealth - 10f);
            limb.bleedAmount += 5f;
            if (body.limbs != null)
            {
                foreach (Limb l in body.limbs)
                {
                    if (l == null) continue;
                    // The target limb gains 65 pain and every other limb gains 10, capped at 95.
                    // From 40 pain, the target reaches 95 (not 105) and the others reach 50.
                    float dmg = l == limb ? 65f : 10f;
                    l.pain = Mathf.Min(l.pain + dmg, 95f);
                }
            }
            Sound.Play("gore", limb.transform.position);
            Sound.Play("blood", limb.transform.position);
            Sound.Play("pain", body.transform.position);
            if (localPlayer) PlayerCamera.main?.DoAlert(ModLocale.T("alert.torso_augment_slot_opened"));
            // Zeroing condition marks the tool as spent; its GameObject is not destroyed here.
            item.condition = 0f;
            return;
        }

        // Only root limbs are accepted. A forearm or hand is refused with an alert and is not
        // mapped to its root, unlike AugmentLookup.ResolveBioArmRoot.
        bool upperLimb = limbName.StartsWith("UpArm", System.StringComparison.OrdinalIgnoreCase) ||
            limbName.StartsWith("Thigh", System.StringComparison.OrdinalIgnoreCase);
        if (!upperLimb)
        {
            if (localPlayer) PlayerCamera.main?.DoAlert(ModLocale.T("alert.apply_directly_to_an_upper_arm"));
            return;
        }
        Limb armLimb = limb;
        if (armLimb.GetComponent<ProstheticLimb>() != null)
        {
            if (localPlayer) PlayerCamera.main?.DoAlert(ModLocale.T("alert.this_limb_is_already_a_prosthetic"));
            return;
        }
        if (armLimb.dismembered)
        {
            if (localPlayer) PlayerCamera.main?.DoAlert(ModLocale.T("alert.limb_is_missing"));
            return;
        }
        // A limb that already has a BioAugmentSlot is refused, so a limb never holds two slot
        // components.
        if (armLimb.GetComponent<BioAugmentSlot>() != null)
        {
            if (localPlayer) PlayerCamera.main?.DoAlert(ModLocale.T("alert.limb_already_has_an_augment_slot"));
            return;
        }
        if (!ProstheticsSetupPatch.PassesIntCheck(limb, 5)) return;
        // The new slot starts empty: no mod, no battery and inactive. The bridge message below
        // carries the same values.
        BioAugmentSlot slot = armLimb.gameObject.AddComponent<BioAugmentSlot>();
        slot.modId = "";
        slot.condition = 0f;
        slot.batteryType = "";
        slot.batteryMax = 0f;
        slot.modActive = false;
        BioImplantOverlay.Apply(armLimb);

        limb.skinHealth = Mathf.Max(0f, limb.skinHealth - 20f);
        limb.muscleHealth = Mathf.Max(0f, limb.muscleHealth - 10f);
        limb.bleedAmount += 5f;
        if (body.limbs != null)
        {
            foreach (Limb l in body.limbs)
            {
                if (l == null) continue;
                float dmg = l == armLimb ? 65f : 10f;
                l.pain = Mathf.Min(l.pain + dmg, 95f);
            }
        }
        Sound.Play("gore", limb.transform.position);
        Sound.Play("blood", limb.transform.position);
        Sound.Play("pain", body.transform.position);
        if (localPlayer) PlayerCamera.main?.DoAlert(ModLocale.T("alert.augment_slot_implanted"));
        item.condition = 0f;
        // The UI is rebuilt after the component is added so the new slot is listed.
        CyberneticsUIController.Instance?.RebuildContent();

        if (ProstheticsPlugin.GallanixEnabled)
        {
            // The bridge identifies the limb by its index in body.limbs; if the limb is not in
            // that array (-1), nothing is sent.
            int bioLimbIdx = System.Array.IndexOf(body.limbs, armLimb);
            if (bioLimbIdx >= 0)
                GallanixMPBridge.SendBioSlot(body, bioLimbIdx, true, "", 0f, "", 0f, false);
        }
    }
}
