using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using CUCoreLib.Registries;
using CUCoreLib.Saving;
using Newtonsoft.Json.Linq;
using UnityEngine;

// Stores the mod's state inside the game's save through CUCoreLib's save registry.
//
//   Body provider "valsarel.prosthetics.body" holds a JSON payload for each body:
//       { "limbs": [...], "eyes": [...], "chip": [...] }
//   The lines come from ProstheticsSavePatch.Build. On restore they are handed to
//   ProstheticsLoadOnReady.Stash for that body.
//
//   Global provider "valsarel.prosthetics.scanned" holds the list of scanned ids.

internal static class ModSave
{
    private const string BodyKey = "valsarel.prosthetics.body";
    private const string ScanKey = "valsarel.prosthetics.scanned";

    /// <summary>
    /// Set to true as soon as a scanned-id restore runs inside a save load, even when that payload
    /// holds no ids.
    /// </summary>
    public static bool ScansRestoredThisLoad;

    /// <summary>
    /// Stays false when Register throws, and the log then reports that sidecar files are used
    /// instead.
    /// </summary>
    public static bool Available { get; private set; }

    public static void Init()
    {
        try
        {
            // Registration runs before Available is set, so a failure leaves Available false.
            Register();
            Available = true;
        }
        catch (Exception e)
        {
            ProstheticsPlugin.Log?.LogWarning(
                $"[ModSave] CUCoreLib SaveRegistry unavailable ({e.GetType().Name}: {e.Message}) — falling back to sidecar files");
        }

        ProstheticsPlugin.Log?.LogInfo($"[ModSave] save.sv payload: {(Available ? "on" : "OFF (sidecars)")}");
    }

    // Kept out of line so that a missing CUCoreLib type fails inside the try in Init.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Register()
    {
        SaveRegistry.RegisterBodyProvider(BodyKey, new BodyProvider());
        SaveRegistry.RegisterGlobalProvider(ScanKey, new ScanProvider());
    }

    // A restore is only honoured while a save load is in progress.
    private static bool InLoad(string what)
    {
        // A load depth above zero means a save load is in progress, however deeply loads are
        // nested.
        if (ProstheticsLoadArmPatch.LoadDepth > 0) return true;
        ProstheticsPlugin.Log?.LogInfo($"[ModSave] ignored a {what} restore outside a save load (QoL inventory snapshot?)");
        return false;
    }

    private static bool InTutorial =>
        WorldGeneration.world != null
        && WorldGeneration.world.biomeOverride == WorldGeneration.OverrideSceneType.TutorialSmall;

    // --- payload <-> line arrays ---
    private static JArray ToArray(IEnumerable<string> lines) =>
        new JArray(lines.Cast<object>().ToArray());

    private static string[] FromArray(JToken token)
    {
        JArray a = token as JArray;
        // A missing or non-array token gives an empty array. Null elements become "", so the line
        // count is kept.
        return a == null ? Array.Empty<string>() : a.Select(t => (string)t ?? "").ToArray();
    }

    // ---- body provider ----
    private sealed class BodyProvider : IBodySaveProvider
    {
        public int GetVersion() => 1;

        public JToken Capture(Body body)
        {
            // A null body or the small tutorial world saves an empty object. On restore each key
            // then reads as an empty array.
            if (body == null || InTutorial) return new JObject();

            List<string> limbs, eyes;
            string chip;
            ProstheticsSavePatch.Build(body, out limbs, out eyes, out chip);

            JObject payload = new JObject();
            payload["limbs"] = ToArray(limbs);
            payload["eyes"]  = ToArray(eyes);
            // Chip is a single line, saved as a one-element array or as an empty one when null, so
            // all three keys have the same array shape.
            payload["chip"]  = ToArray(chip != null ? new[] { chip } : Array.Empty<string>());
            return payload;
        }

        public void Restore(Body body, JToken payload, int version, SaveRestoreContext context)
        {
            // Restores outside a load are dropped without stashing anything.
            if (body == null || !InLoad("body")) return;

            // A payload that is not an object makes o null, so Stash gets three empty arrays.
            JObject o = payload as JObject;
            string[] limbs = FromArray(o?["limbs"]);
            string[] eyes  = FromArray(o?["eyes"]);
            string[] chip  = FromArray(o?["chip"]);

            ProstheticsLoadOnReady.Stash(body, limbs, eyes, chip);

            ProstheticsPlugin.Log?.LogInfo(
                $"[ModSave] restored payload for {body.name}: {limbs.Length} limb / {eyes.Length} eye / {chip.Length} chip lines");
        }
    }

    // ---- global provider ----
    private sealed class ScanProvider : ICustomSaveProvider
    {
        public int GetVersion() => 1;

        /// <summary>
        /// The tutorial world saves an empty list of scanned ids.
        /// </summary>
        public JToken Capture() =>
            ModSave.InTutorial ? new JArray() : ModSave.ToArray(ProstheticsSavePatch.ScanLines());

        public void Restore(JToken payload, int version, SaveRestoreContext context)
        {
            if (!ModSave.InLoad("scan")) return;
            // The flag is set before parsing, so a missing or empty payload still counts as
            // restored.
            ModSave.ScansRestoredThisLoad = true;
            string[] ids = FromArray(payload);
            ProstheticsLoadOnReady.StashScans(ids);
            ProstheticsPlugin.Log?.LogInfo($"[ModSave] scan payload restored: {ids.Length} ids");
        }
    }
}

// Removes the old per-body sidecar files and, when asked, the global scanned-ids file.
internal static class LegacySidecars
{
    /// <summary>
    /// These file names are looked for in each body's own directory.
    /// </summary>
    private static readonly string[] BodyFiles = { "prosthetics.sv", "prosthetic_eyes.sv", "brainchip.sv" };

    public static void DeleteFor(string bodyDir, bool includeScans)
    {
        foreach (string f in BodyFiles) TryDelete(Path.Combine(bodyDir, f));
        // The scanned-ids file is shared across bodies in persistentDataPath, so it is deleted
        // only when includeScans is true.
        if (includeScans) TryDelete(Path.Combine(Application.persistentDataPath, "scanned.sv"));
    }

    private static void TryDelete(string path)
    {
        // A failed delete is logged and skipped, so the remaining files are still tried.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) { ProstheticsPlugin.Log?.LogWarning($"[ModSave] could not delete legacy {path}: {e.Message}"); }
    }
}
