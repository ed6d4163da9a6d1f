using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// A titanium prosthetic hand counts as a hammering tool of quality 40 in
// recipes. This file holds the titanium checks and a phantom Item that
// advertises the hammering quality and whose sprite is the prosthetic-arm
// icon; it fills a recipe's hammering slot when no real tool is used.
internal static class TitaniumLegRules {
    // Titanium thigh prosthetics that are actually carrying load, i.e. attached
    // to a non-dismembered thigh limb. Used for fall-damage damping.
    public static int CountTitaniumThighs(Body body) {
        if (body?.limbs == null) return 0;
        int n = 0;
        foreach (var l in body.limbs) {
            if (l == null || l.gameObject == null || l.gameObject.name == null) continue;
            // Thighs are identified by the "Thigh" GameObject name prefix.
            if (!l.gameObject.name.StartsWith("Thigh")) continue;
            if (l.dismembered) continue;
            var pl = l.GetComponent<ProstheticLimb>();
            // Legs require IsTitaniumActive, while the hand check below tests only kindId.
            if (pl != null && pl.IsTitaniumActive()) n++;
        }
        return n;
    }

    // True when both thigh slots carry active titanium prosthetics.
    public static bool BothLegsTitanium(Body body) => CountTitaniumThighs(body) >= 2;

    // True when an inventory slot's limb, or one of its use limbs, is a
    // non-dismembered titanium prosthetic.
    public static bool HasTitaniumHand(Body body) {
        if (body?.slots == null) return false;
        foreach (var s in body.slots) {
            if (s == null) continue;
            // Either the slot's own limb or any of its use limbs being titanium is enough.
            var l = s.limb;
            if (l != null && !l.dismembered) {
                var pl = l.GetComponent<ProstheticLimb>();
                if (pl != null && pl.kindId == "titanium") return true;
            }
            if (s.useLimbs == null) continue;
            foreach (var ul in s.useLimbs) {
                if (ul == null || ul.dismembered) continue;
                var pl = ul.GetComponent<ProstheticLimb>();
                if (pl != null && pl.kindId == "titanium") return true;
            }
        }
        return false;
    }
}

// A throwaway Item instance whose global ItemInfo advertises the hammering
// quality. It is only handed out as a recipe's hammering ingredient and is
// kept inactive.
internal static class TitaniumHammerPhantom {
    public const float HammeringQuality = 40f;
    public const string PhantomId = "_titanium_hand_phantom";

    private static Item _phantom;

    public static void EnsureItemInfo() {
        // Registers once. With GlobalItems null, nothing is registered.
        if (Item.GlobalItems == null || Item.GlobalItems.ContainsKey(PhantomId)) return;
        var info = new ItemInfo {
            category = "custom",
            usable = false,
            usableOnLimb = false,
            destroyAtZeroCondition = false,
            combineable = false,
            weight = 0f,
            scaleWeightWithCondition = false,
            value = 0,
            rec = new Recognition(1),
            qualities = new List<CraftingQuality>() {
                new CraftingQuality("hammering", HammeringQuality)
            }
        };
        info.fullName = ModLocale.Get("main", "prosthetic_arm_titanium");
        info.SetTags();
        Item.GlobalItems[PhantomId] = info;
    }

    public static Item Get() {
        // Created lazily once and reused on every later call.
        if (_phantom != null) return _phantom;
        EnsureItemInfo();
        var go = new GameObject("ValsarelsHammeringPhantom");
        // Kept inactive so the phantom never runs or shows in the scene.
        go.SetActive(false);
        var sr = go.AddComponent<SpriteRenderer>();
        if (ProstheticsPlugin.Sprites != null && ProstheticsPlugin.Sprites.TryGetValue("prosthetic_arm_titanium", out var spriteArm))
            sr.sprite = spriteArm;
        _phantom = go.AddComponent<Item>();
        _phantom.id = PhantomId;
        _phantom.condition = 1f;
        // Survives scene loads, so the cached reference stays valid.
        UnityEngine.Object.DontDestroyOnLoad(go);
        return _phantom;
    }

    /// <summary>
    /// Reference identity. A null item or an uncreated phantom gives false.
    /// </summary>
    public static bool IsPhantom(Item item) =>
        item != null && _phantom != null && item == _phantom;
}
