using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Harmony postfix on PreRunScript.Start. It runs after the original Start and hands the menu
/// instance to MainMenuAltBackground.
/// </summary>
[HarmonyPatch(typeof(PreRunScript), MethodType.Normal)]
[HarmonyPatch("Start")]
class MainMenuBackgroundPatch
{
    private const bool DumpMenu = false;

    private static void Postfix(PreRunScript __instance)
    {
        MainMenuAltBackground.OnMenuStart(__instance);
    }
}

/// <summary>
/// Writes each distinct sprite shown under the MenuBackground hierarchy to a PNG in the sprites
/// folder's dumps/menu directory, at most once per process.
/// </summary>
internal static class MenuSpriteExport
{
    private const string RootName = "MenuBackground";
    private static bool _done = false;

    public static void WriteOnce()
    {
        if (_done) return;
        // The flag is set before any work, so a missing folder or an exception still prevents
        // later calls from retrying.
        _done = true;
        try
        {
            string spritesRoot = ProstheticLimb.SpritesFolder;
            if (string.IsNullOrEmpty(spritesRoot)) return;
            string outDir = Path.Combine(Path.Combine(spritesRoot, "dumps"), "menu");
            Directory.CreateDirectory(outDir);

            Dictionary<int, string> seen = new Dictionary<int, string>();
            int wrote = 0, skipped = 0;

            foreach (Image img in Resources.FindObjectsOfTypeAll<Image>())
            {
                if (img == null || img.gameObject == null || img.sprite == null) continue;
                // FindObjectsOfTypeAll also returns assets and prefabs that are not in a scene.
                // Only images in a valid scene are kept.
                if (!img.gameObject.scene.IsValid()) continue;
                if (!UnderRoot(img.transform)) continue;

                int instId = img.sprite.GetInstanceID();
                // Several images can share one sprite, so each sprite instance is written once and
                // later repeats count as skipped.
                if (seen.TryGetValue(instId, out _))
                {
                    skipped++;
                    continue;
                }
                Texture2D? tex = SpriteDump.ReadSprite(img.sprite);
                if (tex == null)
                {
                    skipped++;
                    continue;
                }

                string rel = PathUnderRoot(img.transform);
                // The file name is the image path below the root plus the sprite name. An image at
                // MenuBackground/Panel/Logo with sprite "logo" becomes "Panel_Logo__logo.png".
                string name = Sanitize(rel) + "__" + Sanitize(img.sprite.name) + ".png";
                File.WriteAllBytes(Path.Combine(outDir, name), tex.EncodeToPNG());
                Object.Destroy(tex);
                seen[instId] = name;
                wrote++;
            }

            ProstheticsPlugin.Log?.LogInfo(
                $"[MenuExport] wrote {wrote} sprite(s) ({skipped} skipped) -> {outDir}");
        }
        catch (Exception ex)
        {
            ProstheticsPlugin.Log?.LogWarning("[MenuExport] failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The check includes t itself, so the root object's own image counts as under the root.
    /// </summary>
    private static bool UnderRoot(Transform t)
    {
        for (Transform cur = t; cur != null; cur = cur.parent)
            if (cur.name == RootName) return true;
        return false;
    }

    /// <summary>
    /// Walks up to the nearest ancestor named RootName and excludes it. If t is the root itself,
    /// the result is empty, and Sanitize then turns it into "unnamed".
    /// </summary>
    private static string PathUnderRoot(Transform t)
    {
        List<string> parts = new List<string>();
        for (Transform cur = t; cur != null && cur.name != RootName; cur = cur.parent)
            parts.Add(cur.name);
        parts.Reverse();
        return string.Join("_", parts.ToArray());
    }

    /// <summary>
    /// Any character not allowed in a file name becomes '_', for example "a/b" becomes "a_b". Null
    /// or empty input gives "unnamed".
    /// </summary>
    private static string Sanitize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "unnamed";
        char[] invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char c in s)
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        return sb.ToString();
    }
}
