/*
 * Registers a "dumpsprite" console command that loads a Resources prefab by name and exports its
 * art. Dump walks SpriteRenderers and then UI Images, inactive ones included. For each it calls
 * DumpOne, which appends renderer, transform and sprite facts to a shared StringBuilder. Each
 * distinct sprite is written once as a PNG, tracked by instance ID in a dictionary shared across
 * both walks. ReadSprite gets pixels by blitting the whole texture to a temporary RenderTexture
 * and reading back the sprite's rect. Dump finally writes info.txt and logs how many PNGs were
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using CUCoreLib.Registries;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Dev utility: dump a Resources prefab's sprites to PNG + an info.txt of palette/atlas
/// facts, so reproductions can be built from the EXACT vanilla art and colors.
///
///   dumpsprite                 -> Resources "dropcapsule"
///   dumpsprite DropCapsule2    -> any Resources prefab by name
///
/// Writes to the sprites folder under dumps/&lt;name&gt;/.
/// Reads via a GPU blit so non-readable atlas/Texture2D sources also export.
/// </summary>
internal static class SpriteDump
{
    public const string DefaultResource = "dropcapsule";

    public static void Register()
    {
        ConsoleCommandRegistry.Register(new Command(
            "dumpsprite", "Dump a Resources prefab's sprites to PNG + info.txt (default: dropcapsule). Usage: dumpsprite [resourceName]",
            args =>
            {
                // Only args[1] is read. Fewer than two entries, or an empty one, falls back to
                // DefaultResource.
                string name = args != null && args.Length > 1 && !string.IsNullOrEmpty(args[1])
                    ? args[1] : DefaultResource;
                Dump(name);
            },
            (Dictionary<int, List<string>>)null, Array.Empty<(string, string)>()));
    }

    public static void Dump(string resourceName)
    {
        ManualLogSource log = ProstheticsPlugin.Log;
        GameObject prefab = Resources.Load<GameObject>(resourceName);
        if (prefab == null)
        {
            log?.LogWarning("[dumpsprite] no Resources prefab named '" + resourceName + "'");
            return;
        }

        // SpritesFolder/dumps/<resourceName>. Files from earlier runs stay, and they force
        // numbered PNG names below.
        string outDir = Path.Combine(Path.Combine(ProstheticLimb.SpritesFolder, "dumps"), resourceName);
        Directory.CreateDirectory(outDir);

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("prefab: " + resourceName);
        sb.AppendLine("dumped: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine();

        // Sprite instance ID to PNG name. It is shared by both loops, so a sprite used by a
        // SpriteRenderer and an Image is written once.
        Dictionary<int, string> written = new Dictionary<int, string>();
        int count = 0;

        foreach (SpriteRenderer sr in prefab.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (sr == null) continue;
            string info = "SpriteRenderer  sortingLayer=" + sr.sortingLayerName
                        + " order=" + sr.sortingOrder + " "
                        + "color=" + ToHex(sr.color) + " flipX=" + sr.flipX + " flipY=" + sr.flipY
                        + " enabled=" + sr.enabled;
            // Count rises only for newly written PNGs, not for missing, repeated or failed
            // sprites.
            count += DumpOne(sr.sprite, sr.transform, prefab.transform, outDir, written, sb, info);
        }

        foreach (Image img in prefab.GetComponentsInChildren<Image>(true))
        {
            if (img == null) continue;
            string info = "UI.Image  color=" + ToHex(img.color) + " type=" + img.type
                        + " enabled=" + img.enabled;
            count += DumpOne(img.sprite, img.transform, prefab.transform, outDir, written, sb, info);
        }

        // info.txt is overwritten on each run.
        File.WriteAllText(Path.Combine(outDir, "info.txt"), sb.ToString());
        log?.LogInfo("[dumpsprite] '" + resourceName + "': wrote " + count + " sprite(s) -> " + outDir);
    }

    private static int DumpOne(Sprite sprite, Transform t, Transform root, string outDir,
                               Dictionary<int, string> written, StringBuilder sb, string rendererInfo)
    {
        // Every renderer gets a block, even with no sprite or a repeated one.
        sb.AppendLine("--- " + HierarchyPath(t, root));
        sb.AppendLine("    " + rendererInfo);
        sb.AppendLine("    localPosition=" + t.localPosition + "  localScale=" + t.localScale
                    + "  localEuler=" + t.localEulerAngles);

        if (sprite == null)
        {
            sb.AppendLine("    sprite: <none>");
            sb.AppendLine();
            return 0;
        }

        var r = sprite.textureRect;
        sb.AppendLine("    sprite: name='" + sprite.name + "'  ppu=" + sprite.pixelsPerUnit);
        sb.AppendLine("    rect=" + r.width + "x" + r.height + " @ (" + r.x + "," + r.y + ") in atlas '"
                    + (sprite.texture != null ? sprite.texture.name : "?") + "' "
                    + "(" + (sprite.texture != null ? sprite.texture.width : 0) + "x"
                    + (sprite.texture != null ? sprite.texture.height : 0) + ")");
        // Normalized pivot is the pixel pivot divided by rect size, e.g. (16,8) in a 32x16 rect
        // gives (0.5,0.5). Safe yields "0" for a zero-size side.
        sb.AppendLine("    pivotPx=" + sprite.pivot + "  pivotNormalized=(" + Safe(sprite.pivot.x, r.width)
                    + "," + Safe(sprite.pivot.y, r.height) + ")");
        sb.AppendLine("    border=" + sprite.border);

        int id = sprite.GetInstanceID();
        // An already-written sprite only references the earlier file and adds nothing to the
        // count.
        if (written.TryGetValue(id, out string existing))
        {
            sb.AppendLine("    png: (same sprite as " + existing + ")");
            sb.AppendLine();
            return 0;
        }

        Texture2D tex = ReadSprite(sprite);
        if (tex == null)
        {
            sb.AppendLine("    png: <readback failed>");
            sb.AppendLine();
            return 0;
        }

        // Falls back to the transform name. Sanitize turns invalid filename characters into '_'
        // and an empty name into "sprite".
        string baseName = Sanitize(string.IsNullOrEmpty(sprite.name) ? t.name : sprite.name);
        string pngName = baseName + ".png";
        string path = Path.Combine(outDir, pngName);
        // On collision, body.png becomes body_2.png, then body_3.png, and so on.
        int dup = 2;
        while (File.Exists(path))
        {
            pngName = baseName + "_" + (dup++) + ".png";
            path = Path.Combine(outDir, pngName);
        }
        File.WriteAllBytes(path, tex.EncodeToPNG());
        // The readback texture is no longer needed once encoded.
        UnityEngine.Object.Destroy(tex);

        written[id] = pngName;
        sb.AppendLine("    png: " + pngName);
        sb.AppendLine();
        return 1;
    }

    /// <summary>GPU-blit the exact atlas rect into a readable RGBA32 texture.</summary>
    internal static Texture2D ReadSprite(Sprite src)
    {
        Texture2D tex = src.texture;
        if (tex == null) return null;
        Rect r = src.textureRect;
        // Rounded up so fractional rects cover whole pixels, e.g. 31.5 becomes 32. Zero-size rects
        // return null.
        int w = Mathf.CeilToInt(r.width), h = Mathf.CeilToInt(r.height);
        if (w <= 0 || h <= 0) return null;

        // Sized to the full texture, so textureRect coordinates address the blitted copy directly.
        RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0,
                                                      RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // The caller's active target is restored in finally, even on exception.
        RenderTexture prev = RenderTexture.active;
        try
        {
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            Texture2D outTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // ReadPixels reads from RenderTexture.active, so the assignment above must come first.
            // It copies the sprite rect to the output's origin.
            outTex.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
            outTex.Apply(false);
            outTex.filterMode = FilterMode.Point;
            return outTex;
        }
        catch (Exception ex)
        {
            ProstheticsPlugin.Log?.LogWarning("[dumpsprite] readback failed for '" + src.name + "': " + ex.Message);
            return null;
        }
        finally
        {
            // Restoring and releasing in finally keeps the temporary texture from leaking when
            // readback throws.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    private static string Safe(float v, float d) => d > 0f ? (v / d).ToString("0.####") : "0";

    /// <summary>
    /// Walks up to and including root, then reverses, e.g. "dropcapsule/Body/Lid".
    /// </summary>
    private static string HierarchyPath(Transform t, Transform root)
    {
        List<string> parts = new List<string>();
        for (Transform cur = t; cur != null; cur = cur.parent)
        {
            parts.Add(cur.name);
            if (cur == root) break;
        }
        parts.Reverse();
        return string.Join("/", parts.ToArray());
    }

    /// <summary>
    /// RGBA hex plus alpha to two decimals.
    /// </summary>
    private static string ToHex(Color c) => "#" + ColorUtility.ToHtmlStringRGBA(c)
                                          + " (a=" + c.a.ToString("0.##") + ")";

    private static string Sanitize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "sprite";
        char[] bad = Path.GetInvalidFileNameChars();
        StringBuilder sb = new StringBuilder(s.Length);
        foreach (char c in s) sb.Append(Array.IndexOf(bad, c) >= 0 ? '_' : c);
        return sb.ToString();
    }
}
