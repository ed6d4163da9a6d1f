/*
 * Looks the other plugin up once by its BepInEx GUID and by reflection, and every public entry
 * point goes through that cached result. Init wraps its ApplyPaperdollSprites in a prefix and a
 * postfix. The prefix strips prosthetic sprites from the static caches and reverts overrides on
 * the WoundView, and the postfix reapplies them with ProstheticWoundView.Refresh.
 * ProstheticIgnoreSpeciesToughnessPatch reads ArmorBonus and subtracts it from armour reduction on
 * prosthetic limbs of the local player's body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

// Optional bridge to Gunsaw Genetics: reads its species armour bonus, and guards its
// paperdoll rebuild so prosthetic sprites never end up in its cached original sprites.
internal static class GunsawGeneticsBridge {
    internal const string PluginGuid = "GunsawGenetics";

    /// <summary>
    /// _resolved makes Resolve run once; _ok records that a static float ArmorBonus was found.
    /// </summary>
    static FieldInfo _armorBonusField;
    static bool _resolved;
    static bool _ok;
    static MethodBase _applyPaperdoll;

    public static bool Enabled {
        get {
            Resolve();
            return _ok;
        }
    }

    public static float ArmorBonus {
        get {
            Resolve();
            if (!_ok) return 0f;
            try {
                // It is a static field, so it is read with a null target; any read failure counts
                // as no bonus.
                return (float)_armorBonusField.GetValue(null);
            } catch {
                return 0f;
            }
        }
    }

    public static void Init(Harmony harmony) {
        Resolve();
        // The paperdoll guard is installed only when ArmorBonus resolved, since both depend on
        // _ok.
        if (!_ok || harmony == null) return;
        try {
            var patchType = AccessTools.TypeByName("GunsawGenetics.WoundViewSpritePatch");
            _applyPaperdoll = patchType != null ? AccessTools.Method(patchType, "ApplyPaperdollSprites", new[] { typeof(WoundView), typeof(string) }) : null;
            if (_applyPaperdoll == null) {
                ProstheticsPlugin.Log?.LogWarning("[GG] WoundViewSpritePatch.ApplyPaperdollSprites not found — prosthetic wound sprites may stick to flesh limbs after removal (GG internals changed?)");
                return;
            }
            harmony.Patch(_applyPaperdoll,
                new HarmonyMethod(typeof(GunsawGeneticsBridge), nameof(Paperdoll_Prefix)),
                new HarmonyMethod(typeof(GunsawGeneticsBridge), nameof(Paperdoll_Postfix)));
            ProstheticsPlugin.Log?.LogInfo("[GG] paperdoll rebuild guarded — prosthetic sprites won't poison the species baseline");
        } catch (Exception e) {
            ProstheticsPlugin.Log?.LogWarning("[GG] paperdoll guard failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Harmony passes the target's argument by name, so this parameter must be named as in
    /// ApplyPaperdollSprites; exceptions are swallowed so the rebuild still runs.
    /// </summary>
    static void Paperdoll_Prefix(WoundView instance) {
        try {
            ScrubPoisonedCache();
            ProstheticWoundView.RevertOverrides(instance);
        } catch {
        }
    }

    static void Paperdoll_Postfix(WoundView instance) {
        try {
            // After the rebuild, prosthetic sprites are laid back over the rebuilt baseline.
            if (instance != null) ProstheticWoundView.Refresh(instance.body);
        } catch {
        }
    }

    static void ScrubPoisonedCache() {
        var cacheType = AccessTools.TypeByName("GunsawGenetics.MercenaryPaperdollCache");
        if (cacheType == null) return;
        ScrubOne(cacheType, "originalOutline", "originalOutlineSize");
        ScrubOne(cacheType, "originalMiddle", "originalMiddleSize");
    }

    static void ScrubOne(Type cacheType, string spriteField, string sizeField) {
        // A missing sprite cache skips the pair; a missing size cache is tolerated below.
        var sprites = AccessTools.Field(cacheType, spriteField)?.GetValue(null) as IDictionary;
        if (sprites == null) return;
        var sizes = AccessTools.Field(cacheType, sizeField)?.GetValue(null) as IDictionary;

        // Keys are gathered first because removing from a dictionary while enumerating it throws.
        var poisoned = new List<object>();
        foreach (DictionaryEntry entry in sprites)
            if (ProstheticWoundView.IsOurs(entry.Value as Sprite)) poisoned.Add(entry.Key);

        for (int i = 0; i < poisoned.Count; i++) {
            sprites.Remove(poisoned[i]);
            sizes?.Remove(poisoned[i]);
        }
        if (poisoned.Count > 0)
            ProstheticsPlugin.Log?.LogInfo(string.Format("[GG] scrubbed {0} poisoned {1} entr{2}", poisoned.Count, spriteField, poisoned.Count == 1 ? "y" : "ies"));
    }

    static void Resolve() {
        if (_resolved) return;
        _resolved = true;
        try {
            // The BepInEx plugin table is checked before any reflection, so nothing is looked up
            // when the plugin is absent.
            if (Chainloader.PluginInfos == null || !Chainloader.PluginInfos.ContainsKey(PluginGuid)) {
                ProstheticsPlugin.Log?.LogInfo("Gunsaw Genetics: NOT INSTALLED");
                return;
            }
            var pluginType = AccessTools.TypeByName("GunsawGenetics.GunsawGeneticsPlugin");
            _armorBonusField = pluginType != null ? AccessTools.Field(pluginType, "ArmorBonus") : null;
            _ok = _armorBonusField != null && _armorBonusField.IsStatic && _armorBonusField.FieldType == typeof(float);
            ProstheticsPlugin.Log?.LogInfo(_ok
                ? "Gunsaw Genetics: detected — species toughness will be excluded from prosthetic armour"
                : "Gunsaw Genetics: detected but GunsawGeneticsPlugin.ArmorBonus not found — prosthetics will still scale with species toughness (GG internals changed?)");
        } catch (Exception e) {
            // _resolved is already set, so a failure is not retried.
            _ok = false;
            ProstheticsPlugin.Log?.LogWarning("Gunsaw Genetics bridge failed: " + e.GetType().Name + ": " + e.Message);
        }
    }
}

// Runs after Gunsaw Genetics' GetArmorReduction postfix and takes its species bonus back off prosthetics.
[HarmonyPatch(typeof(Limb), nameof(Limb.GetArmorReduction))]
[HarmonyAfter(GunsawGeneticsBridge.PluginGuid)]
[HarmonyPriority(Priority.Last)]
internal static class ProstheticIgnoreSpeciesToughnessPatch {
    static void Postfix(Limb __instance, ref float __result) {
        if (!GunsawGeneticsBridge.Enabled) return;
        if (__instance == null || __instance.GetComponent<ProstheticLimb>() == null) return;
        // Only the local player's prosthetics lose the bonus.
        if (__instance.body == null || PlayerCamera.main == null || __instance.body != PlayerCamera.main.body) return;

        float bonus = GunsawGeneticsBridge.ArmorBonus;
        if (bonus <= 0f) return;

        __result -= bonus;
        // A floor of 0.01 applies: a result of 0.5 with a bonus of 1 gives -0.5, which is raised
        // to 0.01.
        if (__result < 0.01f) __result = 0.01f;
    }
}
