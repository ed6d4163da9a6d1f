/*
 * Intercepts the game's apply-wound-item action through a Harmony prefix and decides, for the
 * selected limb and the held item, whether the game's own handling runs (return true) or the click
 * is handled here and consumed (return false). Prosthetic eye sockets, bio augment slots, vanilla
 * prostheses and the ProstheticLimb chains each get their own branch, tried in a fixed order so
 * that earlier branches win. Augment state, meaning the slot id, battery type, battery max and
 * condition, lives on the chain root's ProstheticLimb: install branches write it from the item,
 * and the Eject helpers read it back, clear it and hand an item to a wielder through FindOpenSlot
 * and StampBatteryState. When GallanixEnabled is set, each change is also sent through
 * GallanixMPBridge, and some ejects are routed there instead of spawning an item locally. A nested
 * postfix widens the game's usable-on-limb check to containers holding biochem.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Harmony binds Prefix to PlayerCamera.ApplyWoundItem by method name, and fills Prefix's
/// __instance and item parameters with the patched camera and the method's own item argument.
/// </summary>
[HarmonyPatch(typeof(PlayerCamera), "ApplyWoundItem")]
class ProstheticItemBlockPatch
{
    /// <summary>
    /// Muscle health a prosthesis needs before it can come off whole. It is passed to
    /// IsHealthyEnoughToRemove, and TryWrenchOffVanillaProsthesis compares against it directly,
    /// where the weakest limb of the chain must reach at least this value: a weakest limb at 80
    /// passes, one at 79.9 makes the chain break instead.
    /// </summary>
    private const float VanillaWrenchHealthyMuscle = 80f;

    // blades that keep their vanilla use on prosthetic limbs
    private static readonly HashSet<string> CuttingTools = new HashSet<string>
    {
        "machete", "titaniummachete", "crudecleaver", "sickle", "claws", "titaniummultitool",
        "flimsyknife", "bonesaw", "makeshiftbonesaw"
    };

    /// <summary>
    /// Null-safe lookup by exact item id. A null item is never a cutting tool, and matching is
    /// case-sensitive because the HashSet uses the default string comparer.
    /// </summary>
    public static bool IsCuttingTool(Item item) => item != null && CuttingTools.Contains(item.id);

    /// <summary>
    /// Answers whether an item may be used on a limb without being blocked as misuse of a
    /// prosthesis; true means allowed. A null limb, a bio limb or a head allows everything except
    /// the two eye-socket cases. On a non-head ProstheticLimb the checks go from most to least
    /// specific, the first match returns true, and anything unmatched ends in false.
    /// </summary>
    public static bool IsItemAllowedOnProstheticLimb(Limb limb, Item item)
    {
        // For a null limb, limb?. leaves pl null, so the test below short-circuits on pl == null
        // and never reads limb.isHead.
        var pl = limb?.GetComponent<ProstheticLimb>();

        // Heads take this path even when they carry a ProstheticLimb, so head prostheses are
        // judged only by the eye rules in this block.
        if (pl == null || limb.isHead)
        {
            // prosthetic eye: tools are handled by the eye socket logic
            if (limb != null && limb.isHead && limb.GetComponent<ProstheticEye>() != null
                && item?.Stats != null && item.Stats.HasTag("tool"))
                return false;
            // plastic fork on the socket only scrapes
            if (limb != null && limb.isHead && item != null && item.id == "plasticfork")
            {
                var eye = limb.GetComponent<ProstheticEye>();
                // The fork is blocked only when at least one socket is installed; on an eye with
                // no sockets, or on a head with no ProstheticEye, it stays allowed.
                if (eye != null && eye.SocketsInstalled > 0) return false;
            }
            return true;
        }

        // id is null for a null item, and none of the string comparisons below match null, so a
        // null item on a non-head prosthesis ends in false. A wrench or makeshift wrench is
        // allowed only on a dislocated limb of a metal kind, as judged by IsMetalKind; otherwise
        // it falls through to the other checks.
        string id = item?.id;

        // dislocated metal limbs get the vanilla wrench fix
        if (id == "wrench" || id == "makeshiftwrench")
            if (limb.dislocated && LimbUpdateProstheticPatch.IsMetalKind(pl)) return true;
        // Blades are allowed on every prosthetic kind, and this check comes before any
        // kind-specific one.
        if (IsCuttingTool(item)) return true;

        // metal repair materials
        if (pl.kindId == "scrap" && (id == "scrapmetal" || id == "bundleofwires" || id == "scrapcube"
            || id == "scrappanel" || id == "scraptube"))
            return true;
        // This titanium list and the scrap list above hold the same ids that Prefix passes to the
        // game near its end, so both places need the same edits to agree.
        if (pl.kindId == "titanium" && (id == "titaniumsheet" || id == "titaniumrod" || id == "titaniumslab"
            || id == "minilaserdrill" || id == "plasmacutter"))
            return true;

        // grappling hook (only on metal arms)
        if ((pl.kindId == "scrap" || pl.kindId == "titanium") && id == "grapplinghook" && limb.isArm)
            return true;

        // arm/leg mods
        if ((pl.kindId == "scrap" || pl.kindId == "titanium") && id == "augment_steadyhand" && limb.isArm)
            return true;
        if ((pl.kindId == "scrap" || pl.kindId == "titanium") && id == "augment_powergrip" && limb.isArm)
            return true;
        if ((pl.kindId == "scrap" || pl.kindId == "titanium") && id == "augment_hacking" && limb.isArm)
            return true;
        // Arm augments need limb.isArm and leg augments need limb.isLegLimb, and each of them also
        // requires a scrap or titanium prosthesis, so wooden or other kinds reject augments here.
        if ((pl.kindId == "scrap" || pl.kindId == "titanium") && id == "augment_powersteps" && limb.isLegLimb)
            return true;
        if ((pl.kindId == "scrap" || pl.kindId == "titanium") && id == "augment_treadmill" && limb.isLegLimb)
            return true;

        // batteries for modded arms/legs
        if (limb.isArm && item?.Stats != null && item.Stats.HasTag("battery"))
        {
            // Mod slots are kept on the chain's root limb, so the root's ProstheticLimb is read,
            // falling back to the clicked limb's own component when the root has none. A battery
            // is allowed as soon as any arm mod present has an empty battery type.
            var rootPl = (pl.rootLimb ?? limb).GetComponent<ProstheticLimb>() ?? pl;
            if (rootPl.HasMod("augment_steadyhand") && string.IsNullOrEmpty(rootPl.BatteryTypeFor("augment_steadyhand"))) return true;
            if (rootPl.HasMod("augment_powergrip") && string.IsNullOrEmpty(rootPl.BatteryTypeFor("augment_powergrip"))) return true;
            if (rootPl.HasMod("augment_hacking") && string.IsNullOrEmpty(rootPl.BatteryTypeFor("augment_hacking"))) return true;
            if (rootPl.HasMod("grapplinghook"))
            {
                // The grappling hook keeps its battery on the hook item held by the body's
                // GrapplingHookArm, not in the mod slot, so emptiness is read from
                // hook.battery.hasBattery. A hook with no battery component, or a body without
                // GrapplingHookArm, gives no permission here.
                var gh = limb.body?.GetComponent<GrapplingHookArm>();
                var hook = gh?.GetHookItemForLimb(rootPl.rootLimb ?? limb);
                if (hook?.battery != null && !hook.battery.hasBattery) return true;
            }
        }
        if (limb.isLegLimb && item?.Stats != null && item.Stats.HasTag("battery"))
        {
            // Legs use the same root lookup; only power steps and treadmill take batteries on a
            // leg.
            var rootPl = (pl.rootLimb ?? limb).GetComponent<ProstheticLimb>() ?? pl;
            if (rootPl.HasMod("augment_powersteps") && string.IsNullOrEmpty(rootPl.BatteryTypeFor("augment_powersteps"))) return true;
            if (rootPl.HasMod("augment_treadmill") && string.IsNullOrEmpty(rootPl.BatteryTypeFor("augment_treadmill"))) return true;
        }

        // wooden prosthetics take wood materials
        if (pl.kindId == "wood" && (item?.id == "stick" || item?.id == "woodpanel"
            || item?.id == "woodscraps" || item?.id == "woodcube"))
            return true;

        // Wooden prostheses come last, so any earlier match, such as a cutting tool, has already
        // returned true.
        return false;
    }

    /// <summary>hide an installed augment item on the limb so the same item comes back on removal</summary>
    internal static void ParkAugmentItem(ProstheticLimb rootPl, int slot, Item item, Limb rootLimb)
    {
        // Silently does nothing if any argument is null, so no slot ever records a missing item.
        if (item == null || rootPl == null || rootLimb == null) return;
        // Reparenting with worldPositionStays true keeps the item where it is in the world, and
        // from then on it moves with the root limb.
        item.transform.SetParent(rootLimb.transform, true);
        // Physics, the Item behaviour, the sprite and the collider are each switched off so the
        // parked item is neither drawn nor touched, while its GameObject stays active and its own
        // state, such as condition and battery, is kept.
        if (item.rb != null) item.rb.simulated = false;
        item.enabled = false;
        var sr = item.GetComponent<SpriteRenderer>();
        if (sr != null) sr.enabled = false;
        var col = item.GetComponent<Collider2D>();
        if (col != null) col.enabled = false;
        // The slot is recorded last, after the item is fully hidden.
        rootPl.SetParkedItem(slot, item);
    }

    /// <summary>take a parked augment item off the limb and make it a live item again</summary>
    internal static Item UnparkAugmentItem(ProstheticLimb rootPl, int slot)
    {
        // Returns null when rootPl is null or the slot holds nothing parked.
        var parked = rootPl?.GetParkedItem(slot);
        if (parked == null) return null;
        // The slot is cleared before the item is revived, so a second call for the same slot
        // returns null instead of handing out the same object twice.
        rootPl.SetParkedItem(slot, null);
        // SetParent(null) moves the item back to the scene root; the steps below reverse each one
        // made by ParkAugmentItem.
        parked.transform.SetParent(null);
        if (parked.rb != null) parked.rb.simulated = true;
        parked.enabled = true;
        var sr = parked.GetComponent<SpriteRenderer>();
        if (sr != null) sr.enabled = true;
        var col = parked.GetComponent<Collider2D>();
        if (col != null) col.enabled = true;
        return parked;
    }

    /// <summary>write the mod's battery and condition onto the returned item, now and over the next frames</summary>
    internal static void StampBatteryState(Item it, string batT, float batM, float cond)
    {
        // Stamps once at once, then, when the plugin instance exists to host a coroutine, three
        // more times over the following frames; without the instance only this first stamp
        // happens.
        ApplyBatteryStamp(it, batT, batM, cond);
        var plugin = ProstheticsPlugin.Instance;
        if (plugin != null && it != null)
            plugin.StartCoroutine(ReStampBatteryCo(it, batT, batM, cond));
    }

    /// <summary>
    /// Writes battery and condition onto an item. A null or empty batT means no battery: the type
    /// becomes empty, max charge 0, and on items with a battery component the condition is forced
    /// to 0. Otherwise condition is clamped to 0..1, so cond 1.4 becomes 1 and -0.2 becomes 0. An
    /// item without a battery component only gets the clamped condition, whatever batT is.
    /// </summary>
    private static void ApplyBatteryStamp(Item it, string batT, float batM, float cond)
    {
        if (it == null) return;
        if (it.battery != null)
        {
            // batT ?? "" keeps batteryType non-null even when the caller passes null.
            it.battery.batteryType = batT ?? "";
            it.battery.maxCharge = string.IsNullOrEmpty(batT) ? 0f : batM;
        }
        if (it.battery != null && string.IsNullOrEmpty(batT))
            it.condition = 0f;
        else
            it.condition = Mathf.Clamp01(cond);
    }

    /// <summary>
    /// Re-applies the stamp at the end of the current frame and then after each of the next two
    /// frames. Every wait is followed by a null check, because a Unity object destroyed in the
    /// meantime compares equal to null, and the coroutine then stops instead of writing to it.
    /// </summary>
    private static IEnumerator ReStampBatteryCo(Item it, string batT, float batM, float cond)
    {
        yield return new WaitForEndOfFrame();
        if (it == null) yield break;
        ApplyBatteryStamp(it, batT, batM, cond);
        yield return null;
        if (it == null) yield break;
        ApplyBatteryStamp(it, batT, batM, cond);
        yield return null;
        if (it == null) yield break;
        ApplyBatteryStamp(it, batT, batM, cond);
    }

    /// <summary>remove the steady hand mod and return it as an item with its battery</summary>
    internal static void EjectSteadyHandModIfPresent(ProstheticLimb p, Body body, Body wielder,
        List<int> excludeLimbInstanceIds = null)
    {
        // Mod state is held on the chain's root, so p may be any limb of the chain. Without a
        // rootLimb, p's own Limb is used, and if that root has no ProstheticLimb, p itself is
        // read.
        var rootLimb = p.rootLimb ?? p.GetComponent<Limb>();
        var pl = rootLimb?.GetComponent<ProstheticLimb>() ?? p;
        // FindModSlot gives a negative index when the mod is absent, so calling this on a limb
        // without the steady hand changes nothing and sends nothing.
        int modSlot = pl.FindModSlot("augment_steadyhand");
        if (modSlot < 0) return;

        // Battery type, max and condition are read before the slot is cleared, because the
        // clearing below zeroes them and the returned item needs the old values.
        string batType = pl.GetModBatteryType(modSlot);
        float batMax = pl.GetModBatteryMax(modSlot);
        float cond = pl.GetModCondition(modSlot);
        SteadyHandArmOverlay.Remove(rootLimb);
        // Emptying the slot id and resetting its battery fields lets FirstEmptyModSlot hand the
        // slot out again with no stale battery left in it.
        pl.modSlots[modSlot] = "";
        pl.SetModBatteryType(modSlot, "");
        pl.SetModBatteryMax(modSlot, 0f);
        pl.SetModCondition(modSlot, 0f);

        // ClientRouteAugmentEject is only called when Gallanix is enabled. When it returns true
        // the eject is routed and no local item is spawned; otherwise the item is created here.
        if (!ProstheticsPlugin.GallanixEnabled || !GallanixMPBridge.ClientRouteAugmentEject(body, "augment_steadyhand", cond, batType, batMax))
        {
            // The item is spawned at body's position, not the wielder's. If the wielder has no
            // free slot it is left there, but its battery state is stamped either way.
            var spawned = ProstheticsSpawn.Create("augment_steadyhand", body.transform.position);
            var item = spawned?.GetComponent<Item>();
            if (item != null)
            {
                // Slots on limbs whose instance ids are in the exclude list are skipped;
                // TearDownChainProsthetics fills it with the chain being removed.
                int slot = FindOpenSlot(wielder, excludeLimbInstanceIds);
                if (slot >= 0) wielder.PickUpItem(item, slot, true);
                StampBatteryState(item, batType, batMax, cond);
            }
        }
        if (ProstheticsPlugin.GallanixEnabled)
        {
            // Network messages name the limb by its index in body.limbs; a root not found there
            // gives -1 and nothing is sent. The false, 0, empty and 0 arguments carry the removed
            // state. This update goes out whether or not the eject itself was routed.
            int l = System.Array.IndexOf(body.limbs, rootLimb);
            if (l >= 0) GallanixMPBridge.SendHandMod(body, l, false, 0f, "", 0f);
        }
    }

    /// <summary>remove the power grip mod and give back its parked item (or a new one)</summary>
    internal static void EjectPowergripModIfPresent(ProstheticLimb p, Body body, Body wielder,
        List<int> excludeLimbInstanceIds = null)
    {
        // Unlike the other mods, power grip keeps its original item parked on the limb, so that
        // object is returned rather than a new one being spawned.
        var rootLimb = p.rootLimb ?? p.GetComponent<Limb>();
        var pl = rootLimb?.GetComponent<ProstheticLimb>() ?? p;
        int modSlot = pl.FindModSlot("augment_powergrip");
        if (modSlot < 0) return;

        string batType = pl.GetModBatteryType(modSlot);
        float batMax = pl.GetModBatteryMax(modSlot);
        float cond = pl.GetModCondition(modSlot);
        // Unparking comes after the battery fields are read and before the slot is cleared, while
        // the slot index still finds the parked item.
        var parked = UnparkAugmentItem(pl, modSlot);
        // Both overlays applied at install are removed.
        PowergripArmOverlay.Remove(rootLimb);
        PowergripDownArmOverlay.Remove(rootLimb);
        pl.modSlots[modSlot] = "";
        pl.SetModBatteryType(modSlot, "");
        pl.SetModBatteryMax(modSlot, 0f);
        pl.SetModCondition(modSlot, 0f);

        if (!ProstheticsPlugin.GallanixEnabled || !GallanixMPBridge.ClientRouteAugmentEject(body, "augment_powergrip", cond, batType, batMax))
        {
            // The parked item is preferred, and a new one is created only when nothing was parked,
            // so the power grip comes back as the same object it went in as.
            var item = parked;
            if (item == null)
            {
                var spawned = ProstheticsSpawn.Create("augment_powergrip", body.transform.position);
                item = spawned?.GetComponent<Item>();
            }
            if (item != null)
            {
                int slot = FindOpenSlot(wielder, excludeLimbInstanceIds);
                if (slot >= 0) wielder.PickUpItem(item, slot, true);
                StampBatteryState(item, batType, batMax, cond);
            }
        }
        else if (parked != null)
        {
            // When the eject is routed through the bridge no local item is handed back, so the
            // parked object is destroyed here instead of being left hidden on the limb.
            UnityEngine.Object.Destroy(parked.gameObject);
        }
        if (ProstheticsPlugin.GallanixEnabled)
        {
            int l = System.Array.IndexOf(body.limbs, rootLimb);
            if (l >= 0) GallanixMPBridge.SendFwMod(body, l, false, 0f, "", 0f);
        }
    }

    /// <summary>remove the hacking mod and return it as an item with its battery</summary>
    internal static void EjectHackingModIfPresent(ProstheticLimb p, Body body, Body wielder,
        List<int> excludeLimbInstanceIds = null)
    {
        var rootLimb = p.rootLimb ?? p.GetComponent<Limb>();
        var pl = rootLimb?.GetComponent<ProstheticLimb>() ?? p;
        // Same flow as the steady hand eject, with the hacking overlay and SendHkMod.
        int modSlot = pl.FindModSlot("augment_hacking");
        if (modSlot < 0) return;

        string batType = pl.GetModBatteryType(modSlot);
        float batMax = pl.GetModBatteryMax(modSlot);
        float cond = pl.GetModCondition(modSlot);
        // Only the hacking overlay is removed; no item was parked for this mod, so a fresh one is
        // spawned.
        HackingArmOverlay.Remove(rootLimb);
        pl.modSlots[modSlot] = "";
        pl.SetModBatteryType(modSlot, "");
        pl.SetModBatteryMax(modSlot, 0f);
        pl.SetModCondition(modSlot, 0f);

        if (!ProstheticsPlugin.GallanixEnabled || !GallanixMPBridge.ClientRouteAugmentEject(body, "augment_hacking", cond, batType, batMax))
        {
            var spawned = ProstheticsSpawn.Create("augment_hacking", body.transform.position);
            var item = spawned?.GetComponent<Item>();
            if (item != null)
            {
                int slot = FindOpenSlot(wielder, excludeLimbInstanceIds);
                if (slot >= 0) wielder.PickUpItem(item, slot, true);
                StampBatteryState(item, batType, batMax, cond);
            }
        }
        if (ProstheticsPlugin.GallanixEnabled)
        {
            int l = System.Array.IndexOf(body.limbs, rootLimb);
            if (l >= 0) GallanixMPBridge.SendHkMod(body, l, false, 0f, "", 0f);
        }
    }

    /// <summary>remove the power steps mod and return it as an item with its battery</summary>
    internal static void EjectPowerstepsModIfPresent(ProstheticLimb p, Body body, Body wielder,
        List<int> excludeLimbInstanceIds = null)
    {
        var rootLimb = p.rootLimb ?? p.GetComponent<Limb>();
        var pl = rootLimb?.GetComponent<ProstheticLimb>() ?? p;
        // Same flow for the leg mod power steps; the overlay it removes sits on the thigh.
        int modSlot = pl.FindModSlot("augment_powersteps");
        if (modSlot < 0) return;

        string batType = pl.GetModBatteryType(modSlot);
        float batMax = pl.GetModBatteryMax(modSlot);
        float cond = pl.GetModCondition(modSlot);
        PowerstepsThighOverlay.Remove(rootLimb);
        pl.modSlots[modSlot] = "";
        pl.SetModBatteryType(modSlot, "");
        pl.SetModBatteryMax(modSlot, 0f);
        pl.SetModCondition(modSlot, 0f);

        if (!ProstheticsPlugin.GallanixEnabled || !GallanixMPBridge.ClientRouteAugmentEject(body, "augment_powersteps", cond, batType, batMax))
        {
            var spawned = ProstheticsSpawn.Create("augment_powersteps", body.transform.position);
            var item = spawned?.GetComponent<Item>();
            if (item != null)
            {
                int slot = FindOpenSlot(wielder, excludeLimbInstanceIds);
                if (slot >= 0) wielder.PickUpItem(item, slot, true);
                StampBatteryState(item, batType, batMax, cond);
            }
        }
        if (ProstheticsPlugin.GallanixEnabled)
        {
            int l = System.Array.IndexOf(body.limbs, rootLimb);
            if (l >= 0) GallanixMPBridge.SendPsMod(body, l, false, 0f, "", 0f);
        }
    }

    /// <summary>remove the treadmill mod and return it as an item with its battery</summary>
    internal static void EjectTreadmillModIfPresent(ProstheticLimb p, Body body, Body wielder,
        List<int> excludeLimbInstanceIds = null)
    {
        var rootLimb = p.rootLimb ?? p.GetComponent<Limb>();
        var pl = rootLimb?.GetComponent<ProstheticLimb>() ?? p;
        // Same flow for the treadmill leg mod, with SendTmMod carrying the removed state.
        int modSlot = pl.FindModSlot("augment_treadmill");
        if (modSlot < 0) return;

        string batType = pl.GetModBatteryType(modSlot);
        float batMax = pl.GetModBatteryMax(modSlot);
        float cond = pl.GetModCondition(modSlot);
        TreadmillThighOverlay.Remove(rootLimb);
        pl.modSlots[modSlot] = "";
        pl.SetModBatteryType(modSlot, "");
        pl.SetModBatteryMax(modSlot, 0f);
        pl.SetModCondition(modSlot, 0f);

        if (!ProstheticsPlugin.GallanixEnabled || !GallanixMPBridge.ClientRouteAugmentEject(body, "augment_treadmill", cond, batType, batMax))
        {
            var spawned = ProstheticsSpawn.Create("augment_treadmill", body.transform.position);
            var item = spawned?.GetComponent<Item>();
            if (item != null)
            {
                int slot = FindOpenSlot(wielder, excludeLimbInstanceIds);
                if (slot >= 0) wielder.PickUpItem(item, slot, true);
                StampBatteryState(item, batType, batMax, cond);
            }
        }
        if (ProstheticsPlugin.GallanixEnabled)
        {
            int l = System.Array.IndexOf(body.limbs, rootLimb);
            if (l >= 0) GallanixMPBridge.SendTmMod(body, l, false, 0f, "", 0f);
        }
    }

    /// <summary>remove the grappling hook mod and return the hook item to the wielder</summary>
    internal static void EjectGrapplingHookIfPresent(ProstheticLimb p, Body body, Body wielder,
        List<int> excludeLimbInstanceIds = null)
    {
        var rootLimb = p.rootLimb ?? p.GetComponent<Limb>();
        var pl = rootLimb?.GetComponent<ProstheticLimb>() ?? p;
        // The hook mod keeps no battery in its slot, since its battery lives on the hook item held
        // by GrapplingHookArm.
        int modSlot = pl.FindModSlot("grapplinghook");
        if (modSlot < 0) return;

        // The slot's condition is saved for the hook item, then reset to 1 rather than 0.
        float savedCond = pl.GetModCondition(modSlot);
        pl.modSlots[modSlot] = "";
        pl.SetModCondition(modSlot, 1f);

        // If the body has no GrapplingHookArm this returns with the slot already cleared and no
        // item handed back.
        var gh = body.GetComponent<GrapplingHookArm>();
        if (gh == null) return;

        // The hook item is looked up before DetachLimb runs, while the limb is still attached to
        // it.
        var hookItem = gh.GetHookItemForLimb(rootLimb);
        gh.DetachLimb(rootLimb);
        if (ProstheticsPlugin.GallanixEnabled)
        {
            int l = System.Array.IndexOf(body.limbs, rootLimb);
            if (l >= 0) GallanixMPBridge.SendHookMod(body, l, false, 1f, "", 0f);
        }
        if (hookItem != null)
        {
            // The saved mod-slot condition becomes the hook item's condition before it is handed
            // over.
            hookItem.condition = savedCond;
            int slot = FindOpenSlot(wielder, excludeLimbInstanceIds);
            if (slot >= 0)
            {
                // With Gallanix enabled the return goes through ReturnHookToWielder with the
                // hook's battery values. The slot found above is only a check that one is free.
                // With no free slot the hook is neither picked up nor handed over.
                if (ProstheticsPlugin.GallanixEnabled)
                    GrapplingHookArm.ReturnHookToWielder(wielder, hookItem, savedCond,
                        hookItem.battery != null ? hookItem.battery.batteryType ?? "" : "",
                        hookItem.battery != null ? hookItem.battery.maxCharge : 0f);
                else
                    wielder.PickUpItem(hookItem, slot, true);
            }
        }
    }

    // tear down every prosthesis rooted on the given chain: eject its mods, then return the
    // prosthesis as an item when it is healthy enough and the severed limb was not prosthetic,
    // otherwise break it apart
    internal static void TearDownChainProsthetics(Body body, string chainId, bool severedLimbWasProsthetic)
    {
        // Does nothing for a null body, a null limbs array or an empty chain id.
        if (body?.limbs == null || string.IsNullOrEmpty(chainId)) return;
        // Roots are gathered first and acted on afterwards, so the scan over body.limbs ends
        // before any prosthesis is removed or broken.
        var roots = new List<ProstheticLimb>();
        for (int i = 0; i < body.limbs.Length; i++)
        {
            var limb = body.limbs[i];
            if (limb == null) continue;
            // Only limbs whose chain id equals chainId are considered.
            if (LimbChainUtil.GetChainId(limb) != chainId) continue;
            var pl = limb.GetComponent<ProstheticLimb>();
            if (pl == null || pl.rootLimb != limb) continue; // each machine once, on its top limb
            roots.Add(pl);
        }
        foreach (var pl in roots)
        {
            var root = pl.rootLimb;
            if (root == null) continue;

            // eject the mods, but not into slots on the chain being torn down
            var excludeIds = new List<int>();
            // The exclude list holds the instance id of each non-null limb that GetDownstreamChain
            // returns for the root.
            foreach (var l in ProstheticLimb.GetDownstreamChain(root))
                if (l != null) excludeIds.Add(l.GetInstanceID());
            // Mods are ejected before the prosthesis goes, with the same body as source and
            // wielder, while their state is still on the root's ProstheticLimb.
            EjectGrapplingHookIfPresent(pl, body, body, excludeIds);
            EjectSteadyHandModIfPresent(pl, body, body, excludeIds);
            EjectPowergripModIfPresent(pl, body, body, excludeIds);
            EjectHackingModIfPresent(pl, body, body, excludeIds);
            EjectPowerstepsModIfPresent(pl, body, body, excludeIds);
            EjectTreadmillModIfPresent(pl, body, body, excludeIds);

            // A severed prosthetic limb always breaks, whatever its health; otherwise the muscle
            // threshold decides.
            if (!severedLimbWasProsthetic && pl.IsHealthyEnoughToRemove(VanillaWrenchHealthyMuscle))
            {
                // return the prosthesis as an item
                string itemId = pl.ItemId();
                // The item id and position are captured before RemoveCleanly. The item is spawned
                // at that position and not picked up by anyone.
                Vector2 pos = body.transform.position;
                pl.RemoveCleanly();
                ProstheticsSpawn.Create(itemId, pos);
                if (ProstheticsPlugin.GallanixEnabled)
                {
                    // The removal message uses the root's index in body.limbs; -1 sends nothing.
                    int l = System.Array.IndexOf(body.limbs, root);
                    if (l >= 0) GallanixMPBridge.SendRemoveClean(body, l);
                }
            }
            else
            {
                // severed or too damaged: break apart into parts
                pl.Break(false, false);
            }
        }
    }

    /// <summary>
    /// Harmony prefix: returning true lets ApplyWoundItem run as usual, returning false skips it,
    /// so each branch that handles the click itself returns false. The first branch that applies
    /// decides: eye sockets, bio augment slots, vanilla prostheses, then the ProstheticLimb cases.
    /// </summary>
    static bool Prefix(PlayerCamera __instance, Item item)
    {
        // Without a selected limb the game handles the item unchanged. With GallanixEnabled, a
        // medical item on another body's bio limb is also left to the game.
        Limb limb = __instance.selectedLimb;
        if (limb == null) return true;

        // multiplayer: medical items on another player's bio limb go to vanilla
        if (ProstheticsPlugin.GallanixEnabled && item?.Stats != null && item.Stats.category == "medical"
            && limb.GetComponent<ProstheticLimb>() == null && limb.body != PlayerCamera.main?.body)
            return true;

        // prosthetic eye: a battery goes into the first empty socket
        if (limb.isHead && item != null && item.Stats != null && item.Stats.HasTag("battery"))
        {
            // InsertBatteryIntoFirstEmptySocket reports success; when it fails, for example with
            // no empty socket, the battery falls through to the later branches.
            var eyeBat = limb.GetComponent<ProstheticEye>();
            if (eyeBat != null && eyeBat.InsertBatteryIntoFirstEmptySocket(item))
            {
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_installed"));
                if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendEyeState(limb.body);
                return false;
            }
        }
        // plastic fork takes out a battery, else scrapes off one socket (head only, when a socket is installed)
        if (limb.isHead && item != null && item.id == "plasticfork")
        {
            // With no socket installed the fork falls through to the later branches and reaches
            // the game's own handling.
            var eye = limb.GetComponent<ProstheticEye>();
            if (eye != null && eye.SocketsInstalled > 0)
            {
                // Only the local player's own body can be changed here; another body gets an alert
                // and the click is consumed.
                if (limb.body != PlayerCamera.main?.body)
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_remove_another_player_s"));
                    return false;
                }
                // A battery, if there is one, comes out first; only when none is left does the
                // fork scrape off a socket, costing 3 skin health and adding 5 pain.
                if (eye.RemoveBatteryFromLastInstalledSocket())
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_removed"));
                    if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendEyeState(limb.body);
                    return false;
                }
                limb.skinHealth -= 3f;
                limb.pain += 5f;
                Sound.Play("gore", limb.transform.position, false, true, null);
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.prosthetic_eye_removed"));
                // A Gallanix client asks for the socket removal instead of removing it locally.
                // The host or a single player removes it directly.
                if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient())
                    GallanixMPBridge.SendRemoveEyeSocket(limb.body);
                else
                    eye.RemoveOneSocket();
                return false;
            }
        }
        // a wrench removes a socket, other tools take out a battery
        if (limb.isHead && item != null && item.Stats != null && item.Stats.HasTag("tool"))
        {
            // A wrench removes one socket with no health cost; any other tool only takes out a
            // battery, and when there is none to remove it falls through to the later branches.
            var eyeRm = limb.GetComponent<ProstheticEye>();
            if (eyeRm != null && eyeRm.SocketsInstalled > 0)
            {
                string toolId = item.id;
                bool isWrench = toolId == "wrench" || toolId == "makeshiftwrench";
                if (isWrench)
                {
                    if (limb.body != PlayerCamera.main?.body)
                    {
                        PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_remove_another_player_s"));
                        return false;
                    }
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.prosthetic_eye_removed"));
                    if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient())
                        GallanixMPBridge.SendRemoveEyeSocket(limb.body);
                    else
                        eyeRm.RemoveOneSocket();
                    return false;
                }
                if (eyeRm.RemoveBatteryFromLastInstalledSocket())
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_removed"));
                    if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendEyeState(limb.body);
                    return false;
                }
            }
        }

        // augments and batteries for the augment slot of a bio limb
        if (limb.GetComponent<ProstheticLimb>() == null && item != null)
        {
            // The augment slot sits on the arm root that AugmentLookup resolves, or on the clicked
            // limb when it resolves none. A bio limb without BioAugmentSlot goes on to the later
            // branches.
            var bioRoot = AugmentLookup.ResolveBioArmRoot(limb) ?? limb;
            var bioSlot = bioRoot.GetComponent<BioAugmentSlot>();
            if (bioSlot != null)
            {
                string aid = item.id;
                // These are the same six ids the prosthetic branches below install.
                bool insertAug = aid == "augment_steadyhand" || aid == "augment_powergrip"
                    || aid == "augment_hacking" || aid == "augment_powersteps"
                    || aid == "augment_treadmill" || aid == "grapplinghook";
                bool insertBat = item.Stats != null && item.Stats.HasTag("battery");
                // Modifying another player's bio slot is refused whether or not Gallanix is
                // enabled.
                if ((insertAug || insertBat) && limb.body != PlayerCamera.main?.body)
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_modify_another_player_s"));
                    return false;
                }
                // A bio slot holds one augment at most. The click is consumed whether
                // InstallAugment succeeds or fails.
                if (insertAug)
                {
                    if (bioSlot.HasAnyAugment())
                    {
                        PlayerCamera.main?.DoAlert(ModLocale.T("alert.bio_augment_slot_already_occupied"));
                        return false;
                    }
                    if (BioAugmentOps.InstallAugment(bioSlot, bioRoot, limb.body, item))
                    {
                        // The alert uses the item's full name from Item.GlobalItems and falls back
                        // to the raw id; the message variant depends on whether the slot now has a
                        // battery type.
                        string aName = Item.GlobalItems.TryGetValue(aid, out var aInfo) ? aInfo.fullName : aid;
                        PlayerCamera.main?.DoAlert(!string.IsNullOrEmpty(bioSlot.batteryType)
                            ? ModLocale.F("alert.x_attached", aName)
                            : ModLocale.F("alert.x_attached_nobattery", aName));
                        CyberneticsUIController.Instance?.RebuildContent();
                    }
                    return false;
                }
                // A battery needs an installed augment and an empty battery type, and every
                // outcome ends the click here.
                if (insertBat)
                {
                    if (!bioSlot.HasAnyAugment())
                    {
                        PlayerCamera.main?.DoAlert(ModLocale.T("alert.install_an_augment_first"));
                        return false;
                    }
                    if (!string.IsNullOrEmpty(bioSlot.batteryType))
                    {
                        PlayerCamera.main?.DoAlert(ModLocale.T("alert.augment_already_has_a_battery"));
                        return false;
                    }
                    if (BioAugmentOps.InsertBattery(bioSlot, bioRoot, limb.body, item))
                    {
                        PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_installed"));
                        CyberneticsUIController.Instance?.RebuildContent();
                    }
                    return false;
                }
            }
        }

        // the wrench takes vanilla prosthetics off
        if (item != null && (item.id == "wrench" || item.id == "makeshiftwrench")
            && TryWrenchOffVanillaProsthesis(limb)) return false;

        // Reached only when the wrench check above declined. From here on a limb without a
        // ProstheticLimb is left to the game.
        var pl = limb.GetComponent<ProstheticLimb>();
        if (pl == null) return true;

        string id = item?.id;

        // steady hand mod
        if (id == "augment_steadyhand")
        {
            // Another player's limb is refused here only when Gallanix is enabled.
            if (ProstheticsPlugin.GallanixEnabled && limb.body != PlayerCamera.main?.body)
            {
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_modify_another_player_s_2"));
                return false;
            }
            // Outside a scrap or titanium arm the steady hand is refused with no alert, and the
            // click still ends here.
            if ((pl.kindId == "scrap" || pl.kindId == "titanium") && limb.isArm)
            {
                var root = pl.rootLimb ?? limb;
                var rootPl = root.GetComponent<ProstheticLimb>() ?? pl;
                // A second copy of the same augment on one chain is refused.
                if (LimbChainUtil.ChainHasAugment(root, "augment_steadyhand"))
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.already_installed_on_this_limb"));
                    return false;
                }
                // FirstEmptyModSlot gives a negative index when every slot is taken.
                int mslot = rootPl.FirstEmptyModSlot();
                if (mslot < 0)
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.arm_mod_slot_already_occupied"));
                    return false;
                }
                var body = limb.body;
                rootPl.modSlots[mslot] = "augment_steadyhand";
                SteadyHandArmOverlay.Apply(root);
                // The item's battery carries over only when it has one, as type, max charge and
                // the item's condition clamped to 0..1. Otherwise the slot is stamped with no
                // battery and condition 0, which the eject path later copies back onto the
                // returned item.
                var bat = item.GetComponent<BatteryItem>();
                if (bat != null && bat.hasBattery)
                {
                    rootPl.SetModBatteryType(mslot, bat.batteryType);
                    rootPl.SetModBatteryMax(mslot, bat.maxCharge);
                    rootPl.SetModCondition(mslot, Mathf.Clamp01(item.condition));
                }
                else
                {
                    rootPl.SetModBatteryType(mslot, "");
                    rootPl.SetModBatteryMax(mslot, 0f);
                    rootPl.SetModCondition(mslot, 0f);
                }
                AugmentInstallSound.Play();
                if (ProstheticsPlugin.GallanixEnabled)
                {
                    int l = System.Array.IndexOf(body.limbs, root);
                    // The network update carries the values just stored in the slot, and the item
                    // is unregistered on the network before it is destroyed locally.
                    if (l >= 0) GallanixMPBridge.SendHandMod(body, l, true, rootPl.GetModCondition(mslot), rootPl.GetModBatteryType(mslot), rootPl.GetModBatteryMax(mslot));
                    GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
                }
                // SetActive(false) hides the item at once, and Destroy with a 0.1 second delay
                // removes it shortly after.
                item.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(item.gameObject, 0.1f);
                // The alert variant follows the battery type just written into the slot.
                PlayerCamera.main?.DoAlert(string.IsNullOrEmpty(rootPl.GetModBatteryType(mslot)) ? ModLocale.T("alert.steadyhand_attached_nobattery") : ModLocale.T("alert.steadyhand_attached"));
                return false;
            }
            return false;
        }

        // power grip mod (its item is parked on the limb instead of destroyed)
        if (id == "augment_powergrip")
        {
            if (ProstheticsPlugin.GallanixEnabled && limb.body != PlayerCamera.main?.body)
            {
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_modify_another_player_s_2"));
                return false;
            }
            if ((pl.kindId == "scrap" || pl.kindId == "titanium") && limb.isArm)
            {
                var root = pl.rootLimb ?? limb;
                var rootPl = root.GetComponent<ProstheticLimb>() ?? pl;
                if (LimbChainUtil.ChainHasAugment(root, "augment_powergrip"))
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.already_installed_on_this_limb"));
                    return false;
                }
                int mslot = rootPl.FirstEmptyModSlot();
                if (mslot < 0)
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.arm_mod_slot_already_occupied"));
                    return false;
                }
                var body = limb.body;
                rootPl.modSlots[mslot] = "augment_powergrip";
                PowergripArmOverlay.Apply(root);
                // Power grip applies two overlays, and EjectPowergripModIfPresent removes both.
                PowergripDownArmOverlay.Apply(root);
                var bat = item.GetComponent<BatteryItem>();
                if (bat != null && bat.hasBattery)
                {
                    rootPl.SetModBatteryType(mslot, bat.batteryType);
                    rootPl.SetModBatteryMax(mslot, bat.maxCharge);
                    rootPl.SetModCondition(mslot, Mathf.Clamp01(item.condition));
                }
                else
                {
                    rootPl.SetModBatteryType(mslot, "");
                    rootPl.SetModBatteryMax(mslot, 0f);
                    rootPl.SetModCondition(mslot, 0f);
                }
                AugmentInstallSound.Play();
                if (ProstheticsPlugin.GallanixEnabled)
                {
                    int l = System.Array.IndexOf(body.limbs, root);
                    if (l >= 0) GallanixMPBridge.SendFwMod(body, l, true, rootPl.GetModCondition(mslot), rootPl.GetModBatteryType(mslot), rootPl.GetModBatteryMax(mslot));
                    GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
                }
                // Parking instead of destroying keeps this exact object for
                // EjectPowergripModIfPresent to return. It is still unregistered on the network
                // first, like the items destroyed in the other branches.
                ParkAugmentItem(rootPl, mslot, item, root);
                PlayerCamera.main?.DoAlert(string.IsNullOrEmpty(rootPl.GetModBatteryType(mslot)) ? ModLocale.T("alert.powergrip_attached_nobattery") : ModLocale.T("alert.powergrip_attached"));
                return false;
            }
            return false;
        }

        // hacking mod
        if (id == "augment_hacking")
        {
            if (ProstheticsPlugin.GallanixEnabled && limb.body != PlayerCamera.main?.body)
            {
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_modify_another_player_s_2"));
                return false;
            }
            if ((pl.kindId == "scrap" || pl.kindId == "titanium") && limb.isArm)
            {
                var root = pl.rootLimb ?? limb;
                var rootPl = root.GetComponent<ProstheticLimb>() ?? pl;
                if (LimbChainUtil.ChainHasAugment(root, "augment_hacking"))
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.already_installed_on_this_limb"));
                    return false;
                }
                int mslot = rootPl.FirstEmptyModSlot();
                if (mslot < 0)
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.arm_mod_slot_already_occupied"));
                    return false;
                }
                var body = limb.body;
                rootPl.modSlots[mslot] = "augment_hacking";
                // Hacking follows the steady hand flow: overlay, battery copy, network update,
                // then the item is destroyed.
                HackingArmOverlay.Apply(root);
                var bat = item.GetComponent<BatteryItem>();
                if (bat != null && bat.hasBattery)
                {
                    rootPl.SetModBatteryType(mslot, bat.batteryType);
                    rootPl.SetModBatteryMax(mslot, bat.maxCharge);
                    rootPl.SetModCondition(mslot, Mathf.Clamp01(item.condition));
                }
                else
                {
                    rootPl.SetModBatteryType(mslot, "");
                    rootPl.SetModBatteryMax(mslot, 0f);
                    rootPl.SetModCondition(mslot, 0f);
                }
                AugmentInstallSound.Play();
                if (ProstheticsPlugin.GallanixEnabled)
                {
                    int l = System.Array.IndexOf(body.limbs, root);
                    if (l >= 0) GallanixMPBridge.SendHkMod(body, l, true, rootPl.GetModCondition(mslot), rootPl.GetModBatteryType(mslot), rootPl.GetModBatteryMax(mslot));
                    GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
                }
                item.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(item.gameObject, 0.1f);
                PlayerCamera.main?.DoAlert(string.IsNullOrEmpty(rootPl.GetModBatteryType(mslot)) ? ModLocale.T("alert.hacking_attached_nobattery") : ModLocale.T("alert.hacking_attached"));
                return false;
            }
            return false;
        }

        // power steps (leg mod)
        if (id == "augment_powersteps")
        {
            if (ProstheticsPlugin.GallanixEnabled && limb.body != PlayerCamera.main?.body)
            {
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_modify_another_player_s_2"));
                return false;
            }
            if ((pl.kindId == "scrap" || pl.kindId == "titanium") && limb.isLegLimb)
            {
                var root = pl.rootLimb ?? limb;
                var rootPl = root.GetComponent<ProstheticLimb>() ?? pl;
                if (LimbChainUtil.ChainHasAugment(root, "augment_powersteps"))
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.already_installed_on_this_limb"));
                    return false;
                }
                int mslot = rootPl.FirstEmptyModSlot();
                if (mslot < 0)
                {
                    // Leg mods use the leg-specific alert text when no slot is free.
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.leg_mod_slot_already_occupied"));
                    return false;
                }
                var body = limb.body;
                rootPl.modSlots[mslot] = "augment_powersteps";
                PowerstepsThighOverlay.Apply(root);
                var bat = item.GetComponent<BatteryItem>();
                if (bat != null && bat.hasBattery)
                {
                    rootPl.SetModBatteryType(mslot, bat.batteryType);
                    rootPl.SetModBatteryMax(mslot, bat.maxCharge);
                    rootPl.SetModCondition(mslot, Mathf.Clamp01(item.condition));
                }
                else
                {
                    rootPl.SetModBatteryType(mslot, "");
                    rootPl.SetModBatteryMax(mslot, 0f);
                    rootPl.SetModCondition(mslot, 0f);
                }
                AugmentInstallSound.Play();
                if (ProstheticsPlugin.GallanixEnabled)
                {
                    int l = System.Array.IndexOf(body.limbs, root);
                    if (l >= 0) GallanixMPBridge.SendPsMod(body, l, true, rootPl.GetModCondition(mslot), rootPl.GetModBatteryType(mslot), rootPl.GetModBatteryMax(mslot));
                    GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
                }
                item.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(item.gameObject, 0.1f);
                PlayerCamera.main?.DoAlert(string.IsNullOrEmpty(rootPl.GetModBatteryType(mslot)) ? ModLocale.T("alert.powersteps_attached_nobattery") : ModLocale.T("alert.powersteps_attached"));
                return false;
            }
            return false;
        }

        // treadmill (leg mod)
        if (id == "augment_treadmill")
        {
            if (ProstheticsPlugin.GallanixEnabled && limb.body != PlayerCamera.main?.body)
            {
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_modify_another_player_s_2"));
                return false;
            }
            if ((pl.kindId == "scrap" || pl.kindId == "titanium") && limb.isLegLimb)
            {
                var root = pl.rootLimb ?? limb;
                var rootPl = root.GetComponent<ProstheticLimb>() ?? pl;
                if (LimbChainUtil.ChainHasAugment(root, "augment_treadmill"))
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.already_installed_on_this_limb"));
                    return false;
                }
                int mslot = rootPl.FirstEmptyModSlot();
                if (mslot < 0)
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.leg_mod_slot_already_occupied"));
                    return false;
                }
                var body = limb.body;
                rootPl.modSlots[mslot] = "augment_treadmill";
                TreadmillThighOverlay.Apply(root);
                var bat = item.GetComponent<BatteryItem>();
                if (bat != null && bat.hasBattery)
                {
                    rootPl.SetModBatteryType(mslot, bat.batteryType);
                    rootPl.SetModBatteryMax(mslot, bat.maxCharge);
                    rootPl.SetModCondition(mslot, Mathf.Clamp01(item.condition));
                }
                else
                {
                    rootPl.SetModBatteryType(mslot, "");
                    rootPl.SetModBatteryMax(mslot, 0f);
                    rootPl.SetModCondition(mslot, 0f);
                }
                AugmentInstallSound.Play();
                if (ProstheticsPlugin.GallanixEnabled)
                {
                    int l = System.Array.IndexOf(body.limbs, root);
                    if (l >= 0) GallanixMPBridge.SendTmMod(body, l, true, rootPl.GetModCondition(mslot), rootPl.GetModBatteryType(mslot), rootPl.GetModBatteryMax(mslot));
                    GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
                }
                item.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(item.gameObject, 0.1f);
                PlayerCamera.main?.DoAlert(string.IsNullOrEmpty(rootPl.GetModBatteryType(mslot)) ? ModLocale.T("alert.treadmill_attached_nobattery") : ModLocale.T("alert.treadmill_attached"));
                return false;
            }
            return false;
        }

        // battery for installed power steps / treadmill
        if (item != null && item.Stats != null && item.Stats.HasTag("battery") && limb.isLegLimb)
        {
            // Power steps is tried before treadmill. If it has no empty battery, or the insert is
            // refused, the same battery is offered to the treadmill in the next block.
            var root = pl.rootLimb ?? limb;
            var rootPl = root.GetComponent<ProstheticLimb>() ?? pl;
            int modSlot = rootPl.FindModSlot("augment_powersteps");
            if (modSlot >= 0 && string.IsNullOrEmpty(rootPl.GetModBatteryType(modSlot)))
            {
                if (ProstheticsPlugin.GallanixEnabled && limb.body != PlayerCamera.main?.body)
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_modify_another_player_s_2"));
                    return false;
                }
                // InsertPowerstepsBattery decides whether the battery fits; when it returns false
                // the click is not consumed by this block.
                if (rootPl.InsertPowerstepsBattery(item))
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_installed"));
                    if (ProstheticsPlugin.GallanixEnabled)
                    {
                        int l = System.Array.IndexOf(limb.body.limbs, root);
                        if (l >= 0) GallanixMPBridge.SendPsMod(limb.body, l, true, rootPl.GetModCondition(modSlot), rootPl.GetModBatteryType(modSlot), rootPl.GetModBatteryMax(modSlot));
                    }
                    return false;
                }
            }
        }
        if (item != null && item.Stats != null && item.Stats.HasTag("battery") && limb.isLegLimb)
        {
            var root = pl.rootLimb ?? limb;
            var rootPl = root.GetComponent<ProstheticLimb>() ?? pl;
            int modSlot = rootPl.FindModSlot("augment_treadmill");
            if (modSlot >= 0 && string.IsNullOrEmpty(rootPl.GetModBatteryType(modSlot)))
            {
                if (ProstheticsPlugin.GallanixEnabled && limb.body != PlayerCamera.main?.body)
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_modify_another_player_s_2"));
                    return false;
                }
                if (rootPl.InsertTreadmillBattery(item))
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_installed"));
                    if (ProstheticsPlugin.GallanixEnabled)
                    {
                        int l = System.Array.IndexOf(limb.body.limbs, root);
                        if (l >= 0) GallanixMPBridge.SendTmMod(limb.body, l, true, rootPl.GetModCondition(modSlot), rootPl.GetModBatteryType(modSlot), rootPl.GetModBatteryMax(modSlot));
                    }
                    return false;
                }
            }
        }
        // battery for installed steady hand / power grip / hacking / grappling hook
        if (item != null && item.Stats != null && item.Stats.HasTag("battery") && limb.isArm)
        {
            // On arms a battery goes to the first mod without one, in this order: steady hand,
            // power grip, hacking, grappling hook. A refused insert moves on to the next mod, and
            // if none takes it the later branches decide.
            var root = pl.rootLimb ?? limb;
            var rootPl = root.GetComponent<ProstheticLimb>() ?? pl;
            // steady hand without a battery
            int modSlot = rootPl.FindModSlot("augment_steadyhand");
            if (modSlot >= 0 && string.IsNullOrEmpty(rootPl.GetModBatteryType(modSlot)))
            {
                if (ProstheticsPlugin.GallanixEnabled && limb.body != PlayerCamera.main?.body)
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_modify_another_player_s_2"));
                    return false;
                }
                if (rootPl.InsertSteadyHandBattery(item))
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_installed"));
                    if (ProstheticsPlugin.GallanixEnabled)
                    {
                        int l = System.Array.IndexOf(limb.body.limbs, root);
                        if (l >= 0) GallanixMPBridge.SendHandMod(limb.body, l, true, rootPl.GetModCondition(modSlot), rootPl.GetModBatteryType(modSlot), rootPl.GetModBatteryMax(modSlot));
                    }
                    return false;
                }
            }
            // same with power grip
            modSlot = rootPl.FindModSlot("augment_powergrip");
            if (modSlot >= 0 && string.IsNullOrEmpty(rootPl.GetModBatteryType(modSlot)))
            {
                if (ProstheticsPlugin.GallanixEnabled && limb.body != PlayerCamera.main?.body)
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_modify_another_player_s_2"));
                    return false;
                }
                if (rootPl.InsertPowergripBattery(item))
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_installed"));
                    if (ProstheticsPlugin.GallanixEnabled)
                    {
                        int l = System.Array.IndexOf(limb.body.limbs, root);
                        if (l >= 0) GallanixMPBridge.SendFwMod(limb.body, l, true, rootPl.GetModCondition(modSlot), rootPl.GetModBatteryType(modSlot), rootPl.GetModBatteryMax(modSlot));
                    }
                    return false;
                }
            }
            // same with hacking
            modSlot = rootPl.FindModSlot("augment_hacking");
            if (modSlot >= 0 && string.IsNullOrEmpty(rootPl.GetModBatteryType(modSlot)))
            {
                if (ProstheticsPlugin.GallanixEnabled && limb.body != PlayerCamera.main?.body)
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_modify_another_player_s_2"));
                    return false;
                }
                if (rootPl.InsertHackingBattery(item))
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_installed"));
                    if (ProstheticsPlugin.GallanixEnabled)
                    {
                        int l = System.Array.IndexOf(limb.body.limbs, root);
                        if (l >= 0) GallanixMPBridge.SendHkMod(limb.body, l, true, rootPl.GetModCondition(modSlot), rootPl.GetModBatteryType(modSlot), rootPl.GetModBatteryMax(modSlot));
                    }
                    return false;
                }
            }
            // grappling hook without a battery
            modSlot = rootPl.FindModSlot("grapplinghook");
            if (modSlot >= 0)
            {
                var gh = limb.body?.GetComponent<GrapplingHookArm>();
                var hook = gh?.GetHookItemForLimb(root);
                // The hook's battery state comes from the hook item, not the slot, so a hook with
                // no battery component is never offered one.
                var hb = hook != null ? hook.battery : null;
                if (hb != null && !hb.hasBattery)
                {
                    if (ProstheticsPlugin.GallanixEnabled && limb.body != PlayerCamera.main?.body)
                    {
                        PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_modify_another_player_s_2"));
                        return false;
                    }
                    if (gh.InsertBatteryForLimb(root, item))
                    {
                        PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_installed"));
                        if (ProstheticsPlugin.GallanixEnabled)
                        {
                            int l = System.Array.IndexOf(limb.body.limbs, root);
                            // SendHookCondition gets the slot's condition with an empty type and a
                            // zero max.
                            if (l >= 0) GallanixMPBridge.SendHookCondition(limb.body, l, rootPl.GetModCondition(modSlot), "", 0f);
                        }
                        return false;
                    }
                }
            }
        }

        // install the grappling hook mod on this arm, keeping its current battery
        if (id == "grapplinghook")
        {
            if (ProstheticsPlugin.GallanixEnabled && limb.body != PlayerCamera.main?.body)
            {
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_modify_another_player_s_2"));
                return false;
            }
            if ((pl.kindId == "scrap" || pl.kindId == "titanium") && limb.isArm)
            {
                var root = pl.rootLimb ?? limb;
                var rootPl = root.GetComponent<ProstheticLimb>() ?? pl;
                if (LimbChainUtil.ChainHasAugment(root, "grapplinghook"))
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.already_installed_on_this_limb"));
                    return false;
                }
                int mslot = rootPl.FirstEmptyModSlot();
                if (mslot < 0)
                {
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.arm_mod_slot_already_occupied"));
                    return false;
                }
                var body = limb.body;
                rootPl.modSlots[mslot] = "grapplinghook";
                AugmentInstallSound.Play();
                // One GrapplingHookArm serves the whole body and is added the first time any arm
                // gets a hook; GetHookItemForLimb later finds the hook by limb.
                var gh = body.GetComponent<GrapplingHookArm>()
                    ?? body.gameObject.AddComponent<GrapplingHookArm>();
                // The item is handed to Init rather than destroyed locally, so it stays the hook
                // item for this root.
                gh.Init(item, root);
                if (ProstheticsPlugin.GallanixEnabled)
                {
                    int l = System.Array.IndexOf(body.limbs, root);
                    if (l >= 0)
                    {
                        // Battery values are read from the item after Init and sent with the
                        // slot's condition.
                        string curBt = item.battery != null ? item.battery.batteryType ?? "" : "";
                        float curBm = item.battery != null ? item.battery.maxCharge : 0f;
                        GallanixMPBridge.SendHookMod(body, l, true, rootPl.GetModCondition(mslot), curBt, curBm);
                    }
                    GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
                }
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.grappling_hook_attached"));
                return false;
            }
            return false;
        }

        // Dislocated metal prostheses go to the game's wrench fix before the removal branch below
        // can run.
        if ((id == "wrench" || id == "makeshiftwrench") && limb.dislocated && LimbUpdateProstheticPatch.IsMetalKind(pl))
            return true;

        if (id == "wrench" || id == "makeshiftwrench")
        {
            var body = limb.body;
            // useHolder is the camera's body when set, otherwise the limb's body; it receives the
            // ejected mods and the removed prosthesis.
            var useHolder = __instance.body ?? body;
            if (body != PlayerCamera.main?.body)
            {
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_remove_another_player_s"));
                return false;
            }
            // All mods are ejected first, so none are lost when the prosthesis is removed or
            // broken.
            EjectGrapplingHookIfPresent(pl, body, useHolder);
            EjectSteadyHandModIfPresent(pl, body, useHolder);
            EjectPowergripModIfPresent(pl, body, useHolder);
            EjectHackingModIfPresent(pl, body, useHolder);
            EjectPowerstepsModIfPresent(pl, body, useHolder);
            EjectTreadmillModIfPresent(pl, body, useHolder);
            // Titanium needs an intact chain and enough muscle health; other kinds rely on
            // IsRemovable, and copper is always taken off whole.
            if (pl.kindId == "titanium")
            {
                if (pl.IsChainIntact())
                {
                    if (pl.IsHealthyEnoughToRemove(VanillaWrenchHealthyMuscle))
                    {
                        string kid = pl.ItemId();
                        // The root is taken before RemoveCleanly, and its index in body.limbs is
                        // what the removal message carries.
                        var root = pl.rootLimb ?? limb;
                        pl.RemoveCleanly();
                        if (!ProstheticsPlugin.GallanixEnabled || !GallanixMPBridge.ClientRouteAugmentEject(useHolder, kid, 1f, "", 0f))
                        {
                            var spawned = ProstheticsSpawn.Create(kid, useHolder.transform.position);
                            var removed = spawned?.GetComponent<Item>();
                            // With no free slot the spawned prosthesis stays at the holder's
                            // position.
                            int slot = FindOpenSlot(useHolder);
                            if (removed != null && slot >= 0)
                                useHolder.PickUpItem(removed, slot, true);
                        }
                        PlayerCamera.main?.DoAlert(ModLocale.T("alert.prosthetic_removed"));
                        if (ProstheticsPlugin.GallanixEnabled)
                        {
                            int l = System.Array.IndexOf(body.limbs, root);
                            if (l >= 0) GallanixMPBridge.SendRemoveClean(body, l);
                        }
                    }
                    else
                    {
                        // An intact titanium chain that is too damaged stays on; only an
                        // incomplete chain is broken apart.
                        PlayerCamera.main?.DoAlert(ModLocale.T("alert.too_damaged_to_safely_remove_fix"));
                    }
                }
                else
                {
                    // chain incomplete: break it into parts
                    pl.Break(true, false);
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.chain_incomplete_disassembled_into_a_titanium"));
                }
            }
            else
            {
                // A non-removable prosthesis of any kind other than titanium or copper breaks
                // apart instead.
                if (pl.IsRemovable() || pl.kindId == "copper")
                {
                    string itemId = pl.ItemId();
                    var root = pl.rootLimb ?? limb;
                    pl.RemoveCleanly();
                    if (!ProstheticsPlugin.GallanixEnabled || !GallanixMPBridge.ClientRouteAugmentEject(useHolder, itemId, 1f, "", 0f))
                    {
                        var spawned = ProstheticsSpawn.Create(itemId, useHolder.transform.position);
                        var removed = spawned?.GetComponent<Item>();
                        int slot = FindOpenSlot(useHolder);
                        if (removed != null && slot >= 0)
                            useHolder.PickUpItem(removed, slot, true);
                    }
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.prosthetic_removed"));
                    if (ProstheticsPlugin.GallanixEnabled)
                    {
                        int l = System.Array.IndexOf(body.limbs, root);
                        if (l >= 0) GallanixMPBridge.SendRemoveClean(body, l);
                    }
                }
                else
                {
                    pl.Break(true, false); // damaged too badly, it breaks apart
                    PlayerCamera.main?.DoAlert(ModLocale.T("alert.prosthetic_was_damaged_broke_apart"));
                }
            }
            // Every wrench outcome on a non-dislocated prosthesis consumes the click.
            return false;
        }

        // cutting tools keep their vanilla use on prosthetics
        if (IsCuttingTool(item)) return true;

        // tweezers keep their vanilla use too
        if (item != null && (item.id == "tweezers"))
            return true;

        // wooden prosthetics: wood materials pass through, biochem heals them
        if (pl.kindId == "wood")
        {
            if (item?.id == "stick" || item?.id == "woodpanel"
                || item?.id == "woodscraps" || item?.id == "woodcube")
                return true;
            // Any item carrying a WaterContainerItem is checked for biochem; with none, the hint
            // alert below is shown and the click is consumed.
            var wc0 = item?.GetComponent<WaterContainerItem>();
            if (wc0 != null)
            {
                float bc2 = wc0.AmountOf("biochem");
                if (bc2 > 0f)
                {
                    // At most 35 units are drained per use and applied to both skin and muscle.
                    // Example: a container with 50 units drains 35, heals 35 on the clicked limb
                    // and 17.5 on each wooden neighbour in its row.
                    float amt = Mathf.Min(bc2, 35f);
                    wc0.Drain(wc0.CalculateDrainSingleLiquid("biochem", amt));
                    pl.RepairSkin(amt);
                    pl.RepairMuscle(amt);
                    // limbs 3-14 sit in rows of three: wooden neighbours in the same row heal half as much
                    int clickedIdx = System.Array.IndexOf(limb.body.limbs, limb);
                    // Example: index 7 gives rowStart 3 + (4 / 3) * 3 = 6, so neighbours 6 and 8
                    // heal; index 5 gives rowStart 3, so 4 heals and 6 is skipped as part of the
                    // next row. Indexes outside 3..14 heal only the clicked limb.
                    if (clickedIdx >= 3 && clickedIdx <= 14)
                    {
                        int rowStart = 3 + ((clickedIdx - 3) / 3) * 3;
                        float spread = amt * 0.5f;
                        for (int i = -1; i <= 1; i += 2)
                        {
                            int ni = clickedIdx + i;
                            if (ni < rowStart || ni > rowStart + 2) continue; // same row, no wrap
                            var nl = limb.body.limbs[ni];
                            // Only neighbours that are wooden prostheses get the spread; bio or
                            // metal neighbours are skipped.
                            var np = nl != null ? nl.GetComponent<ProstheticLimb>() : null;
                            if (np == null || np.kindId != "wood") continue;
                            np.RepairSkin(spread);
                            np.RepairMuscle(spread);
                        }
                    }
                    Sound.Play("syringe", limb.body.transform.position);
                    return false;
                }
            }
            // Reached with a non-container item or an empty container; the hint is shown and the
            // game's handling is skipped.
            PlayerCamera.main.DoAlert(ModLocale.T("alert.wooden_prosthetic_biochem_heals_it_a"));
            return false;
        }

        // A head prosthesis not handled by the eye branches above goes to the game.
        if (limb.isHead) return true;

        // metal repair materials
        if (pl.kindId == "scrap" && (id == "scrapmetal" || id == "bundleofwires" || id == "scrapcube"
            || id == "scrappanel" || id == "scraptube"))
            return true;
        if (pl.kindId == "titanium" && (id == "titaniumsheet" || id == "titaniumrod" || id == "titaniumslab"
            || id == "minilaserdrill" || id == "plasmacutter"))
            return true;

        // anything else is blocked on a prosthetic
        PlayerCamera.main.DoAlert(ModLocale.T("alert.use_a_wrench_to_take_off"));
        // A non-head prosthesis blocks any item that no branch above accepted.
        return false;
    }

    /// <summary>wrench a vanilla prosthesis off: find the top of its chain, and if the chain is whole and
    /// healthy enough return it as an item, otherwise dismember it</summary>
    private static bool TryWrenchOffVanillaProsthesis(Limb limb)
    {
        // Returning true means the click is handled and Prefix then returns false; false lets
        // Prefix continue. Heads, limbs without a vanilla prosthetic, prostheses for which
        // NativeProsthetics.IsOurs is true and dislocated limbs are not handled here.
        if (limb == null || limb.isHead || !limb.prostheticInfo.hasProsthetic) return false;
        if (NativeProsthetics.IsOurs(limb)) return false;
        if (limb.dislocated) return false; // dislocated limbs keep the vanilla wrench fix
        var body = limb.body;
        if (body != PlayerCamera.main?.body)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.can_t_remove_another_player_s"));
            // Another player's body is refused but reported as handled, so the wrench does nothing
            // further.
            return true;
        }
        string itemId = limb.prostheticInfo.itemId;
        var top = limb;
        // A limb belongs to the chain when it is present, not dismembered and carries a prosthetic
        // with the same item id.
        bool Match(Limb l) => l != null && !l.dismembered && l.prostheticInfo.hasProsthetic
            && l.prostheticInfo.itemId == itemId;
        // Climbs toward the heart: each pass moves to the first matching connected limb with a
        // smaller distanceToHeart and stops when none is found, leaving top as the uppermost
        // matching limb.
        bool climbed = true;
        while (climbed)
        {
            climbed = false;
            foreach (var next in top.connectedLimbs)
            {
                if (next == null || next.distanceToHeart >= top.distanceToHeart) continue;
                if (!Match(next)) continue;
                top = next;
                climbed = true;
                break;
            }
        }
        // Each limb GetLowerLimbs returns for top is checked, and one that does not match marks
        // the chain as missing a part.
        var lowerChain = TourniquetScript.GetLowerLimbs(top);
        var affected = new List<Limb>();
        bool missing = false;
        // Starts at 100 and keeps the lowest muscle health among matching limbs. Example: muscles
        // 95 and 82 give 82, which passes the 80 threshold; 95 and 79 fail and the chain is
        // dismembered.
        float weakestMuscle = 100f;
        foreach (var l in lowerChain)
        {
            if (Match(l))
            {
                affected.Add(l);
                if (l.muscleHealth < weakestMuscle) weakestMuscle = l.muscleHealth;
            }
            else missing = true;
        }
        bool intact = !missing && weakestMuscle >= VanillaWrenchHealthyMuscle;
        if (intact)
        {
            // Items held by the chain are dropped before its limbs are disabled.
            ProstheticLimb.DropItemsHeldByChain(lowerChain, body);
            // The limb's mat field is read by reflection so the prosthetic overlay can be hidden
            // by setting _OverlayVis to 0; a missing field or material skips that step.
            var matField = AccessTools.Field(typeof(Limb), "mat");
            foreach (var l in affected)
            {
                foreach (var wear in l.GetLimbWearables()) body.DropWearable(wear);
                // Each matching limb ends dismembered, with zero health and no bleeding, its
                // prosthetic info reset to default and its GameObject disabled.
                l.prostheticInfo = default;
                var mat = matField?.GetValue(l) as Material;
                if (mat != null) mat.SetFloat("_OverlayVis", 0f);
                l.dismembered = true;
                l.muscleHealth = 0f;
                l.skinHealth = 0f;
                l.bleedAmount = 0f;
                l.gameObject.SetActive(false);
            }
            Sound.Play("scrapmetal", body.transform.position, false, true, null, 1f, 1.1f);
            var bodyRef = body;
            // The prosthesis item is routed through the bridge with condition 1 and no battery, or
            // spawned at the body and picked up when a slot is free.
            if (!ProstheticsPlugin.GallanixEnabled || !GallanixMPBridge.ClientRouteAugmentEject(bodyRef, itemId, 1f, "", 0f))
            {
                var spawned = ProstheticsSpawn.Create(itemId, bodyRef.transform.position);
                var item = spawned?.GetComponent<Item>();
                int slot = FindOpenSlot(bodyRef);
                if (item != null && slot >= 0)
                    bodyRef.PickUpItem(item, slot, true);
            }
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.prosthetic_removed"));
        }
        else
        {
            // A damaged or incomplete chain is dismembered from its top limb.
            top.Dismember();
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.prosthetic_was_damaged_broke_apart"));
        }
        return true;
    }

    // first free pickup slot, skipping slots on excluded limbs
    private static int FindOpenSlot(Body body) => FindOpenSlot(body, null);
    /// <summary>
    /// Returns the index of the first slot that can pick up, is not on an excluded limb and holds
    /// nothing; -1 when the body or its slots are null or no slot qualifies.
    /// </summary>
    internal static int FindOpenSlot(Body body, List<int> excludeLimbInstanceIds)
    {
        if (body?.slots == null) return -1;
        for (int i = 0; i < body.slots.Length; i++)
        {
            var s = body.slots[i];
            if (s == null || !s.canPickUp) continue;
            // Limbs are compared by Unity instance id, so the exclude list needs no limb
            // references.
            if (excludeLimbInstanceIds != null && s.limb != null
                && excludeLimbInstanceIds.Contains(s.limb.GetInstanceID())) continue;
            if (!body.HoldingItem(i)) return i;
        }
        return -1;
    }

    // containers holding biochem count as usable on a limb
    [HarmonyPatch(typeof(ItemInfo), "ActuallyUsableOnLimb")]
    private class BiochemContainerWoundUIPatch
    {
        /// <summary>
        /// Only turns a false result into true, never the reverse; any container with more than
        /// zero biochem counts as usable on a limb.
        /// </summary>
        static void Postfix(Item item, ref bool __result)
        {
            if (__result) return;
            if (item == null) return;
            var wc = item.GetComponent<WaterContainerItem>();
            if (wc == null) return;
            if (wc.AmountOf("biochem") > 0f)
                __result = true;
        }
    }
}
