using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

// When a head with the copper jaw gets disfigured, the jaw comes off: it is
// spawned as an item (by the server when Gallanix is enabled) and the attached
// sprite and the prosthetic are removed from the head.
[HarmonyPatch(typeof(Body), "Disfigure")]
internal class DisfigureDropJawPatch {
    private static void Prefix(Body __instance) {
        // Acts only on the transition to disfigured. An already disfigured body keeps its jaw
        // handling as is.
        if (__instance.disfigured) return;
        Limb head = __instance.limbs != null ? System.Array.Find(__instance.limbs, l => l != null && l.isHead) : null;
        if (head == null) return;
        var jaw = head.GetComponent<ProstheticLimb>();
        if (jaw == null || jaw.kindId != "copper") return;
        // The item is spawned in one place only: singleplayer or the MP server. Clients just
        // remove the visuals.
        if (!ProstheticsPlugin.GallanixEnabled || GallanixMPBridge.IsServer())
            ProstheticsSpawn.Create("prosthetic_jaw_copper", __instance.transform.position, 0f);
        // The attached sprite is a child found by name. If it is absent, only the component is
        // removed.
        Transform attached = head.transform.Find("prosthetic_copper_attached");
        if (attached != null) Object.Destroy(attached.gameObject);
        Object.Destroy(jaw);
    }
}

// Before a limb is dismembered, every wearable on it and on the limbs below
// it is dropped loose into the world.
[HarmonyPatch(typeof(Limb), "Dismember")]
internal class WearableDropOnDismemberPatch {
    private static void Prefix(Limb __instance, bool __runOriginal) {
        // An already dismembered limb drops nothing a second time, nor does a dismember an earlier prefix skipped.
        if (__instance == null || __instance.dismembered || !__runOriginal) return;
        Body body = __instance.body;
        if (body == null) return;
        // Lower limbs drop first, then this limb. The limb itself is skipped if the lower-limb
        // list contains it.
        foreach (var lower in TourniquetScript.GetLowerLimbs(__instance, null)) {
            if (lower == null || lower == __instance) continue;
            DropAllWearables(body, lower);
        }
        DropAllWearables(body, __instance);
    }

    // Wearable items parented to the limb drop directly; a wearable extension
    // drops the item it references and is destroyed.
    private static void DropAllWearables(Body body, Limb limb) {
        // Children are copied first, because reparenting during enumeration would change
        // limb.transform's child list.
        var children = new List<Transform>();
        foreach (Transform child in limb.transform) children.Add(child);
        foreach (var child in children) {
            if (child == null) continue;
            if (child.TryGetComponent<Item>(out var item) && item.Stats.wearable) {
                DropItem(body, item);
            } else if (child.TryGetComponent<WearableExtension>(out var ext)) {
                DropItem(body, ext.reference);
                // Unparented at once, since Destroy runs only at the end of the frame.
                child.parent = null;
                Object.Destroy(child.gameObject);
            }
        }
    }

    // Unparent the item, let it simulate with the body's velocity and clear
    // its worn sprites.
    private static void DropItem(Body body, Item item) {
        if (item == null) return;
        if (item.rb != null) {
            item.rb.simulated = true;
            // The dropped item keeps the body's momentum but starts without spin.
            if (body.rb != null) item.rb.velocity = body.rb.velocity;
            item.rb.angularVelocity = 0f;
        }
        item.transform.parent = null;
        item.transform.localScale = Vector3.one;
        if (item.TryGetComponent<Wearable>(out var wearable)) wearable.ClearSprites();
    }
}

internal static class ProstheticLimbRules {
    // True for a missing, dismembered or prosthetic limb.
    public static bool IsProstheticOrMissing(Limb l) {
        if (l == null) return true;
        if (l.dismembered) return true;
        // Any ProstheticLimb component counts, whatever its kind.
        return l.GetComponent<ProstheticLimb>() != null;
    }

    // Paired wearable slots: front limb name, back limb name, and the slot's label.
    public static readonly Dictionary<string, (string Left, string Right, string SideKey)> PairedSlots = new Dictionary<string, (string, string, string)> {
        // The tuple holds the front limb, the back limb and the label. The "arms" key uses the
        // forearm limbs.
        ["feet"] = ("FootF", "FootB", "feet"),
        ["arms"] = ("DownArmF", "DownArmB", "forearms"),
        ["hands"] = ("HandF", "HandB", "hands")
    };

    public static readonly List<string> ProstheticAllowedItems = new List<string> { "climbingclaws" };
}
