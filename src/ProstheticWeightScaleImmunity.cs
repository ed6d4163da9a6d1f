/*
 * Three patches that adjust prosthetic limbs and items. After each periodic body check, every
 * prosthetic limb's x scale is reset to 1 while y and z are kept. A pickup into a wood hand among
 * slots 0 and 1 passes only for containers and water containers; other items are re-picked into
 * the slot FindOpenSlot returns, or refused with an alert. Listed items get a box collider fitted
 * to their sprite one frame after Start.
 */
using System.Collections.Generic;

using UnityEngine;

using HarmonyLib;


/// <summary>Prosthetic limbs do not apply absorbed-weight hunger body scale.</summary>
[HarmonyPatch(typeof(Body), "HandlePeriodicChecks")]
static class ProstheticWeightScaleImmunityPatch
{
    static void Postfix(Body __instance)
    {
        if (__instance.limbs == null) return;
        foreach (var limb in __instance.limbs)
        {
            if (limb == null) continue;
            if (limb.GetComponent<ProstheticLimb>() == null) continue;
            var ls = limb.transform.localScale;
            // Limbs already at x scale 1 are left untouched, so only changed scales are written
            // back.
            if (ls.x == 1f) continue;
            limb.transform.localScale = new Vector3(1f, ls.y, ls.z);
        }
    }
}

/// <summary>
/// Wood hand: only containers and water containers. Other items are moved to
/// an open non-wood slot, or refused with an alert.
/// </summary>
[HarmonyPatch(typeof(Body), nameof(Body.PickUpItem))]
static class WoodHandContainerOnlyPatch
{
    static bool Prefix(Body __instance, Item item, int slot)
    {
        if (item == null || __instance?.slots == null) return true;
        // Only slots 0 and 1 are gated; any other index or an out-of-range slot goes to vanilla.
        if (slot < 0 || slot > 1 || slot >= __instance.slots.Length) return true;
        if (!WoodHandRules.IsWoodHand(__instance.slots[slot])) return true;
        if (item.GetComponent<Container>() != null) return true;
        if (item.GetComponent<WaterContainerItem>() != null) return true;

        // Instance IDs of every wood-hand limb among slots 0 and 1 are handed to FindOpenSlot as
        // anchors.
        var anchorIds = new System.Collections.Generic.List<int>();
        for (int i = 0; i < 2 && i < __instance.slots.Length; i++)
        {
            var s = __instance.slots[i];
            if (s?.limb != null && WoodHandRules.IsWoodHand(s)) anchorIds.Add(s.limb.GetInstanceID());
        }
        int dest = ProstheticItemBlockPatch.FindOpenSlot(__instance, anchorIds);
        // Requiring dest to differ from slot keeps the nested PickUpItem, which runs this prefix
        // again, from retrying the same wood slot.
        if (dest >= 0 && dest != slot)
        {
            __instance.PickUpItem(item, dest, true);
            return false;
        }
        if (__instance == PlayerCamera.main?.body) PlayerCamera.main.DoAlert(ModLocale.T("alert.you_cant_hold_this_with_a"), false);
        return false;
    }
}

/// <summary>
/// Fits a BoxCollider2D to the sprite bounds of the listed items one frame
/// after Start. An existing box is resized; otherwise the other colliders are
/// disabled and a new box takes over their trigger setting.
/// </summary>
[HarmonyPatch(typeof(Item), "Start")]
static class ProstheticItemColliderPatch
{
    static readonly string[] Ids = { "prosthetic_arm_scrap", "prosthetic_leg_scrap", "prosthetic_arm_wood", "prosthetic_leg_wood",
        "prosthetic_arm_titanium", "prosthetic_leg_titanium", "bonesaw", "makeshiftbonesaw", "plasticfork" };

    static void Postfix(Item __instance)
    {
        string id = __instance.id;
        bool matches = false;
        foreach (var s in Ids) if (id == s) { matches = true; break; }
        if (!matches) return;

        __instance.StartCoroutine(FitCollider(__instance));
    }

    static System.Collections.IEnumerator FitCollider(Item item)
    {
        // Resumes on the next frame; the item may be destroyed by then, hence the null check.
        yield return null;
        if (item == null) yield break;

        var sr = item.GetComponent<SpriteRenderer>();
        if (sr?.sprite == null) yield break;
        // Sprite bounds are local to the sprite, so their center becomes the collider offset.
        var b = sr.sprite.bounds;
        var size = new Vector2(b.size.x, b.size.y);
        var offset = new Vector2(b.center.x, b.center.y);

        var box = item.GetComponent<BoxCollider2D>();
        if (box != null)
        {
            box.size = size;
            box.offset = offset;
            yield break;
        }

        // wasTrigger ends up as the last collider's setting, or false when the item has no
        // colliders.
        bool wasTrigger = false;
        foreach (var c in item.GetComponents<Collider2D>())
        {
            wasTrigger = c.isTrigger;
            c.enabled = false;
        }
        var newBox = item.gameObject.AddComponent<BoxCollider2D>();
        newBox.isTrigger = wasTrigger;
        newBox.size = size;
        newBox.offset = offset;
    }
}
