/*
 * Supplies the lines spoken for a set of dialogue keys while DeusEstMachina.AbsolvesDeath holds
 * for the local player's body. A prefix on Locale.GetCharacter swaps the localized list for a
 * fresh one-element list holding a random pick from the key's pool. It records that list and line
 * as a pending pair, which DeusVoiceTagPatch claims after Talker.Talk through ConsumePending,
 * matching by list reference. With Gallanix multiplayer on, a client sends its pick through
 * GallanixMPBridge instead of speaking.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

internal static class DeusVoice {
    static readonly string[] CorpseKeys = {"seecorpse", "seecorpsesuicidal", "seecorpsedesensitized", "breakcorpse"};
    public const string KillKey = "murderregret";
    public const string DefianceKey = "prosthetics.deus.defiance";

    public const string Colour = "#07ded7";

    /// <summary>
    /// Pools are rebuilt from ModLocale on every access, so each read is a new list and picks up
    /// the current translation.
    /// </summary>
    static List<string> CorpseLines => new List<string> { ModLocale.T("deus.kill_1"), ModLocale.T("deus.corpse_good"), ModLocale.T("deus.kill_2") };
    static List<string> KillLines => new List<string> { ModLocale.T("deus.kill_3"), ModLocale.T("deus.kill_4"), ModLocale.T("deus.kill_filth") };
    static List<string> DefianceLines => new List<string> { ModLocale.T("deus.defy_1"), ModLocale.T("deus.defy_2"), ModLocale.T("deus.defy_3"), ModLocale.T("deus.defy_4"), ModLocale.T("deus.defy_5") };

    static List<string> PoolFor(string key) {
        if (key == KillKey) return KillLines;
        if (key == DefianceKey) return DefianceLines;
        foreach (var k in CorpseKeys) if (k == key) return CorpseLines;
        return null;
    }

    public static bool IsAuthoredLine(string text) {
        if (string.IsNullOrEmpty(text)) return false;
        return Contains(CorpseLines, text) || Contains(KillLines, text) || Contains(DefianceLines, text);
    }

    static bool Contains(List<string> pool, string text) {
        for (int i = 0; i < pool.Count; i++) if (pool[i] == text) return true;
        return false;
    }

    // In MP, a client sends one picked line instead of rolling locally.
    public static void Say(Body body, string key) {
        if (body == null) return;
        if (!ProstheticsPlugin.GallanixEnabled || !GallanixMPBridge.IsClient()) { body.talker?.Talk(Locale.GetCharacter(key), null, true); return; }
        // On this path no AbsolvesDeath check is made, and keys without a pool send nothing.
        var pool = PoolFor(key);
        if (pool == null || pool.Count == 0) return;
        GallanixMPBridge.SendDeusVoice(body, pool[Random.Range(0, pool.Count)]);
    }

    static List<string> _pendingList;
    static string _pendingLine;

    public static bool ConsumePending(List<string> lines, out string line) {
        line = null;
        // Only the exact list the prefix returned claims the line; a mismatch leaves the pending
        // pair in place.
        if (_pendingList == null || !ReferenceEquals(_pendingList, lines)) return false;
        line = _pendingLine;
        _pendingList = null;
        _pendingLine = null;
        return true;
    }

    [HarmonyPatch(typeof(Locale), "GetCharacter", new[] {typeof(string)})]
    static class LinePoolPatch {
        static bool Prefix(string str, ref List<string> __result) {
            var pool = PoolFor(str);
            if (pool == null) return true;
            // Absolution is checked on the local player, not on the body that is speaking.
            if (!DeusEstMachina.AbsolvesDeath(PlayerCamera.main?.body)) return true;

            string picked = pool[Random.Range(0, pool.Count)];
            __result = new List<string> { picked };
            _pendingList = __result;
            _pendingLine = picked;
            return false;
        }
    }
}
