using System;

using UnityEngine;

using HarmonyLib;

/// <summary>
/// Gates wearing a paired-slot item when one limb of the pair is a prosthetic
/// or missing. Prosthetic items themselves are exempt. When both limbs are
/// prosthetic or missing, the wear is refused with an alert. When only the
/// primary limb is, the item is worn manually on the secondary limb and the
/// vanilla WearWearable body is skipped.
/// </summary>
[HarmonyPatch(typeof(Body), nameof(Body.WearWearable))]
static class PairedLimbProstheticGate
{
    /// <summary>
    /// Returning true lets vanilla WearWearable run. Returning false skips it, either refusing the
    /// wear or handing it to ManualWearOnLimb.
    /// </summary>
    static bool Prefix(Body __instance, Item item)
    {
        if (item == null || item.Stats == null) return true;
        // Prosthetic items skip every check below, so they can always be worn over prosthetic or
        // missing limbs.
        if (ProstheticLimbRules.ProstheticAllowedItems.Contains(item.id)) return true;
        // Only slots listed in PairedSlots are gated. pr.Left is treated as the primary limb and
        // pr.Right as the secondary.
        if (!ProstheticLimbRules.PairedSlots.TryGetValue(item.Stats.wearSlotId, out var pr)) return true;

        var primary = __instance.LimbByName(pr.Left);
        var secondary = __instance.LimbByName(pr.Right);
        bool primaryProtheticOrMissing = ProstheticLimbRules.IsProstheticOrMissing(primary);
        bool secondaryProtheticOrMissing = ProstheticLimbRules.IsProstheticOrMissing(secondary);

        // Both limbs of the pair are prosthetic or missing: refuse the wear.
        if (primaryProtheticOrMissing && secondaryProtheticOrMissing)
        {
            // Items the player can't recognize appear in the alert under the generic
            // unknown-object name.
            string name = (item.Stats.rec != null && item.Stats.rec.recognizable) ? item.fullName : Locale.GetOther("unknownobject");
            // The locale key is built from pr.SideKey, so each paired slot needs its own alert
            // entry.
            PlayerCamera.main?.DoAlert(ModLocale.F("alert.cant_wear_two_prosthetic_" + pr.SideKey, name), false);
            return false;  // skip vanilla
        }

        // If only the secondary limb is prosthetic, vanilla wears the item.
        // WearableSkipProstheticPatch then leaves the prosthetic limb without the secondary
        // sprite.
        if (!primaryProtheticOrMissing) return true;  // vanilla normal branch (primary limb is a real limb)

        // Primary limb is prosthetic or missing: place the item as a child of
        // the secondary limb and skip the vanilla body.
        ManualWearOnLimb(__instance, item, secondary);
        return false;
    }

    static void ManualWearOnLimb(Body body, Item item, Limb limb)
    {
        // Guard: slot already holds a wearable.
        if (body.GetWearableBySlotID(item.Stats.wearSlotId) != null) return;

        // The occupancy and pickup checks run before anything changes, so a refusal leaves the
        // item where it was.
        if (!body.DoPickupCheck(item, false)) return;

        // Guard: limb missing or dismembered.
        if (limb == null || limb.dismembered) return;

        // The cloud appears at the item's old position, before it is moved onto the limb.
        body.CreateCloudMini(item.transform.position);

        // Take the item out of its container.
        Container parentContainer = default;
        if (item.TryGetParentContainer(ref parentContainer))
        {
            // Unload before reparenting, so the container no longer holds an item that now sits on
            // the limb.
            parentContainer.UnloadItem(item, null);
            PlayerCamera.main?.PlayBackpackSound();
        }
        // Physics is turned off so the rigidbody doesn't pull the item away from the limb it is
        // parented to.
        if (item.rb != null) item.rb.simulated = false;

        // Sort layer: limb + wearableVisualOffset.
        var itemRend = item.GetComponent<SpriteRenderer>();
        var limbRend = limb.GetComponent<SpriteRenderer>();
        if (itemRend != null && limbRend != null)
            itemRend.sortingOrder = limbRend.sortingOrder + item.Stats.wearableVisualOffset;

        // Parent under the secondary limb.
        item.transform.SetParent(limb.transform);
        // Reset the local transform so the item sits on the limb's pivot at the limb's scale.
        item.transform.localScale = Vector3.one;
        item.transform.localRotation = Quaternion.identity;
        item.transform.localPosition = Vector3.zero;

        // Builds the sprites for the other limbs. The patched CreateSprites skips the limb this
        // item is parented to.
        if (item.TryGetComponent<Wearable>(out var wearable))
            wearable.CreateSprites(body);
    }
}

/// <summary>Finds a paired-slot wearable worn on the secondary limb when vanilla finds none.</summary>
[HarmonyPatch(typeof(Body), "GetWearable", new Type[] { typeof(string) })]
static class GetWearablePairedFallbackPatch
{
    static void Postfix(Body __instance, string itemid, ref Item __result)
    {
        // A result from vanilla is kept. The secondary limb is searched only when vanilla found
        // nothing.
        if (__result != null) return;
        if (itemid == null) return;
        if (!Item.GlobalItems.TryGetValue(itemid, out var info) || info == null) return;
        if (!ProstheticLimbRules.PairedSlots.TryGetValue(info.wearSlotId, out var pr)) return;
        var secondary = __instance.LimbByName(pr.Right);
        if (secondary == null) return;
        // Only direct children are searched, which matches how ManualWearOnLimb parents the item.
        foreach (Transform child in secondary.transform)
        {
            if (child.TryGetComponent<Item>(out var worn) && worn.Stats.wearable && worn.id == itemid)
            {
                __result = worn;
                return;
            }
        }
    }
}

/// <summary>HasWearable(string) also sees paired-slot wearables worn on the secondary limb.</summary>
[HarmonyPatch(typeof(Body), "HasWearable", new Type[] { typeof(string) })]
static class HasWearableStringPairedFallbackPatch
{
    static void Postfix(Body __instance, string itemid, ref bool __result)
    {
        if (__result) return;
        if (itemid == null) return;
        if (!Item.GlobalItems.TryGetValue(itemid, out var info) || info == null) return;
        if (!ProstheticLimbRules.PairedSlots.TryGetValue(info.wearSlotId, out var pr)) return;
        var secondary = __instance.LimbByName(pr.Right);
        if (secondary == null) return;
        foreach (Transform child in secondary.transform)
        {
            if (child.TryGetComponent<Item>(out var worn) && worn.Stats.wearable && worn.id == itemid)
            {
                __result = true;
                return;
            }
        }
    }
}

/// <summary>HasWearable(Item) also sees paired-slot wearables worn on the secondary limb.</summary>
[HarmonyPatch(typeof(Body), "HasWearable", new Type[] { typeof(Item) })]
static class HasWearableItemPairedFallbackPatch
{
    // Matching is by id, so any worn item with the same id counts, not only this instance.
    static void Postfix(Body __instance, Item item, ref bool __result)
    {
        if (__result) return;
        if (item == null || item.Stats == null) return;
        if (!ProstheticLimbRules.PairedSlots.TryGetValue(item.Stats.wearSlotId, out var pr)) return;
        var secondary = __instance.LimbByName(pr.Right);
        if (secondary == null) return;
        foreach (Transform child in secondary.transform)
        {
            if (child.TryGetComponent<Item>(out var worn) && worn.Stats.wearable && worn.id == item.id)
            {
                __result = true;
                return;
            }
        }
    }
}

/// <summary>
/// Replaces Wearable.CreateSprites: builds the secondary-limb sprites, skipping
/// the limb the item is parented to, dismembered limbs and, for non-prosthetic
/// items, prosthetic limbs.
/// </summary>
[HarmonyPatch(typeof(Wearable), "CreateSprites")]
static class WearableSkipProstheticPatch
{
    static bool Prefix(Wearable __instance, Body body)
    {
        // Clear first so rebuilding doesn't stack duplicate sprite objects on the limbs.
        __instance.ClearSprites();
        var limbNames = __instance.secondaryLimbs;
        var sprites = __instance.secondaryLimbSprites;
        // Always returns false, so vanilla CreateSprites never runs, even when the arrays are
        // null.
        if (limbNames == null || sprites == null) return false;

        // Entries for skipped limbs stay null in the resized array.
        if (__instance.secondaryObjects == null || __instance.secondaryObjects.Length != limbNames.Length)
            __instance.secondaryObjects = new GameObject[limbNames.Length];

        var parentLimb = __instance.transform.parent != null ? __instance.transform.parent.GetComponent<Limb>() : null;
        var item = __instance.GetComponent<Item>();
        int visualOffset = (item != null && item.Stats != null) ? item.Stats.wearableVisualOffset : 0;
        bool isProstheticItem = item != null && ProstheticLimbRules.ProstheticAllowedItems.Contains(item.id);

        // Bounded by the shorter of the two arrays, so mismatched lengths don't throw.
        for (int i = 0; i < limbNames.Length && i < sprites.Length; i++)
        {
            var limb = body.LimbByName(limbNames[i]);
            if (limb == null) continue;
            // The parent limb already shows the item itself.
            if (limb == parentLimb || limb.dismembered) continue;
            if (!isProstheticItem && limb.GetComponent<ProstheticLimb>() != null) continue;
            var sprite = sprites[i];
            if (sprite == null) continue;

            var go = new GameObject(sprite.name, typeof(SpriteRenderer), typeof(WearableExtension));
            go.transform.SetParent(limb.transform);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            go.GetComponent<WearableExtension>().reference = item;

            var rend = go.GetComponent<SpriteRenderer>();
            var limbRend = limb.GetComponent<SpriteRenderer>();
            rend.sprite = sprite;
            // Same offset rule as ManualWearOnLimb, so both sprites layer alike above their limbs.
            rend.sortingOrder = limbRend.sortingOrder + visualOffset;
            rend.sortingLayerName = limbRend.sortingLayerName;
            rend.material = WorldGeneration.world.defaultMat;
            rend.color = limbRend.color;
            __instance.secondaryObjects[i] = go;
        }
        return false;
    }
}
