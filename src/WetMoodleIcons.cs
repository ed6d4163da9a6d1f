/*
 * Runs as a postfix to MoodleManager.Awake. It first writes missing wet arm, wet leg and muscle
 * PNGs from the vanilla "wet" and "pain" icons, then loads every custom moodle PNG into static
 * sprites, and then stores each loaded sprite in that manager's icons dictionary under a
 * "prosthetics_" id. The public id getters return the custom id only when its sprite is loaded, so
 * they return vanilla ids until the first Awake has run. Loading happens once per process. Every
 * later Awake only re-registers the cached sprites into the new manager's dictionary.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Custom moodle icons (wet arm / wet leg, muscle, decaying flesh, unstable temperature,
/// deus est machina active / hollow, prion early / medium / late), loaded from PNGs in the
/// mod's sprites/moodles folder and registered in MoodleManager.icons. Missing wet arm/leg and
/// muscle drawings are exported once from the vanilla "wet" / "pain" icons as templates. Every
/// id falls back to the vanilla icon when its PNG is absent.
/// </summary>
[HarmonyPatch(typeof(MoodleManager), "Awake")]
internal static class WetMoodleIcons
{
    private static Sprite _armSprite, _legSprite, _muscleSprite, _fleshSprite, _tempSprite,
                          _deusActiveSprite, _deusHollowSprite;
    private static Sprite _prionEarlySprite, _prionMediumSprite, _prionLateSprite;
    /// <summary>
    /// Set at the start of LoadSprites, not the end, so a load that throws partway is not retried
    /// on later Awakes.
    /// </summary>
    private static bool _loadAttempted;

    public static string IconIdFor(bool legs)
    {
        if (legs) return _legSprite != null ? "prosthetics_wet_leg" : "wet";
        return _armSprite != null ? "prosthetics_wet_arm" : "wet";
    }

    public static string MuscleIconId() { return _muscleSprite != null ? "prosthetics_muscle_arm" : "pain"; }
    public static string FleshIconId() { return _fleshSprite != null ? "prosthetics_decaying_flesh" : "pain"; }
    public static string TempIconId() { return _tempSprite != null ? "prosthetics_temp_unstable" : "pain"; }
    public static string DeusActiveIconId() { return _deusActiveSprite != null ? "prosthetics_deus_active" : "pain"; }
    public static string DeusHollowIconId() { return _deusHollowSprite != null ? "prosthetics_deus_hollow" : "pain"; }

    /// <summary>
    /// Stage 3 or higher maps to late and 2 maps to medium. Any other value, including 0 or a
    /// negative, maps to the early icon.
    /// </summary>
    public static string PrionIconId(int stage)
    {
        if (stage >= 3) return _prionLateSprite != null ? "prosthetics_prion_late" : "pain";
        if (stage == 2) return _prionMediumSprite != null ? "prosthetics_prion_medium" : "pain";
        return _prionEarlySprite != null ? "prosthetics_prion_early" : "pain";
    }

    /// <summary>
    /// All paths are rebuilt from ProstheticLimb.SpritesFolder on each access rather than cached.
    /// </summary>
    private static string MoodlesFolder { get { return Path.Combine(ProstheticLimb.SpritesFolder, "moodles"); } }
    private static string ArmPngPath { get { return Path.Combine(MoodlesFolder, "moodle_wet_arm.png"); } }
    private static string LegPngPath { get { return Path.Combine(MoodlesFolder, "moodle_wet_leg.png"); } }
    private static string MusclePngPath { get { return Path.Combine(MoodlesFolder, "moodle_muscle_arm.png"); } }
    private static string FleshPngPath { get { return Path.Combine(MoodlesFolder, "decaying_flesh.png"); } }
    private static string TempPngPath { get { return Path.Combine(MoodlesFolder, "temp_unstable.png"); } }
    private static string DeusActivePngPath { get { return Path.Combine(MoodlesFolder, "deus_est_machina_active.png"); } }
    private static string DeusHollowPngPath { get { return Path.Combine(MoodlesFolder, "deus_est_machina.png"); } }
    private static string PrionEarlyPngPath { get { return Path.Combine(MoodlesFolder, "prion_early.png"); } }
    private static string PrionMediumPngPath { get { return Path.Combine(MoodlesFolder, "prion_medium.png"); } }
    private static string PrionLatePngPath { get { return Path.Combine(MoodlesFolder, "prion_late.png"); } }

    private static void Postfix(MoodleManager __instance)
    {
        // Each registration below is skipped when its sprite is null, so the dictionary keeps only
        // vanilla entries for missing PNGs.
        if (__instance == null || __instance.icons == null) return;
        try
        {
            // Before anything reads the PNGs: make sure the wet arm/leg and muscle
            // drawings exist (exported from the vanilla icons when missing).
            ExportTemplatesIfMissing(__instance);
            // Templates are exported first, so a file written on this pass is picked up by the
            // same load.
            if (!_loadAttempted) LoadSprites(__instance);

            if (_armSprite != null) __instance.icons["prosthetics_wet_arm"] = _armSprite;
            if (_legSprite != null) __instance.icons["prosthetics_wet_leg"] = _legSprite;
            if (_muscleSprite != null) __instance.icons["prosthetics_muscle_arm"] = _muscleSprite;
            if (_fleshSprite != null) __instance.icons["prosthetics_decaying_flesh"] = _fleshSprite;
            if (_tempSprite != null) __instance.icons["prosthetics_temp_unstable"] = _tempSprite;
            if (_deusActiveSprite != null) __instance.icons["prosthetics_deus_active"] = _deusActiveSprite;
            if (_deusHollowSprite != null) __instance.icons["prosthetics_deus_hollow"] = _deusHollowSprite;
            if (_prionEarlySprite != null) __instance.icons["prosthetics_prion_early"] = _prionEarlySprite;
            if (_prionMediumSprite != null) __instance.icons["prosthetics_prion_medium"] = _prionMediumSprite;
            if (_prionLateSprite != null) __instance.icons["prosthetics_prion_late"] = _prionLateSprite;
        }
        catch (Exception ex)
        {
            // A failure here leaves the getters on their vanilla fallbacks for any sprite not yet
            // assigned.
            ProstheticsPlugin.Log?.LogWarning("[Moodles] icon setup failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // Drawings go into the sprites/moodles folder. When a wet arm/leg or muscle drawing is
    // missing, the vanilla "wet" / "pain" icon is written there once as a template.
    private static void ExportTemplatesIfMissing(MoodleManager manager)
    {
        ExportTemplate(manager, "wet", ArmPngPath);
        ExportTemplate(manager, "wet", LegPngPath);
        ExportTemplate(manager, "pain", MusclePngPath);
    }

    private static void ExportTemplate(MoodleManager manager, string vanillaIconId, string path)
    {
        // An existing file, such as a user's own drawing, is never overwritten.
        if (File.Exists(path)) return;
        Sprite vanilla;
        if (!manager.icons.TryGetValue(vanillaIconId, out vanilla) || vanilla == null) return;
        // The returned texture is owned here and destroyed in the finally, whether or not the
        // write succeeds.
        Texture2D tex = ExtractSpriteTexture(vanilla);
        if (tex == null) return;
        try
        {
            byte[] png = tex.EncodeToPNG();
            if (png == null || png.Length == 0) return;
            Directory.CreateDirectory(MoodlesFolder);
            File.WriteAllBytes(path, png);
            ProstheticsPlugin.Log?.LogInfo("[Moodles] exported drawing template: " + path);
        }
        finally { UnityEngine.Object.Destroy(tex); }
    }

    // A game Sprite's texture region, copied out on the CPU (atlas sprites are
    // packed; EncodeToPNG would need an isReadable upload).
    private static Texture2D ExtractSpriteTexture(Sprite s)
    {
        Texture2D atlas = s.texture;
        if (atlas == null) return null;
        // The whole atlas is blitted into a temporary render target so it can be read back even
        // when the source texture is not readable.
        RenderTexture rt = RenderTexture.GetTemporary(atlas.width, atlas.height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture prev = RenderTexture.active;
        try
        {
            Graphics.Blit(atlas, rt);
            RenderTexture.active = rt;
            Texture2D full = new Texture2D(atlas.width, atlas.height, TextureFormat.RGBA32, false);
            full.ReadPixels(new Rect(0f, 0f, atlas.width, atlas.height), 0, 0);
            full.Apply();
            // textureRect is the sprite's region inside the atlas. Its float fields are truncated
            // to whole pixels for the copy.
            Rect r = s.textureRect;
            Texture2D cut = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
            cut.SetPixels(full.GetPixels((int)r.x, (int)r.y, (int)r.width, (int)r.height));
            cut.Apply();
            // Only the full-atlas copy is destroyed. The cut texture is handed to the caller, who
            // must destroy it.
            UnityEngine.Object.Destroy(full);
            return cut;
        }
        finally
        {
            // The previous active target is restored before releasing, so later rendering is not
            // left pointing at a released texture.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    private static void LoadSprites(MoodleManager manager)
    {
        _loadAttempted = true;
        // These defaults apply when the vanilla "wet" icon is absent. Otherwise the size is the
        // larger side of that icon's rect, for example 20 for a 20×16 icon.
        float basePpu = 100f, baseSize = 20f;
        Sprite vanilla;
        if (manager.icons.TryGetValue("wet", out vanilla) && vanilla != null)
        {
            basePpu = vanilla.pixelsPerUnit;
            baseSize = Mathf.Max(vanilla.rect.width, vanilla.rect.height);
        }
        _armSprite = LoadPng(ArmPngPath, basePpu, baseSize);
        _legSprite = LoadPng(LegPngPath, basePpu, baseSize);
        _muscleSprite = LoadPng(MusclePngPath, basePpu, baseSize);
        _fleshSprite = LoadPng(FleshPngPath, basePpu, baseSize);
        _tempSprite = LoadPng(TempPngPath, basePpu, baseSize);
        _deusActiveSprite = LoadPng(DeusActivePngPath, basePpu, baseSize);
        _deusHollowSprite = LoadPng(DeusHollowPngPath, basePpu, baseSize);
        _prionEarlySprite = LoadPng(PrionEarlyPngPath, basePpu, baseSize);
        _prionMediumSprite = LoadPng(PrionMediumPngPath, basePpu, baseSize);
        _prionLateSprite = LoadPng(PrionLatePngPath, basePpu, baseSize);
        ProstheticsPlugin.Log?.LogInfo(string.Format(
            "[Moodles] icon sprites loaded: wetArm={0} wetLeg={1} muscleArm={2} decayingFlesh={3} temp_unstable={4} deus_active={5} deus_hollow={6} (vanilla fallback when false)",
            _armSprite != null, _legSprite != null, _muscleSprite != null, _fleshSprite != null, _tempSprite != null,
            _deusActiveSprite != null, _deusHollowSprite != null));
    }

    // Keeps each PNG's on-screen size equal to the vanilla icon: drawings larger than the
    // vanilla icon get a higher pixels-per-unit and bilinear filtering, the others stay
    // point-filtered at the vanilla pixels-per-unit.
    private static Sprite LoadPng(string path, float basePpu, float baseSize)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // The 2×2 size is only a placeholder. LoadImage replaces it with the PNG's own
            // dimensions.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!tex.LoadImage(File.ReadAllBytes(path)))
            {
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            // Worked example with baseSize 20 and basePpu 100: a 64×64 PNG gives scale 3.2, so it
            // uses bilinear filtering at 320 ppu and shows at 0.2 units, the vanilla size. A 16×16
            // PNG gives scale 0.8, so it stays point-filtered at 100 ppu and shows smaller, at
            // 0.16 units. Max(baseSize, 1) prevents division by zero.
            float scale = Mathf.Max(tex.width, tex.height) / Mathf.Max(baseSize, 1f);
            // The 1.01 margin keeps a PNG exactly the vanilla size (scale 1) point-filtered.
            tex.filterMode = scale > 1.01f ? FilterMode.Bilinear : FilterMode.Point;
            float ppu = basePpu * Mathf.Max(scale, 1f);
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu);
        }
        catch (Exception ex)
        {
            ProstheticsPlugin.Log?.LogWarning("[Moodles] failed loading " + path + ": " + ex.Message);
            return null;
        }
    }
}
