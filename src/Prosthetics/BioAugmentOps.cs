/*
 * Runs the lifecycle of a BioAugmentSlot: installing an augment from an item, ejecting it back
 * into an item, inserting and ejecting its battery, and dropping it while removing the slot
 * itself. Slot state is five fields (modId, batteryType, batteryMax, condition, modActive). Each
 * operation rewrites them and, when GallanixEnabled is set, sends the same values to
 * GallanixMPBridge keyed by the root limb's index in body.limbs. The grappling hook goes through a
 * shared GrapplingHookArm component on the body, which keeps the hook item. Other mods are shown
 * through overlays chosen by modId and become spawned items again when removed, and
 * ScrubOverlayChildren clears leftover overlay objects along the limb chain.
 */
using System;
using UnityEngine;

namespace Prosthetics;

public static class BioAugmentOps
{
    public static bool InstallAugment(BioAugmentSlot bio, Limb rootArm, Body body, Item item)
    {
        if (bio == null || rootArm == null || body == null || item == null) return false;
        // A slot holds one augment; installing over an occupied slot is refused, not treated as a
        // replacement.
        if (bio.HasAnyAugment()) return false;

        string modId = item.id;
        // Only these six item ids are accepted; any other item returns false with no alert.
        if (modId != "augment_powergrip" && modId != "augment_steadyhand" &&
            modId != "augment_hacking" && modId != "augment_powersteps" &&
            modId != "augment_treadmill" && modId != "grapplinghook") return false;

        string armName = rootArm.gameObject.name ?? "";
        bool isThigh = armName.StartsWith("Thigh", StringComparison.OrdinalIgnoreCase);
        bool isUpArm = armName.StartsWith("UpArm", StringComparison.OrdinalIgnoreCase);
        // Leg mods need a "Thigh..." root and arm mods an "UpArm..." root. For example,
        // augment_treadmill on "UpArmF" alerts and fails.
        bool isLegAugment = modId == "augment_powersteps" || modId == "augment_treadmill";
        bool isArmAugment = modId == "augment_powergrip" || modId == "augment_steadyhand" ||
            modId == "augment_hacking" || modId == "grapplinghook";

        if (isLegAugment && !isThigh)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.leg_augment_can_t_be_installed"));
            return false;
        }
        if (isArmAugment && !isUpArm)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.arm_augment_can_t_be_installed"));
            return false;
        }
        // The same mod already present anywhere on this limb's chain also blocks the install.
        if (LimbChainUtil.ChainHasAugment(rootArm, modId))
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.already_installed_on_this_limb"));
            return false;
        }

        // Fields are written only after every check passes, so a failed install leaves the slot
        // unchanged.
        bio.modId = modId;
        bio.modActive = false;
        if (modId == "grapplinghook")
        {
            // The hook's battery comes from item.battery; other mods use
            // GetComponent<BatteryItem>. Without a battery that reports hasBattery, the slot
            // records no battery type and condition 0.
            BatteryItem hookBat = item.battery;
            if (hookBat != null && hookBat.hasBattery)
            {
                bio.batteryType = hookBat.batteryType;
                bio.batteryMax = hookBat.maxCharge;
                // Condition is clamped to 0..1, so an item at 1.3 is stored as 1.
                bio.condition = Mathf.Clamp01(item.condition);
            }
            else
            {
                bio.batteryType = "";
                bio.batteryMax = 0f;
                bio.condition = 0f;
            }
            // One GrapplingHookArm per body is created on first use and then reused. Init receives
            // the item and root limb, and this branch neither destroys the item nor applies an
            // overlay or sound.
            GrapplingHookArm ghArm = body.GetComponent<GrapplingHookArm>();
            if (ghArm == null) ghArm = body.gameObject.AddComponent<GrapplingHookArm>();
            ghArm.Init(item, rootArm);
            if (ProstheticsPlugin.GallanixEnabled)
            {
                int ghIdx = Array.IndexOf(body.limbs, rootArm);
                // In this branch, both bridge messages depend on the limb index being found; in
                // the general branch below, the destroy message is sent even when it is not.
                if (ghIdx >= 0)
                {
                    GallanixMPBridge.SendBioSlot(body, ghIdx, true, bio.modId, bio.condition, bio.batteryType, bio.batteryMax, bio.modActive);
                    GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
                }
            }
            return true;
        }

        BatteryItem bat = item.GetComponent<BatteryItem>();
        if (bat != null && bat.hasBattery)
        {
            bio.batteryType = bat.batteryType;
            bio.batteryMax = bat.maxCharge;
            bio.condition = Mathf.Clamp01(item.condition);
        }
        else
        {
            bio.batteryType = "";
            bio.batteryMax = 0f;
            bio.condition = 0f;
        }

        ApplyOverlayFor(bio.modId, rootArm);
        AugmentInstallSound.Play();
        if (ProstheticsPlugin.GallanixEnabled)
        {
            int idx = Array.IndexOf(body.limbs, rootArm);
            if (idx >= 0)
                GallanixMPBridge.SendBioSlot(body, idx, true, bio.modId, bio.condition, bio.batteryType, bio.batteryMax, bio.modActive);
            GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
        }
        // The item is consumed: its condition is zeroed, then its GameObject is destroyed.
        item.condition = 0f;
        UnityEngine.Object.Destroy(item.gameObject);
        return true;
    }

    public static void EjectAugment(BioAugmentSlot bio, Limb rootArm, Body body, Body wielder)
    {
        if (bio == null || rootArm == null || body == null) return;
        if (!bio.HasAnyAugment()) return;

        // Values are copied before the fields are cleared because the returned item must carry
        // them.
        string ejectMod = bio.modId;
        string ejectBatType = bio.batteryType;
        float ejectBatMax = bio.batteryMax;
        float ejectCond = bio.condition;
        if (ejectMod == "grapplinghook")
        {
            GrapplingHookArm grappleArm = body.GetComponent<GrapplingHookArm>();
            Item hookItem = grappleArm?.GetHookItemForLimb(rootArm);
            bio.modId = "";
            bio.batteryType = "";
            bio.batteryMax = 0f;
            bio.condition = 0f;
            bio.modActive = false;

            // When the bridge takes the eject route, the local hook item is detached and destroyed
            // rather than handed back; the routed message carries the clamped condition and the
            // battery data.
            if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.ClientRouteAugmentEject(body, "grapplinghook", Mathf.Clamp01(ejectCond), ejectBatType, ejectBatMax))
            {
                if (hookItem != null)
                {
                    grappleArm?.DetachLimb(rootArm);
                    GallanixMPBridge.SendDestroyItemAndUnregisterLocal(hookItem);
                    UnityEngine.Object.Destroy(hookItem.gameObject);
                }
            }
            else
            {
                // Otherwise, with no hook item on the arm, a new one is spawned at the body with
                // the stored battery and condition; an existing one gets the condition and is
                // detached. Either goes to ReturnHookToWielder, with the wielder defaulting to the
                // body itself.
                if (hookItem == null)
                {
                    GameObject spawned = ProstheticsSpawn.Create("grapplinghook", body.transform.position);
                    hookItem = spawned?.GetComponent<Item>();
                    if (hookItem != null)
                    {
                        if (hookItem.battery != null)
                        {
                            hookItem.battery.batteryType = ejectBatType ?? "";
                            hookItem.battery.maxCharge = ejectBatMax;
                        }
                        hookItem.condition = Mathf.Clamp01(ejectCond);
                    }
                }
                else
                {
                    hookItem.condition = Mathf.Clamp01(ejectCond);
                    grappleArm?.DetachLimb(rootArm);
                }

                if (hookItem != null)
                    GrapplingHookArm.ReturnHookToWielder(wielder ?? body, hookItem, ejectCond, ejectBatType, ejectBatMax);
            }

            // The slot stays present (true) but empty, which the bridge is told after either eject
            // path.
            if (ProstheticsPlugin.GallanixEnabled)
            {
                int idx = Array.IndexOf(body.limbs, rootArm);
                if (idx >= 0)
                    GallanixMPBridge.SendBioSlot(body, idx, true, "", 0f, "", 0f, false);
            }
            return;
        }

        // The overlay is removed first, while the mod id is still known.
        RemoveOverlayFor(ejectMod, rootArm);
        bio.modId = "";
        bio.batteryType = "";
        bio.batteryMax = 0f;
        bio.condition = 0f;
        bio.modActive = false;

        // The item is spawned locally when the bridge is disabled or declines the route; battery
        // state is stamped after the pickup attempt.
        if (!ProstheticsPlugin.GallanixEnabled || !GallanixMPBridge.ClientRouteAugmentEject(body, ejectMod, ejectCond, ejectBatType, ejectBatMax))
        {
            GameObject spawned = ProstheticsSpawn.Create(ejectMod, body.transform.position);
            Item item = spawned?.GetComponent<Item>();
            if (item != null)
            {
                (wielder ?? body)?.AutoPickUpItem(item);
                ProstheticItemBlockPatch.StampBatteryState(item, ejectBatType, ejectBatMax, ejectCond);
            }
        }

        if (ProstheticsPlugin.GallanixEnabled)
        {
            int idx = Array.IndexOf(body.limbs, rootArm);
            if (idx >= 0)
                GallanixMPBridge.SendBioSlot(body, idx, true, "", 0f, "", 0f, false);
        }
    }

    // Returns: did we mutate state and destroy the inserted item.
    public static bool InsertBattery(BioAugmentSlot bio, Limb rootArm, Body body, Item batteryItem)
    {
        // Only an occupied slot with no battery accepts one, so a second battery is refused.
        if (bio == null || !bio.HasAnyAugment()) return false;
        if (batteryItem == null) return false;
        if (!string.IsNullOrEmpty(bio.batteryType)) return false;

        if (bio.modId == "grapplinghook")
        {
            var grappleArm = body?.GetComponent<GrapplingHookArm>();
            if (grappleArm == null) return false;
            // GrapplingHookArm handles the hook's battery; the bridge then receives whatever the
            // slot fields hold at that point.
            if (!grappleArm.InsertBatteryForLimb(rootArm, batteryItem)) return false;
            if (ProstheticsPlugin.GallanixEnabled)
            {
                int idx2 = Array.IndexOf(body.limbs, rootArm);
                if (idx2 >= 0)
                    GallanixMPBridge.SendBioSlot(body, idx2, true, bio.modId, bio.condition, bio.batteryType, bio.batteryMax, bio.modActive);
            }
            return true;
        }

        BatteryInfo stats = batteryItem.Stats as BatteryInfo;
        if (stats == null) return false;
        // Capacity limits are 300 for leg mods and 100 for arm mods. A 150 battery fits
        // augment_powersteps but is rejected for augment_powergrip, and 0 or less is always
        // rejected.
        float maxAllowed = (bio.modId == "augment_powersteps" || bio.modId == "augment_treadmill") ? 300f : 100f;
        if (stats.maxCharge <= 0f || stats.maxCharge > maxAllowed) return false;

        // The battery item's id becomes batteryType, which EjectBattery passes to
        // RouteOrSpawnBatteryEject as the type to recreate.
        bio.batteryType = batteryItem.id;
        bio.batteryMax = stats.maxCharge;
        bio.condition = Mathf.Clamp01(batteryItem.condition);
        if (ProstheticsPlugin.GallanixEnabled)
        {
            int idx3 = Array.IndexOf(body.limbs, rootArm);
            if (idx3 >= 0)
                GallanixMPBridge.SendBioSlot(body, idx3, true, bio.modId, bio.condition, bio.batteryType, bio.batteryMax, bio.modActive);
        }
        batteryItem.condition = 0f;
        if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendDestroyItemAndUnregisterLocal(batteryItem);
        UnityEngine.Object.Destroy(batteryItem.gameObject);
        return true;
    }

    public static bool EjectBattery(BioAugmentSlot bio, Limb rootArm, Body body, Body wielder)
    {
        // Fails when the slot is empty or holds no battery.
        if (bio == null || !bio.HasAnyAugment() || string.IsNullOrEmpty(bio.batteryType)) return false;

        if (bio.modId == "grapplinghook")
        {
            var grappleArm = body?.GetComponent<GrapplingHookArm>();
            if (grappleArm == null) return false;
            if (!grappleArm.EjectBatteryForLimb(rootArm, wielder ?? body)) return false;
            if (ProstheticsPlugin.GallanixEnabled)
            {
                int idx2 = Array.IndexOf(body.limbs, rootArm);
                if (idx2 >= 0)
                    GallanixMPBridge.SendBioSlot(body, idx2, true, bio.modId, bio.condition, bio.batteryType, bio.batteryMax, bio.modActive);
            }
            return true;
        }

        // Type and charge are copied before clearing. modActive is also forced off, since the
        // augment is left without power.
        string spawnType = bio.batteryType;
        float spawnCond = bio.condition;
        bio.batteryType = "";
        bio.batteryMax = 0f;
        bio.condition = 0f;
        bio.modActive = false;

        // Called whether or not GallanixEnabled is set, unlike the other bridge calls here.
        GallanixMPBridge.RouteOrSpawnBatteryEject(wielder ?? body, spawnType, spawnCond);
        if (ProstheticsPlugin.GallanixEnabled)
        {
            int idx = Array.IndexOf(body.limbs, rootArm);
            if (idx >= 0)
                GallanixMPBridge.SendBioSlot(body, idx, true, bio.modId, bio.condition, bio.batteryType, bio.batteryMax, bio.modActive);
        }
        return true;
    }

    // Drops the augment live (spawn) before removing the component.
    public static void DropAndClear(BioAugmentSlot bio, Limb rootArm, Body body)
    {
        if (bio == null || rootArm == null) return;
        // An empty slot skips straight to clearing and destroying the component.
        if (bio.HasAnyAugment())
        {
            string dropMod = bio.modId;
            string dropType = bio.batteryType;
            float dropMax = bio.batteryMax;
            float dropCond = bio.condition;

            if (dropMod == "grapplinghook")
            {
                GrapplingHookArm grappleArm = body?.GetComponent<GrapplingHookArm>();
                Item hookItem = grappleArm?.GetHookItemForLimb(rootArm);
                // An existing hook item gets the stored condition and is detached. A missing one
                // is respawned with the stored battery data, and neither case sends a bridge
                // message for the item.
                if (hookItem != null)
                {
                    hookItem.condition = Mathf.Clamp01(dropCond);
                    grappleArm?.DetachLimb(rootArm);
                }
                else
                {
                    Vector2 pos = rootArm.transform.position;
                    GameObject spawned = ProstheticsSpawn.Create("grapplinghook", pos);
                    Item item = spawned?.GetComponent<Item>();
                    if (item != null)
                    {
                        if (item.battery != null)
                        {
                            item.battery.batteryType = dropType ?? "";
                            item.battery.maxCharge = dropMax;
                        }
                        item.condition = Mathf.Clamp01(dropCond);
                    }
                }
            }
            else
            {
                RemoveOverlayFor(dropMod, rootArm);
                Vector2 pos = rootArm.transform.position;
                GameObject spawned = ProstheticsSpawn.Create(dropMod, pos);
                Item item = spawned?.GetComponent<Item>();
                if (item != null)
                    ProstheticItemBlockPatch.StampBatteryState(item, dropType, dropMax, dropCond);
            }
        }

        bio.modId = "";
        bio.batteryType = "";
        bio.batteryMax = 0f;
        bio.condition = 0f;
        bio.modActive = false;
        if (body != null && ProstheticsPlugin.GallanixEnabled)
        {
            int idx = Array.IndexOf(body.limbs, rootArm);
            if (idx >= 0)
                GallanixMPBridge.SendBioSlot(body, idx, false, "", 0f, "", 0f, false);
        }
        // The implant overlay is removed before the component itself is destroyed.
        BioImplantOverlay.Remove(rootArm);
        UnityEngine.Object.Destroy(bio);
    }

    /// <summary>
    /// Grapplinghook and unknown ids add no overlay; powergrip adds two, one for the upper arm and
    /// one for the lower arm.
    /// </summary>
    public static void ApplyOverlayFor(string modId, Limb rootArm)
    {
        if (rootArm == null || string.IsNullOrEmpty(modId)) return;
        if (modId == "augment_powergrip")
        {
            PowergripArmOverlay.Apply(rootArm);
            PowergripDownArmOverlay.Apply(rootArm);
        }
        else if (modId == "augment_steadyhand") SteadyHandArmOverlay.Apply(rootArm);
        else if (modId == "augment_hacking") HackingArmOverlay.Apply(rootArm);
        else if (modId == "augment_powersteps") PowerstepsThighOverlay.Apply(rootArm);
        else if (modId == "augment_treadmill") TreadmillThighOverlay.Apply(rootArm);
    }

    public static void RemoveOverlayFor(string modId, Limb rootArm)
    {
        if (rootArm == null || string.IsNullOrEmpty(modId)) return;
        if (modId == "augment_powergrip")
        {
            PowergripArmOverlay.Remove(rootArm);
            PowergripDownArmOverlay.Remove(rootArm);
            // After each Remove, a scrub also destroys any leftover child object with the matching
            // name along the chain.
            ScrubOverlayChildren(rootArm, "PowergripArmOverlay");
            ScrubOverlayChildren(rootArm, "PowergripDownArmOverlay");
        }
        else if (modId == "augment_steadyhand")
        {
            SteadyHandArmOverlay.Remove(rootArm);
            ScrubOverlayChildren(rootArm, "SteadyHandArmOverlay");
        }
        else if (modId == "augment_hacking")
        {
            HackingArmOverlay.Remove(rootArm);
            ScrubOverlayChildren(rootArm, "HackingArmOverlay");
        }
        else if (modId == "augment_powersteps")
        {
            PowerstepsThighOverlay.Remove(rootArm);
            ScrubOverlayChildren(rootArm, "PowerstepsThighOverlay");
        }
        else if (modId == "augment_treadmill")
        {
            TreadmillThighOverlay.Remove(rootArm);
            ScrubOverlayChildren(rootArm, "TreadmillThighOverlay");
        }
    }

    // Safety net: nuke orphaned overlay child GameObjects left on the limb chain.
    public static void ScrubOverlayChildren(Limb rootArm, string overlayGoName)
    {
        if (rootArm == null || string.IsNullOrEmpty(overlayGoName)) return;
        // Only direct children of each chain limb are compared by exact GameObject name; deeper
        // descendants are not examined.
        foreach (Limb limb in ProstheticLimb.GetDownstreamChain(rootArm))
        {
            if (limb == null) continue;
            Transform tr = limb.transform;
            for (int i = tr.childCount - 1; i >= 0; i--)
            {
                Transform ch = tr.GetChild(i);
                if (ch != null && ch.gameObject.name == overlayGoName)
                    UnityEngine.Object.Destroy(ch.gameObject);
            }
        }
    }

    /// <summary>
    /// Scrubs the listed overlay names whatever mod is installed, without touching slot fields.
    /// </summary>
    public static void ScrubAllAugmentOverlays(Limb rootArm)
    {
        ScrubOverlayChildren(rootArm, "PowergripArmOverlay");
        ScrubOverlayChildren(rootArm, "PowergripDownArmOverlay");
        ScrubOverlayChildren(rootArm, "SteadyHandArmOverlay");
        ScrubOverlayChildren(rootArm, "HackingArmOverlay");
        ScrubOverlayChildren(rootArm, "PowerstepsThighOverlay");
    }

    public static string SectionLabel(Limb rootArm)
    {
        if (rootArm == null) return ModLocale.T("ui.section_augment");
        string n = rootArm.gameObject.name ?? "";
        // The side comes from a trailing F (right), otherwise left, and leg comes from a "Thigh"
        // prefix. "UpArmB" gives "ui.section_bio_left_arm" and "ThighF" gives
        // "ui.section_bio_right_leg"; a null root gives the generic label.
        bool side = n.EndsWith("F", StringComparison.OrdinalIgnoreCase);
        bool leg = n.StartsWith("Thigh", StringComparison.OrdinalIgnoreCase);
        return ModLocale.T("ui.section_bio_" + (side ? "right" : "left") + "_" + (leg ? "leg" : "arm"));
    }
}
