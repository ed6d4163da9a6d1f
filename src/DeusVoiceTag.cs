/*
 * Shows Deus lines in speech bubbles as coloured binary noise that resolves into the text letter
 * by letter. A prefix on Talker.Talk snapshots the private currentString. Its postfix claims
 * DeusVoice's pending line for that exact list and, only if the string changed, writes the line
 * and tags the Talker with a DeusMachineUtterance. An Update postfix then rewrites the TMP text
 * each frame while currentString equals the tagged line, and puts richText back once it stops
 * matching. Private Talker fields are found by reflection, resolved once.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

/// <summary>
/// managing marks that the render patch has forced richText on; richTextWas is the value to restore
/// afterwards.
/// </summary>
internal class DeusMachineUtterance : MonoBehaviour {
    public string line;
    public bool managing;
    public bool richTextWas;
}

internal static class TalkerInternals {
    static FieldInfo _currentString, _timeSinceTalked;
    static bool _tried, _ok;

    public static bool Ready {
        get {
            // A failed lookup is cached too, so the warning is logged at most once.
            if (_tried) return _ok;
            _tried = true;
            _currentString = AccessTools.Field(typeof(Talker), "currentString");
            _timeSinceTalked = AccessTools.Field(typeof(Talker), "timeSinceTalked");
            _ok = _currentString != null && _timeSinceTalked != null;
            if (!_ok) ProstheticsPlugin.Log?.LogWarning("[Deus] Talker internals not found — machine lines will speak as ordinary text");
            return _ok;
        }
    }

    public static string CurrentString(Talker t) => Ready ? _currentString.GetValue(t) as string : null;
    public static void SetCurrentString(Talker t, string s) { if (Ready) _currentString.SetValue(t, s); }
    public static float TimeSinceTalked(Talker t) => Ready ? (float)_timeSinceTalked.GetValue(t) : 0f;
}

[HarmonyPatch(typeof(Talker), "Talk", new[] { typeof(List<string>), typeof(Limb), typeof(bool), typeof(bool) })]
internal static class DeusVoiceTagPatch {
    static void Prefix(Talker __instance, out string __state) {
        __state = TalkerInternals.CurrentString(__instance);
    }

    [HarmonyPriority(HarmonyLib.Priority.First)]
    static void Postfix(Talker __instance, List<string> lines, string __state) {
        if (__instance == null || !TalkerInternals.Ready) return;
        // The pending pair is consumed before the roll check, so a line whose roll failed is
        // discarded.
        if (!DeusVoice.ConsumePending(lines, out var line)) return;
        if (TalkerInternals.CurrentString(__instance) == __state) return; // probability roll failed
        TalkerInternals.SetCurrentString(__instance, line);
        var u = __instance.GetComponent<DeusMachineUtterance>() ?? __instance.gameObject.AddComponent<DeusMachineUtterance>();
        u.line = line;
    }
}

[HarmonyPatch(typeof(Talker), "Update")]
internal static class DeusVoiceRenderPatch {
    const float BinaryTime = 0.5f;
    const float PerChar = 0.045f;

    static void Postfix(Talker __instance) {
        if (__instance == null || __instance.text == null || !TalkerInternals.Ready) return;
        var current = TalkerInternals.CurrentString(__instance);
        var u = __instance.GetComponent<DeusMachineUtterance>();
        bool forMe;
        if (u != null && !string.IsNullOrEmpty(u.line)) {
            forMe = current == u.line;
        } else {
            // Fallback for bubbles that bypass the pool hook.
            forMe = DeusVoice.IsAuthoredLine(current) && DeusEstMachina.AbsolvesDeath(__instance.body);
        }

        if (!forMe) {
            if (u != null && u.managing) { __instance.text.richText = u.richTextWas; u.managing = false; u.line = null; }
            return;
        }
        if (u == null) u = __instance.gameObject.AddComponent<DeusMachineUtterance>();
        u.line = current;

        if (!u.managing) {
            u.managing = true;
            u.richTextWas = __instance.text.richText;
            __instance.text.richText = true;
        }

        int len = current.Length;
        float t = TalkerInternals.TimeSinceTalked(__instance);
        // Nothing is revealed for the first 0.5s, then one character per 0.045s: at t = 1.0, (0.5
        // / 0.045) ≈ 11.1 gives 11.
        int revealed = t < BinaryTime ? 0 : Mathf.Clamp(Mathf.FloorToInt((t - BinaryTime) / PerChar), 0, len);

        // The extra 24 covers the 23 characters of the colour tags.
        var sb = new System.Text.StringBuilder(len + 24);
        sb.Append("<color=").Append(DeusVoice.Colour).Append('>');
        sb.Append(current, 0, revealed);
        // Hidden characters are re-rolled every frame, so the unrevealed part flickers.
        for (int i = revealed; i < len; i++) {
            char c = current[i];
            // Whitespace is kept so the word shapes survive the scramble.
            sb.Append(char.IsWhiteSpace(c) ? c : (Random.value < 0.5f ? '0' : '1'));
        }
        sb.Append("</color>");
        __instance.text.text = sb.ToString();
    }
}
