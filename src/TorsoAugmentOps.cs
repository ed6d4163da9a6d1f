/*
 * Manages up to three augment slots held in a TorsoAugmentSlots component on the body's UpTorso
 * limb. OpenSlot creates that component on first use and raises the opened count, so
 * InstallAugment, which fails without the component, works only after a slot has been opened. Each
 * slot is a set of parallel array entries (augment id, energy, active flag, battery type, max and
 * charge) that every operation writes together and clears together. Every change ends by sending
 * the torso state through the multiplayer bridge and rebuilding the cybernetics UI when a
 * controller instance exists.
 */
using UnityEngine;

/// <summary>
/// Torso augment slots on UpTorso (max 3): opening slots, installing and ejecting augments,
/// inserting and ejecting batteries, and dropping everything when the torso is lost.
/// </summary>
public static class TorsoAugmentOps
{
    public static Limb TorsoLimb(Body body) => body?.LimbByName("UpTorso");

    /// <summary>
    /// Returns null both when there is no torso and when no slot has been opened yet; among these
    /// methods only OpenSlot and DebugFillTorso add the component.
    /// </summary>
    public static TorsoAugmentSlots Get(Body body)
    {
        var t = TorsoLimb(body);
        return t?.GetComponent<TorsoAugmentSlots>();
    }

    public static bool OpenSlot(Body body, bool isLocal)
    {
        var torso = TorsoLimb(body);
        if (torso == null) return false;
        var slots = torso.GetComponent<TorsoAugmentSlots>()
                  ?? torso.gameObject.AddComponent<TorsoAugmentSlots>();
        // Three opened slots is the cap; the alert shows only for the local player, but a full
        // torso returns false either way.
        if (slots.opened >= 3)
        {
            if (isLocal)
                PlayerCamera.main?.DoAlert(ModLocale.T("alert.torso_is_full_3_augment_slots"), false);
            return false;
        }
        slots.opened += 1;
        int idx = slots.opened - 1;
        SyncSlot(body, idx, slots);
        CyberneticsUIController.Instance?.RebuildContent();
        return true;
    }

    /// <summary>Admin/testing: populate all 3 torso augment slots immediately (RTG + regen + ballistic).</summary>
    public static void DebugFillTorso(Body body)
    {
        var torso = TorsoLimb(body);
        if (torso == null) return;
        var slots = torso.GetComponent<TorsoAugmentSlots>()
                    ?? torso.gameObject.AddComponent<TorsoAugmentSlots>();

        string[] ids = { "augment_rtg", "augment_regen", "augment_ballistic" };
        float defaultBatteryMax = 100f;
        // Battery-capable augments get the max charge from the largebattery item's stats when they
        // are BatteryInfo, otherwise 100.
        if (Item.GlobalItems.TryGetValue("largebattery", out var largeBat) &&
            largeBat is BatteryInfo largeInfo)
            defaultBatteryMax = largeInfo.maxCharge;

        slots.opened = 3;
        for (int i = 0; i < 3; i++)
        {
            string id = i < ids.Length ? ids[i] : "";
            bool needsBattery = TorsoAugmentRegistry.AcceptsBattery(id);
            slots.modId[i] = id;
            slots.energy[i] = string.IsNullOrEmpty(id) ? 0f : 1f;
            slots.active[i] = false;
            slots.batteryType[i] = needsBattery ? "largebattery" : "";
            slots.batteryMax[i] = needsBattery ? defaultBatteryMax : 0f;
            slots.batteryCharge[i] = needsBattery ? 1f : 0f;
        }
        // SyncSlot ignores its slot argument and sends the whole torso state, so this one call
        // covers all three filled slots.
        SyncSlot(body, 0, slots);
        CyberneticsUIController.Instance?.RebuildContent();
    }
    public static bool InstallAugment(Body body, Item item)
    {
        if (body == null || item == null) return false;
        var slots = Get(body);
        if (slots == null)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.no_torso_augment_slot"), false);
            return false;
        }
        var id = item.id;
        if (!TorsoAugmentRegistry.IsTorsoAugment(id))
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.not_a_torso_augment"), false);
            return false;
        }
        if (slots.HasAug(id))
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.already_installed"), false);
            return false;
        }
        int slot = slots.FirstEmptyOpenSlot();
        if (slot < 0)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.no_open_torso_slot"), false);
            return false;
        }
        slots.modId[slot] = id;
        // Energy is the item condition clamped to 0..1, with zero or negative condition treated as
        // full: condition 0 gives 1, 0.4 gives 0.4, 1.3 gives 1.
        slots.energy[slot] = Mathf.Clamp01(item.condition <= 0f ? 1f : item.condition);
        slots.active[slot] = false;
        if (id == "augment_regen")
            RegenOverlay.MarkFreshInstall(body);

        var battery = item.GetComponent<BatteryItem>();
        // Battery state is copied only for augments that accept a battery and whose item carries a
        // loaded BatteryItem; unlike energy, charge has no full fallback, so condition 0 gives an
        // empty battery. Every other case leaves the battery fields empty.
        if (TorsoAugmentRegistry.AcceptsBattery(id) && battery != null && battery.hasBattery)
        {
            slots.batteryType[slot] = battery.batteryType;
            slots.batteryMax[slot] = battery.maxCharge;
            slots.batteryCharge[slot] = Mathf.Clamp01(item.condition);
        }
        else
        {
            slots.batteryType[slot] = "";
            slots.batteryMax[slot] = 0f;
            slots.batteryCharge[slot] = 0f;
        }

        AugmentInstallSound.Play();
        SyncSlot(body, slot, slots);
        // With the multiplayer bridge enabled, the consumed item is announced as destroyed and
        // unregistered locally before the local object is destroyed.
        if (ProstheticsPlugin.GallanixEnabled)
            GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
        item.condition = 0f;
        Object.Destroy(item.gameObject);
        CyberneticsUIController.Instance?.RebuildContent();
        return true;
    }

    public static void EjectAugment(Body body, int slot, Body wielder)
    {
        var slots = Get(body);
        if (slots == null || slot < 0 || slot >= slots.opened) return;
        var id = slots.modId[slot];
        if (string.IsNullOrEmpty(id)) return;

        var battType = slots.batteryType[slot];
        var battMax = slots.batteryMax[slot];
        var slotEnergy = slots.energy[slot];
        // Value stamped onto the spawned item: the battery charge for battery-capable augments,
        // otherwise the slot energy.
        float relayCharge = TorsoAugmentRegistry.AcceptsBattery(id)
                          ? slots.batteryCharge[slot]
                          : slotEnergy;

        // Clear before spawning so the augment is not duplicated.
        slots.modId[slot] = "";
        slots.energy[slot] = 0f;
        slots.active[slot] = false;
        slots.batteryType[slot] = "";
        slots.batteryMax[slot] = 0f;
        slots.batteryCharge[slot] = 0f;

        // When multiplayer is enabled and the bridge reports the eject as routed, no item is
        // spawned here; otherwise this side spawns it.
        bool relayed = ProstheticsPlugin.GallanixEnabled
            && GallanixMPBridge.ClientRouteAugmentEject(body, id,
                   Mathf.Clamp01(relayCharge), battType, battMax);

        if (!relayed)
        {
            // Singleplayer / host authority: spawn at the body, then hand it to the wielder (or the body itself).
            var itemGo = ProstheticsSpawn.Create(id, body.transform.position, 0f);
            var itemComp = itemGo?.GetComponent<Item>();
            if (itemComp != null)
            {
                var receiver = wielder ?? body;
                if (receiver != null)
                    receiver.AutoPickUpItem(itemComp);
                ProstheticItemBlockPatch.StampBatteryState(
                    itemComp, battType, battMax, Mathf.Clamp01(relayCharge));
            }
        }

        SyncSlot(body, slot, slots);
        CyberneticsUIController.Instance?.RebuildContent();
    }

    public static bool InsertBattery(Body body, int slot, Item batteryItem)
    {
        var slots = Get(body);
        // Insertion needs an opened slot whose augment accepts batteries, no battery already
        // present, and an item whose stats are BatteryInfo with a positive max charge; any failed
        // check returns false without consuming the item.
        if (slots == null || slot < 0 || slot >= slots.opened || batteryItem == null) return false;
        if (!TorsoAugmentRegistry.AcceptsBattery(slots.modId[slot])) return false;
        if (!string.IsNullOrEmpty(slots.batteryType[slot])) return false;
        if (batteryItem.Stats is not BatteryInfo info || info.maxCharge <= 0f) return false;

        // The recorded battery type is the inserted item's id, and its condition clamped to 0..1
        // becomes the stored charge.
        slots.batteryType[slot] = batteryItem.id;
        slots.batteryMax[slot] = info.maxCharge;
        slots.batteryCharge[slot] = Mathf.Clamp01(batteryItem.condition);
        SyncSlot(body, slot, slots);

        batteryItem.condition = 0f;
        if (ProstheticsPlugin.GallanixEnabled)
            GallanixMPBridge.SendDestroyItemAndUnregisterLocal(batteryItem);
        Object.Destroy(batteryItem.gameObject);
        CyberneticsUIController.Instance?.RebuildContent();
        return true;
    }

    public static bool EjectBattery(Body body, int slot, Body wielder)
    {
        var slots = Get(body);
        if (slots == null || slot < 0 || slot >= slots.opened) return false;
        var type = slots.batteryType[slot];
        if (string.IsNullOrEmpty(type)) return false;
        float charge = slots.batteryCharge[slot];

        slots.batteryType[slot] = "";
        slots.batteryMax[slot] = 0f;
        slots.batteryCharge[slot] = 0f;

        // The stored max is not passed on; only type and charge go to the bridge, addressed to the
        // wielder or, when that is null, the body.
        GallanixMPBridge.RouteOrSpawnBatteryEject(wielder ?? body, type, charge);
        SyncSlot(body, slot, slots);
        CyberneticsUIController.Instance?.RebuildContent();
        return true;
    }

    /// <summary>Drops every installed augment at the torso and removes the slots component.</summary>
    public static void DropAndClear(Body body, TorsoAugmentSlots slots)
    {
        if (slots == null) return;
        var torso = TorsoLimb(body);
        // The drop position falls back from torso to body to the world origin; the Vector3
        // converts implicitly to Vector2.
        Vector2 pos = torso != null ? torso.transform.position : (body != null ? body.transform.position : Vector3.zero);
        for (int i = 0; i < slots.opened; i++)
        {
            var id = slots.modId[i];
            if (string.IsNullOrEmpty(id)) continue;
            float relayCharge = TorsoAugmentRegistry.AcceptsBattery(id)
                              ? slots.batteryCharge[i]
                              : slots.energy[i];
            // Items are spawned loose at that position rather than handed to anyone, and each gets
            // the same charge rule as EjectAugment.
            var itemGo = ProstheticsSpawn.Create(id, pos, 0f);
            var item = itemGo?.GetComponent<Item>();
            if (item != null)
                ProstheticItemBlockPatch.StampBatteryState(
                    item, slots.batteryType[i], slots.batteryMax[i], Mathf.Clamp01(relayCharge));
            slots.modId[i] = "";
            slots.energy[i] = 0f;
            slots.active[i] = false;
            slots.batteryType[i] = "";
            slots.batteryMax[i] = 0f;
            slots.batteryCharge[i] = 0f;
        }
        // State is sent with zero opened slots before the component is destroyed. Unity defers
        // Destroy to the end of the frame, after which Get returns null, so the torso starts again
        // with no slots.
        slots.opened = 0;
        GallanixMPBridge.SendTorsoState(body);
        Object.Destroy(slots);
        CyberneticsUIController.Instance?.RebuildContent();
    }

    /// <summary>
    /// Both the slot index and the slots object are ignored; what gets sent is the body's full
    /// torso state.
    /// </summary>
    static void SyncSlot(Body body, int slot, TorsoAugmentSlots slots) =>
        GallanixMPBridge.SendTorsoState(body);
}
