/*
 * Sets up and applies the wooden start run option. On the first PreRunScript.Awake, it uses
 * reflection to add woodenstart and prostheticmodonly boolean settings to the RunSettings list and
 * fills in missing preset defaults. StartRun resets the shared flags and marks the apply pending
 * when the chosen settings enable woodenstart. Body.Start can also mark it pending once when the
 * world's runSettings have it on and no save is loading. The player body's coroutine then fits
 * wooden upper arms and thighs, removes the eye, restores vitals, raises INT and gives a knife.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

// Wooden Start v2.2.1 port: runSetting inject, replacements, MP sync, +6 INT.
internal static class WoodenStartMod {
    /// <summary>
    /// StartRun, Body.Start and the coroutine share this flag; the coroutine clears it, so only the
    /// camera's body applies the start once.
    /// </summary>
    internal static bool _pendingApply;
    /// <summary>
    /// Makes the Body.Start fallback fire at most once until StartRun resets it.
    /// </summary>
    internal static bool _mpDetected;
    /// <summary>
    /// True only when runSettings exists, holds woodenstart, and its value is a boxed bool true;
    /// any other value type gives false.
    /// </summary>
    internal static bool WoodenStartActive()
        => WorldGeneration.runSettings != null
            && WorldGeneration.runSettings.TryGetValue("woodenstart", out var v)
            && v is bool b && b;
}

[HarmonyPatch(typeof(PreRunScript), nameof(PreRunScript.StartRun))]
internal class WoodenStartTriggerPatch {
    private static void Postfix(PreRunScript __instance) {
        // Both flags are reset before any early return, so pending state from a previous run does
        // not carry into this one.
        WoodenStartMod._pendingApply = false;
        WoodenStartMod._mpDetected = false;
        // New run only: save-load routes StartRun from the menu too.
        ProstheticsLoadOnReady.LoadingSave = false;
        if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.ResetChallenge();
        ProstheticsLoadOnReady.ResetMpData();
        // With the tutorial preference above zero, nothing is marked pending, though the resets
        // above still apply.
        if (PlayerPrefs.GetInt("tutorial") > 0) return;

        var field = AccessTools.Field(typeof(PreRunScript), "runSettings");
        if (field == null) return;
        // The settings are read as a non-generic IDictionary; the entry must be a boxed bool true
        // to mark the apply pending.
        var rs = field.GetValue(__instance) as System.Collections.IDictionary;
        if (rs != null && rs.Contains("woodenstart")
            && rs["woodenstart"] is bool on && on) {
            WoodenStartMod._pendingApply = true;
        }
    }
}

// One-time RunSettings inject (after REPOLib PostfixAwake defaults).
[HarmonyPatch(typeof(PreRunScript), "Awake")]
internal class WoodenStartRunSettingInjectPatch {
    private static System.Type _tRunSettings, _tRunSetting, _tRunSettingBool, _tRunSettingsPreset;
    private static bool _injected;

    /// <summary>
    /// Harmony calls Prepare before patching; returning false skips this patch when any type or the
    /// settingTypes field is not found by name, and Inject relies on these cached types being
    /// non-null.
    /// </summary>
    private static bool Prepare() {
        _tRunSettings = AccessTools.TypeByName("RunSettings");
        _tRunSetting = AccessTools.TypeByName("RunSetting");
        _tRunSettingBool = AccessTools.TypeByName("RunSettingBool");
        _tRunSettingsPreset = AccessTools.TypeByName("RunSettingsPreset");
        return _tRunSettings != null && _tRunSetting != null && _tRunSettingBool != null
            && _tRunSettingsPreset != null
            && AccessTools.Field(_tRunSettings, "settingTypes") != null;
    }

    private static void Prefix() {
        // The flag is set before Inject runs, so a failed injection is logged once and not retried
        // on later Awake calls.
        if (_injected) return;
        _injected = true;
        try { Inject(); }
        catch (Exception e) {
            ProstheticsPlugin.Log?.LogError(
                $"WoodenStart inject failed: {e}");
        }
    }

    private static void Inject() {
        var typesField = AccessTools.Field(_tRunSettings, "settingTypes");
        var typesObj = typesField.GetValue(null);
        var types = typesObj as System.Collections.IList;
        if (types == null) return;

        var nameField = AccessTools.Field(_tRunSetting, "name");
        bool exists = false;
        // Matching by name keeps the setting from being added twice if the list already holds it.
        foreach (var t in types) {
            var nameVal = nameField.GetValue(t) as string;
            if (nameVal == "woodenstart") { exists = true; break; }
        }
        if (!exists) {
            var ctor = _tRunSettingBool.GetConstructor(new[] { typeof(string) });
            var inst = ctor.Invoke(new object[] { "woodenstart" });
            var dividerField = AccessTools.Field(_tRunSetting, "divider");
            int idx = types.Count;
            // The new setting goes just before the first entry with divider challenges and takes
            // that divider over. For example, an entry at index 5 moves to 6 with its divider
            // cleared, and the new one sits at 5. With no such entry, the new setting is appended.
            for (int i = 0; i < types.Count; i++) {
                if (dividerField != null
                    && dividerField.GetValue(types[i]) as string == "challenges") {
                    idx = i;
                    dividerField.SetValue(types[i], null);
                    dividerField.SetValue(inst, "challenges");
                    break;
                }
            }
            types.Insert(idx, inst);
            ProstheticsPlugin.Log?.LogInfo(
                "WoodenStart: injected woodenstart RunSettingBool");
        }

        bool hasPmo = false;
        foreach (var t in types)
            if (nameField.GetValue(t) as string == "prostheticmodonly") { hasPmo = true; break; }
        if (!hasPmo) {
            var ctor = _tRunSettingBool.GetConstructor(new[] { typeof(string) });
            var inst = ctor.Invoke(new object[] { "prostheticmodonly" });
            // prostheticmodonly goes first in the list with its own divider.
            AccessTools.Field(_tRunSetting, "divider")?.SetValue(inst, "prosthetics");
            types.Insert(0, inst);
        }

        var presetsField = AccessTools.Field(_tRunSettings, "presets");
        var presets = presetsField?.GetValue(null) as System.Collections.IList;
        if (presets != null) {
            var valuesField = AccessTools.Field(_tRunSettingsPreset, "presetValues");
            // Existing preset values stay as they are; only missing keys get defaults, woodenstart
            // off and prostheticmodonly on.
            foreach (var p in presets) {
                var dict = valuesField.GetValue(p) as System.Collections.IDictionary;
                if (dict != null && !dict.Contains("woodenstart"))
                    dict["woodenstart"] = false;
                if (dict != null && !dict.Contains("prostheticmodonly"))
                    dict["prostheticmodonly"] = true;
            }
        }
    }
}

[HarmonyPatch(typeof(Body), "Start")]
internal class WoodenStartBodyPatch {
    private static void Postfix(Body __instance) {
        // Fallback path: if nothing is pending or detected, no save is loaded or loading, and the
        // world's settings have woodenstart on, the apply is marked pending. Setting _mpDetected
        // keeps later Body.Start calls from repeating this.
        if (!WoodenStartMod._pendingApply && !WoodenStartMod._mpDetected
            && !SaveSystem.loadedRun
            && !ProstheticsLoadOnReady.LoadingSave
            && WoodenStartMod.WoodenStartActive()) {
            WoodenStartMod._mpDetected = true;
            WoodenStartMod._pendingApply = true;
        }
        if (!WoodenStartMod._pendingApply) return;
        // Each body whose Start sees the flag starts a coroutine; the camera check inside decides
        // which one applies.
        __instance.StartCoroutine(ApplyDelayed(__instance));
    }

    internal static System.Collections.IEnumerator ApplyDelayed(Body body) {
        // Waits at most 180 frames for this body to become the camera's body; the post-decrement
        // test allows exactly 180 yields.
        for (var f = 180; f-- > 0
                && PlayerCamera.main?.body != body; )
            yield return null;

        // If another body holds the camera, this coroutine exits and leaves the pending flag for
        // that body's coroutine.
        if (PlayerCamera.main?.body != body) yield break;
        if (!WoodenStartMod._pendingApply) yield break;
        // The flag is cleared before any further yield, so a second coroutine in the same run
        // cannot apply again.
        WoodenStartMod._pendingApply = false;

        if (ProstheticsLoadOnReady.LoadingSave || SaveSystem.loadedRun) {
            ProstheticsPlugin.Log?.LogInfo(
                "WoodenStart: skipped — this is a save load, not a new run");
            yield break;
        }

        // On a client, limbs are requested through SendApply instead of installed locally, after
        // waiting up to 60 real seconds for network readiness; on timeout it proceeds anyway.
        var mpClient = GallanixMPBridge.IsClient();
        if (mpClient) {
            // Server installs limbs via ProstheticSync.
            var deadline = Time.realtimeSinceStartup + 60f;
            while (!GallanixMPBridge.IsNetReady(body)
                   && Time.realtimeSinceStartup < deadline)
                yield return null;
        }

        var prevVolume = AudioListener.volume;
        // Audio stays muted through the replacement and is restored two frames after the last body
        // changes.
        AudioListener.volume = 0f;

        // Stain start-patches run after replacement (ExecuteAfter).
        var wood = ProstheticKinds.Get("wood");
        foreach (var limbName in new[] {
            "UpArmF", "UpArmB", "ThighF", "ThighB" }) {
            Limb limb = null;
            int limbSlot = -1;
            // Limbs are matched by GameObject name; an absent name is skipped, and limbSlot is the
            // index sent in the client request.
            for (int i = 0; i < body.limbs.Length; i++)
                if (body.limbs[i] != null
                    && body.limbs[i].gameObject.name == limbName) {
                    limb = body.limbs[i];
                    limbSlot = i;
                    break;
                }
            if (limb == null) continue;
            // UpArmF and UpArmB install as upper arms, while ThighF and ThighB install as legs.
            bool isUpperArm = limbName.StartsWith("UpArm");
            if (mpClient) {
                GallanixMPBridge.SendApply(body, limbSlot, isUpperArm, wood.id);
            } else {
                // A limb that is already dismembered is not dismembered again before the wooden
                // prosthetic goes on at its root.
                if (!limb.dismembered) limb.Dismember();
                ProstheticsSetupPatch.InstallProstheticAtRoot(limb, isUpperArm, wood);
            }
        }

        foreach (var limb in body.limbs) {
            if (limb == null) continue;
            // Only biological limbs are healed to full here; any limb carrying a ProstheticLimb is
            // skipped.
            if (limb.GetComponent<ProstheticLimb>() != null) continue;
            limb.bleedAmount = 0f;
            limb.furBloodAmount = 0f;
            limb.pain = 0f;
            limb.muscleHealth = 100f;
            limb.skinHealth = 100f;
        }

        body.eyeGone = true;
        Limb head = null;
        foreach (var l in body.limbs)
            if (l != null && l.isHead) { head = l; break; }
        if (head != null) {
            // Reuses an existing ProstheticEye or adds one, then marks socket 0 installed with no
            // battery, zero charge and zero condition before recomputing the vision flags.
            var eye = head.GetComponent<ProstheticEye>()
                   ?? head.gameObject.AddComponent<ProstheticEye>();
            eye.biologicalMissing = 1;
            var sock = eye.sockets[0];
            sock.installed = true;
            sock.batteryType = "";
            sock.maxCharge = 0f;
            sock.condition = 0f;
            eye.ApplyVisionFlags();
        }

        // The +6 INT is applied only without Gallanix. expINT is set to the new minimum, so
        // experience starts at the bottom of the raised range.
        if (!ProstheticsPlugin.GallanixEnabled) {
            body.skills.INT += 6;
            body.skills.UpdateExpBoundaries();
            body.skills.expINT = body.skills.minINT;
        }

        body.name = "Pinocchio";
        body.hunger = 100f;
        body.thirst = 100f;
        body.bloodVolume = 100f;
        body.sicknessAmount = 0f;
        body.radiationSickness = 0f;
        // This 37 matches TsTuning.Target but is a separate literal, so changing Target does not
        // change it.
        body.temperature = 37f;
        body.traumaAmount = 0f;

        if (ProstheticsPlugin.GallanixEnabled) {
            GallanixMPBridge.SendEyeGone(body);
            GallanixMPBridge.SendEyeState(body);
            GallanixMPBridge.SendChallengeApply();
        }

        yield return null;
        yield return null;
        AudioListener.volume = prevVolume;

        body.happiness = 0f;

        // Wait for world gen to finish before spawning (SnuffRangedAttacks v2.0.9).
        for (var g = 600; g-- > 0
                && (WorldGeneration.world == null
                    || WorldGeneration.world.generatingWorld); )
            yield return null;

        // With Gallanix, the knife is routed through ClientRouteAugmentEject, and the coroutine
        // ends when that call returns true. Otherwise the knife spawns at the body's position and
        // is picked up automatically.
        if (ProstheticsPlugin.GallanixEnabled
            && GallanixMPBridge.ClientRouteAugmentEject(
                body, "flimsyknife", 1f, "", 0f))
            yield break;
        var knife = ProstheticsSpawn.Create("flimsyknife",
            (Vector2)body.transform.position, 0f);
        // If Create returns null or the object has no Item, the knife is simply not picked up.
        var knifeItem = knife?.GetComponent<Item>();
        if (knifeItem != null) body.AutoPickUpItem(knifeItem);
    }
}
