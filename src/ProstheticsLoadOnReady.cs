/*
 * Restores prosthetic limbs, bio-original augments, torso augment slots, prosthetic eyes, the
 * brain chip and the scanned registry onto a Body after a load. Saved lines come by three routes:
 * a per-body stash filled by Stash, a per-pid dictionary filled by CacheAllMpData, and sidecar
 * files in Application.persistentDataPath that are read and then deleted. TryLoad is the per-spawn
 * entry point and tries them in that order, with the sidecar route gated by Pending and limited to
 * the local camera body. The Apply*Lines helpers parse colon-, pipe- or comma-separated text and
 * attach components; ApplyMpHost also pushes the result through GallanixMPBridge. ResetMpData
 * clears all of the shared static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// Restores prosthetic state. One entry point, one question: is this an MP
/// session? If yes, rebuild via entity creates; if no, write the save spot
/// singleplayer reads.
internal static class ProstheticsLoadOnReady {

    /// <summary>
    /// Gate for the sidecar route at the end of TryLoad; it is cleared as soon as the local body
    /// takes either its stash or its sidecars, so one arming yields at most one read.
    /// </summary>
    public static bool Pending = false;
    public static bool LoadingSave = false;

    /// <summary>
    /// Keyed by Body reference; a second Stash for the same body overwrites the first, and an entry
    /// is removed only once it has actually been applied.
    /// </summary>
    private static readonly Dictionary<Body, Saved> _stash = new Dictionary<Body, Saved>();

    /// <summary>
    /// Keyed by player id. Null disables the multiplayer-server branch of TryLoad, while an empty
    /// dictionary keeps that mode on but matches nothing; entries are removed as they are applied,
    /// so each pid is restored at most once.
    /// </summary>
    private static Dictionary<string, (string[] limbs, string[] eyes, string[] chip)> _mpAllData;
    /// <summary>
    /// Bodies that have already taken a multiplayer restore; TryLoad skips the pid lookup for these
    /// on later calls.
    /// </summary>
    private static Dictionary<Body, bool> _mpApplied;
    /// <summary>
    /// Bodies already written to the diagnostic log; reset to null whenever fresh data is cached,
    /// so each body is logged once per cache.
    /// </summary>
    private static Dictionary<Body, bool> _mpDiagLogged;
    /// <summary>
    /// Scan lines waiting for the next TryLoad, whichever body that call is for.
    /// </summary>
    private static string[] _stashedScans;

    private struct Saved {
        public string[] limbs;
        public string[] eyes;
        public string[] chip;
    }

    /// <summary>
    /// The bridge fills a fresh dictionary. It replaces the cache when non-empty, or when nothing
    /// is cached yet, so the first call always leaves a non-null dictionary. Example: an empty
    /// first result gives _mpAllData = {}, which turns on the server check in TryLoad while the
    /// Count &gt; 0 test still fails.
    /// </summary>
    public static void CacheAllMpData() {
        var data = new Dictionary<string, (string[], string[], string[])>();
        GallanixMPBridge.CacheAllMpSaveData(data);
        if (data.Count > 0) {
            _mpAllData = data;
            _mpApplied ??= new();
            _mpDiagLogged = null;
        }
        else if (_mpAllData == null) {
            _mpAllData = data;
            _mpApplied ??= new();
            _mpDiagLogged = null;
        }
        /* else: empty result → keep the cached _mpAllData, so the fresh MP
           session still picks up prosthetics on respawn. */
    }

    /// <summary>
    /// Clears the singleplayer stash and stashed scans as well as the multiplayer caches.
    /// </summary>
    public static void ResetMpData() {
        _mpAllData = null;
        _mpApplied = null;
        _mpDiagLogged = null;
        _stash.Clear();
        _stashedScans = null;
    }

    // Modded hosted-save bootstrap: rebuild now instead of lazy death-trigger.
    public static void Stash(Body body, string[] limbs, string[] eyes, string[] chip) {
        // Only the references are stored; the arrays are read later, when TryApplyStash runs.
        if (body == null) return;
        _stash[body] = new Saved { limbs = limbs, eyes = eyes, chip = chip };
    }

    /// <summary>
    /// Returns true whenever the body has a stash entry, including when applying is deferred, so
    /// TryLoad stops instead of falling through to the pid or sidecar routes. Example: on a running
    /// server with GetPlayerPid returning null, the entry stays and the next TryLoad retries it.
    /// </summary>
    private static bool TryApplyStash(Body body) {
        if (!_stash.TryGetValue(body, out var s)) return false;

        // Multiplayer handling needs all three: the plugin flag, the server role and a running net
        // session.
        bool mp = ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsServer()
                  && GallanixMPBridge.NetSessionRunning();
        string pid = null;
        if (mp) {
            pid = GallanixMPBridge.GetPlayerPid(body);
            if (pid == null) return true; // server mirror not up yet — retry, keep stash
        }
        // Removed only after the pid is known, so a deferred attempt keeps its data.
        _stash.Remove(body);

        if (mp) {
            // Marking the body and dropping its pid record stops TryLoad's pid branch from
            // applying cached data on top of this stash.
            _mpApplied ??= new();
            _mpApplied[body] = true;
            _mpAllData?.Remove(pid);
            ApplyMpHost(body, s.limbs, s.eyes, s.chip);
            ProstheticsPlugin.Log?.LogInfo("[ModSave] applied for pid=" + pid
                + " body=" + body.name);
        }
        else {
            // Pending is cleared only for the local camera body, so its sidecar files are not
            // applied after its stash.
            if (body == PlayerCamera.main?.body) Pending = false;
            ApplySp(body, s.limbs, s.eyes, s.chip);
            ProstheticsPlugin.Log?.LogInfo($"[ModSave] applied to {body.name}:"
                + $" {s.limbs.Length} limb lines, {s.eyes.Length} eye lines,"
                + $" chip={s.chip.Length > 0}");
        }
        return true;
    }

    /// <summary>
    /// Runs the same apply passes as ApplySp except RelicSummon and NativeProstheticRebuild, then
    /// sends the resulting state per limb, eyes, chip, hook mods, augments, torso and bio slots.
    /// </summary>
    private static void ApplyMpHost(Body body, string[] limbs, string[] eyes,
                                    string[] chip) {
        ApplyLimbLines(body, limbs);
        RestoreGrapplingHooks(body, limbs);
        ApplyBioLines(body, limbs);
        ApplyTorsoLines(body, limbs);
        DeusEstMachina.ApplyLoadLines(body, limbs);
        PrionSave.ApplyLoadLines(body, limbs);
        PandoraVision.ApplyLoadLines(body, limbs);
        ApplyEyeLines(body, eyes);
        ApplyChipLines(body, chip);
        // Entity-create pass for everything Apply*Lines just set (data is set
        // directly on fields there).
        for (int i = 0; i < body.limbs.Length; i++) {
            var pl = body.limbs[i]?.GetComponent<ProstheticLimb>();
            if (pl == null || pl.rootLimb != body.limbs[i]) continue;
            GallanixMPBridge.SendApply(body, i, body.limbs[i].isArm, pl.kindId);
        }
        GallanixMPBridge.SendRestoreEyeState(body);
        GallanixMPBridge.SendRestoreChipState(body, chip);
        GallanixMPBridge.SendRestoreHookMod(body, limbs);
        GallanixMPBridge.SendRestoreAugments(body);
        GallanixMPBridge.SendTorsoState(body);
        // Bio-original augments: the plugin writes BioAugmentSlot rows, so the
        // wire has to be told about the slot state too.
        for (int i = 0; i < body.limbs.Length; i++) {
            var bs = body.limbs[i]?.GetComponent<BioAugmentSlot>();
            if (bs == null) continue;
            GallanixMPBridge.SendBioSlot(body, i, true, bs.modId, bs.condition,
                bs.batteryType, bs.batteryMax, bs.modActive);
        }
    }

    /// <summary>
    /// Limb lines come first because later passes depend on them: RestoreGrapplingHooks looks for
    /// the ProstheticLimb components added here, ApplyBioLines skips limbs that carry one, and
    /// ApplyTorsoLines returns early when UpTorso carries one.
    /// </summary>
    private static void ApplySp(Body body, string[] limbs, string[] eyes,
                                string[] chip) {
        ApplyLimbLines(body, limbs);
        RestoreGrapplingHooks(body, limbs);
        ApplyBioLines(body, limbs);
        ApplyTorsoLines(body, limbs);
        DeusEstMachina.ApplyLoadLines(body, limbs);
        PrionSave.ApplyLoadLines(body, limbs);
        PandoraVision.ApplyLoadLines(body, limbs);
        RelicSummon.ApplyLoadLines(body, limbs);
        NativeProstheticRebuild.Run(body);
        ApplyEyeLines(body, eyes);
        ApplyChipLines(body, chip);
    }

    /// Re-apply a saved scanned/insight list to the registry.
    public static void ApplyScanLines(IEnumerable<string> scanLines) {
        foreach (var raw in scanLines) {
            string line = raw?.Trim();
            if (string.IsNullOrEmpty(line)) continue;
            if (line[0] == '*') { if (line.Length > 1) ScannedRegistry.AddInsight(line.Substring(1)); }
            else ScannedRegistry.Add(line);
        }
    }

    // ModSave stashes the owned scan entries and they are applied at the
    // next load.
    public static void StashScans(string[] lines) => _stashedScans = lines;

    /* ---- SP: called from PlayerOnSpawnPostfix ------------------------------ */
    public static void TryLoad(Body body) {
        // Scans first — independent of the prosthetic stash/sidecar gates below.
        if (_stashedScans != null) {
            // Cleared before applying, so these lines are applied once even though TryLoad may
            // return early further down.
            var stashedScans = _stashedScans;
            _stashedScans = null;
            ApplyScanLines(stashedScans);
            ProstheticsPlugin.Log?.LogInfo($"[ModSave] scans applied: {ScannedRegistry.Count}");
        }
        // Stashed saves apply to any body, no PlayerCamera.main gate.
        if (_stash.Count > 0 && TryApplyStash(body)) return;

        // Server mode needs a non-null cache, though the cache may be empty.
        bool gallanixMpServer = ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsServer() && _mpAllData != null;

        // DIAGNOSTIC: log once per body when TryLoad runs in MP-server mode.
        if (gallanixMpServer && (_mpDiagLogged == null || !_mpDiagLogged.ContainsKey(body))) {
            _mpDiagLogged ??= new();
            _mpDiagLogged[body] = true;
            string pid = GallanixMPBridge.GetPlayerPid(body);
            string keys = _mpAllData != null && _mpAllData.Count > 0
                ? string.Join(",", new List<string>(_mpAllData.Keys))
                : "(empty)";
            ProstheticsPlugin.Log?.LogInfo("[MPSave] TryLoad body=" + body.name
                + " pid=" + (pid ?? "null") + " "
                + $"dataCount={_mpAllData?.Count ?? 0} keys={keys}");
        }

        // Multi-player: match body to save record by player ID (pid).
        // _mpAllData is keyed {pid → (limbs, eyes, chip)}.
        if (gallanixMpServer && _mpAllData.Count > 0
            && (_mpApplied == null || !_mpApplied.ContainsKey(body))) {
            string pid = GallanixMPBridge.GetPlayerPid(body);
            // Returning before the body is marked means the next TryLoad asks for the pid again.
            if (pid == null) return; // player not initialized yet — retry, keep blob
            // Marked before the lookup, so a pid with no record is not searched again for this
            // body.
            if (_mpApplied != null) _mpApplied[body] = true;
            if (_mpAllData.TryGetValue(pid, out var saved)) {
                _mpAllData.Remove(pid);
                ApplyMpHost(body, saved.limbs, saved.eyes, saved.chip);
                ProstheticsPlugin.Log?.LogInfo("[MPSave] legacy sidecars applied for pid="
                    + pid + " body=" + body.name);
            }
            // Returns whether or not a record matched, so a body with a pid never reads local
            // sidecars in this call.
            return;
        }
        else if (!Pending) return;

        ProstheticsPlugin.Log?.LogInfo($"trying to load {body}");
        // No camera body means nothing loads and Pending stays set for a later call.
        Body local = PlayerCamera.main?.body;
        if (local == null) return;
        // Only the local player's body loads the sidecars.
        if (body != local) return;
        // Cleared before reading, so a failed read is not retried on the next spawn.
        Pending = false;

        string dir      = Application.persistentDataPath;
        // Each file is deleted once read, so every sidecar is applied at most once; a missing file
        // yields an empty array, which every apply pass handles.
        string[] limbs  = ReadAndDelete(Path.Combine(dir, "prosthetics.sv"));
        string[] eyes   = ReadAndDelete(Path.Combine(dir, "prosthetic_eyes.sv"));
        string[] chip   = ReadAndDelete(Path.Combine(dir, "brainchip.sv"));
        ProstheticsPlugin.Log?.LogInfo(
            $"ProstheticsLoad: legacy sidecars {limbs.Length} limb / {eyes.Length} eye / {chip.Length} chip lines");

        ApplySp(body, limbs, eyes, chip);

        // When ModSave has already restored scans for this load, scanned.sv is neither applied nor
        // deleted.
        if (ModSave.ScansRestoredThisLoad) return;

        // Scanned registry is always restored (cross-session).
        string[] scans = ReadAndDelete(Path.Combine(dir, "scanned.sv"));
        if (scans.Length > 0) {
            ApplyScanLines(scans);
            ProstheticsPlugin.Log?.LogInfo($"ScannedLoad: restored {ScannedRegistry.Count} scanned ids");
        }
    }

    /* ---- sidecar I/O ------------------------------------------------------- */
    /// Read + delete a modded-save sidecar; empty if absent.
    private static string[] ReadAndDelete(string path) {
        // A missing file gives an empty array. Any exception, including one thrown by Delete after
        // a successful read, is logged and also returns an empty array, discarding the lines
        // already read.
        if (!File.Exists(path)) return Array.Empty<string>();
        try {
            var lines = File.ReadAllLines(path);
            File.Delete(path);
            return lines;
        }
        catch (Exception e) {
            ProstheticsPlugin.Log?.LogError(
                $"ProstheticsLoad: read {Path.GetFileName(path)} failed: {e.Message}");
            return Array.Empty<string>();
        }
    }

    /* ---- apply: limbs ------------------------------------------------------ */
    private static void ApplyLimbLines(Body body, string[] lines) {
        // Field layout by colon:
        // idx:rootIdx:kind:mod0:cond0:batT0:batM0:mod1:cond1:batT1:batM1:active0:active1. Reading
        // stops at the first line beginning with "--", where the --BIO-- and --TORSO-- trailers
        // start.
        if (body?.limbs == null) return;
        int applied = 0;
        foreach (var line in lines) {
            if (line != null && line.TrimStart().StartsWith("--")) break;
            var parts = line.Trim().Split(':');
            // A line needs at least the limb index and the root index; both must be in range for
            // body.limbs or the line is skipped.
            if (parts.Length < 2) continue;
            if (!int.TryParse(parts[0], out int idx) || !int.TryParse(parts[1], out int rootIdx)) continue;
            if (idx < 0 || idx >= body.limbs.Length) continue;
            if (rootIdx < 0 || rootIdx >= body.limbs.Length) continue;
            // A missing or empty third field falls back to "scrap". Example: "2:2" converts limb 2
            // as its own root with kind "scrap".
            string kind = (parts.Length >= 3 && !string.IsNullOrEmpty(parts[2])) ? parts[2] : "scrap";
            Limb limb = body.limbs[idx];
            if (limb == null || limb.GetComponent<ProstheticLimb>() != null) continue; // vanilla, or already converted

            var p = limb.gameObject.AddComponent<ProstheticLimb>(); // BEFORE SetRoot: getter keys off the marker
            p.rootLimb = body.limbs[rootIdx];
            p.kindId = kind;
            // Sizes modSlots before the slot writes below; a length of at least 2 is what enables
            // the second slot's columns 7 to 10 and 12.
            p.EnsureModSlotCount();
            // slot 0 load + opt-in slot 1 (additional-mod-slots) load:
            // modId[|condition|battType|batteryMax|active].
            if (parts.Length >= 4 && !string.IsNullOrEmpty(parts[3])) p.modSlots[0] = parts[3];
            if (parts.Length >= 8 && p.modSlots.Length >= 2
                && !string.IsNullOrEmpty(parts[7])) p.modSlots[1] = parts[7];
            // Packs the limb and its fields into a tuple so LoadSlotLine can read both; slot 0
            // reads columns 4, 5, 6 and 11, slot 1 reads 8, 9, 10 and 12.
            var slotCtx = (p, parts);
            LoadSlotLine(0, 4, 5, 6, 11, ref slotCtx);
            if (p.modSlots.Length >= 2) LoadSlotLine(1, 8, 9, 10, 12, ref slotCtx);
            // SteadyHand visual overlay.
            if (p.HasMod("augment_steadyhand")) SteadyHandArmOverlay.Apply(limb);
            // Powergrip: re-attach the visual overlays.
            if (p.HasMod("augment_powergrip")) {
                PowergripArmOverlay.Apply(limb);
                PowergripDownArmOverlay.Apply(limb);
            }
            // Chip-parity arms: hacking visual + power-steps leg visual.
            if (p.HasMod("augment_hacking")) HackingArmOverlay.Apply(limb);
            if (p.HasMod("augment_powersteps")) PowerstepsThighOverlay.Apply(limb);
            if (p.HasMod("augment_treadmill")) TreadmillThighOverlay.Apply(limb);
            // Copper head decloaks body
            if (limb.isHead && kind == "copper" && limb.body != null)
                limb.body.disfigured = false;
            applied++;
        }
        ProstheticsPlugin.Log?.LogInfo($"ProstheticsLoad: applied {applied} limb entries");
    }

    /* ---- restore grappling_hook state on prosthetic limbs --------------- */
    private static void RestoreGrapplingHooks(Body body, string[] limbLines) {
        // Two passes: the first collects a saved hook's condition and battery per limb index from
        // the lines, the second spawns a hook item for every root prosthetic limb whose mods
        // include grapplinghook.
        if (body?.limbs == null) return;
        var hookData = new Dictionary<int, (float cond, string batType, float batMax)>();
        foreach (var line in limbLines) {
            if (line != null && line.TrimStart().StartsWith("--")) break;
            var f = line.Trim().Split(':');
            if (f.Length < 5) continue;
            if (!int.TryParse(f[0], out int idx)) continue;
            int condCol = -1, batTCol = -1, batMCol = -1;
            // Slot 0 (field 3) uses columns 4 to 6. Slot 1 (field 7) uses columns 8 to 10, but a
            // line of exactly 8 fields takes only the condition, from column 4, and no battery.
            if (f[3] == "grapplinghook") { condCol = 4; batTCol = 5; batMCol = 6; }
            else if (f.Length >= 8 && f[7] == "grapplinghook") {
                // ext slot: col 8 cond, col 9 battT, col 10 battM
                if (f.Length > 8) { condCol = 8; batTCol = 9; batMCol = 10; }
                else { condCol = 4; batTCol = -1; batMCol = -1; }
            }
            if (condCol < 0) continue;
            float cond = 0f;
            // An unparsable condition becomes 0; batteryType and batteryMax default to "" and 0
            // when their columns are absent.
            if (!float.TryParse(f[condCol], NumberStyles.Float, CultureInfo.InvariantCulture, out cond)) cond = 0f;
            string batType = (batTCol >= 0 && f.Length > batTCol) ? f[batTCol] ?? "" : "";
            float batMax = 0f;
            if (batMCol >= 0 && f.Length > batMCol)
                float.TryParse(f[batMCol], NumberStyles.Float, CultureInfo.InvariantCulture, out batMax);
            hookData[idx] = (cond, batType, batMax);
        }
        // hookData is keyed by the index written in the line, so it matches here only when that
        // index is the root limb's own index.
        for (int i = 0; i < body.limbs.Length; i++) {
            var limb = body.limbs[i];
            if (limb == null) continue;
            var pl = limb.GetComponent<ProstheticLimb>();
            if (pl == null || pl.rootLimb != limb || !pl.HasMod("grapplinghook")) continue;

            int slot = pl.FindModSlot("grapplinghook");
            var go = ProstheticsSpawn.Create("grapplinghook",
                                             body.transform.position, 0f);
            if (go == null) continue;
            var item = go.GetComponent<Item>();
            if (item == null) continue;

            // Saved battery/condition overrides go on after Create.
            string batType = ""; float batMax = 0f;
            // Without a saved entry the item keeps its spawned values and the slot battery is set
            // to "" and 0 below. The item's battery is overwritten only when a battery type was
            // saved.
            if (hookData.TryGetValue(i, out var hd)) {
                if (item.battery != null && !string.IsNullOrEmpty(hd.batType)) {
                    item.battery.batteryType = hd.batType;
                    item.battery.maxCharge = hd.batMax;
                }
                item.condition = hd.cond;
                batType = hd.batType ?? ""; batMax = hd.batMax;
            }
            if (slot >= 0) { pl.SetModBatteryType(slot, batType); pl.SetModBatteryMax(slot, batMax); }
            // A single GrapplingHookArm lives on the body; it is fetched or added and then
            // initialised for each hook limb in turn.
            var hoc = body.GetComponent<GrapplingHookArm>() ??
                      body.gameObject.AddComponent<GrapplingHookArm>();
            hoc.Init(item, limb);
            // MP: SendHookMod carries init + cond + battery in one packet.
            if (ProstheticsPlugin.GallanixEnabled)
                GallanixMPBridge.SendHookMod(body, i, true, pl.GetModCondition(slot),
                                         batType, batMax);
        }
    }

    /* ---- apply: bio-original augments (modified vanilla limbs) ----------- */
    // Restores BioAugmentSlot rows from "--BIO--" trailer lines, plus the
    // overlays (BioImplantOverlay + the matching augment overlay).
    private static void ApplyBioLines(Body body, string[] lines) {
        // Trailer lines after "--BIO--" read
        // limbIdx:modId:condition:batteryType:batteryMax:active. Without the marker nothing
        // happens, and reading stops at the next "--" line, such as --TORSO--.
        if (body?.limbs == null || lines == null) return;
        int marker = -1;
        for (int i = 0; i < lines.Length; i++)
            if (lines[i] != null && lines[i].Trim() == "--BIO--") { marker = i; break; }
        if (marker < 0) return;
        int applied = 0;
        for (int i = marker + 1; i < lines.Length; i++) {
            if (lines[i] != null && lines[i].TrimStart().StartsWith("--")) break;
            var parts = lines[i].Trim().Split(':');
            // limbIdx : modId : condition : batteryType : batteryMax : active
            if (parts.Length < 6) continue;
            if (!int.TryParse(parts[0], out int idx)) continue;
            if (idx < 0 || idx >= body.limbs.Length) continue;
            Limb limb = body.limbs[idx];
            if (limb == null) continue;
            if (limb.GetComponent<ProstheticLimb>() != null) continue; // conversion piece isn't bio
            var bs = limb.GetComponent<BioAugmentSlot>() ?? limb.gameObject.AddComponent<BioAugmentSlot>();
            bs.modId = parts[1] ?? "";
            // Condition is clamped to 0..1, so "1.5" becomes 1; unparsable condition or batteryMax
            // text leaves the slot's existing value.
            if (float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float c))
                bs.condition = Mathf.Clamp01(c);
            bs.batteryType = parts[3] ?? "";
            if (float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float m))
                bs.batteryMax = m;
            // Only the exact text "1" counts as active.
            bs.modActive = parts[5] == "1";
            BioImplantOverlay.Apply(limb);
            BioAugmentOps.ApplyOverlayFor(bs.modId, limb);
            // A bio grappling hook is rebuilt from the slot's own values rather than from the
            // hookData of RestoreGrapplingHooks; with the plugin flag on, the spawned item is then
            // handed to SendDestroyItemAndUnregisterLocal.
            if (bs.modId == "grapplinghook") {
                var go = ProstheticsSpawn.Create("grapplinghook", body.transform.position, 0f);
                var item = go?.GetComponent<Item>();
                if (item != null) {
                    if (item.battery != null) {
                        item.battery.batteryType = bs.batteryType ?? "";
                        item.battery.maxCharge = bs.batteryMax;
                    }
                    item.condition = bs.condition;
                    var arm = body.GetComponent<GrapplingHookArm>()
                              ?? body.gameObject.AddComponent<GrapplingHookArm>();
                    arm.Init(item, limb);
                    if (ProstheticsPlugin.GallanixEnabled)
                        GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
                }
            }
            applied++;
        }
        ProstheticsPlugin.Log?.LogInfo($"BioAugmentLoad: applied {applied} bio slot entries");
    }

    /* ---- torso auxiliary augment slots ("--TORSO--" trailer) --------------- */
    // One line: "<opened>|<modId,energy,batT,batMax,charge,active>×3".
    // Deliberately AFTER the limb block in the file so a rewritten limbs file
    // can never drop it.
    private static void ApplyTorsoLines(Body body, string[] lines) {
        // The first line after "--TORSO--" holds the count of opened slots, then up to three comma
        // groups. Example: "5|a,0.5,b,100,1.2,1" gives opened = 3, slot 0 with energy 0.5,
        // batteryMax 100, charge 1 (clamped) and active true, while slots 1 and 2 keep their
        // values.
        if (body == null || lines == null) return;
        var torsoLimb = body.LimbByName("UpTorso");
        if (torsoLimb == null || torsoLimb.GetComponent<ProstheticLimb>() != null) return;
        int marker = -1;
        for (int i = 0; i < lines.Length; i++)
            if (lines[i] != null && lines[i].Trim() == "--TORSO--") { marker = i; break; }
        if (marker < 0 || marker + 1 >= lines.Length) return;
        var p = lines[marker + 1].Trim().Split('|');
        // An unparsable count, or one of zero or below, leaves the torso with no slots component
        // added.
        if (p.Length < 1 || !int.TryParse(p[0], out int opened) || opened <= 0) return;
        var slots = torsoLimb.GetComponent<TorsoAugmentSlots>()
                    ?? torsoLimb.gameObject.AddComponent<TorsoAugmentSlots>();
        slots.opened = Mathf.Clamp(opened, 0, 3);
        var inv = CultureInfo.InvariantCulture;
        for (int s = 0; s < 3; s++) {
            int idx = s + 1;
            if (idx >= p.Length) break;
            var f = p[idx].Split(',');
            // A group with fewer than six fields is skipped while later groups are still read.
            if (f.Length < 6) continue;
            slots.modId[s] = f[0] ?? "";
            if (float.TryParse(f[1], NumberStyles.Float, inv, out float e)) slots.energy[s] = Mathf.Clamp01(e);
            slots.batteryType[s] = f[2] ?? "";
            if (float.TryParse(f[3], NumberStyles.Float, inv, out float bm)) slots.batteryMax[s] = bm;
            if (float.TryParse(f[4], NumberStyles.Float, inv, out float bc)) slots.batteryCharge[s] = Mathf.Clamp01(bc);
            slots.active[s] = f[5] == "1";
        }
        // The cybernetics UI is rebuilt only if an instance exists.
        CyberneticsUIController.Instance?.RebuildContent();
        ProstheticsPlugin.Log?.LogInfo($"TorsoAugmentLoad: opened={slots.opened} filled={slots.FilledCount()}");
    }

    /* ---- apply: eyes ------------------------------------------------------- */
    private static void ApplyEyeLines(Body body, string[] lines) {
        // Line layout: idx|socket0|socket1|flashlight[|vision], where each socket is
        // installed,batteryType,maxCharge,condition. Only head limbs are used, and an existing
        // ProstheticEye is reused.
        if (body?.limbs == null) return;
        foreach (var line in lines) {
            var parts = line.Split('|');
            if (parts.Length < 4) continue;
            if (!int.TryParse(parts[0], out int idx)) continue;
            if (idx < 0 || idx >= body.limbs.Length) continue;
            Limb limb = body.limbs[idx];
            if (limb == null || !limb.isHead) continue;
            var eye = limb.GetComponent<ProstheticEye>() ?? limb.gameObject.AddComponent<ProstheticEye>();
            for (int si = 0; si < 2; si++) {
                var s = parts[1 + si].Split(',');
                if (s.Length < 4) continue;
                if (!int.TryParse(s[0], out int inst)) continue;
                // When parsing fails, TryParse sets the out value to 0, so maxCharge and condition
                // become 0 rather than keeping their old values.
                float.TryParse(s[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float mx);
                float.TryParse(s[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float cond);
                eye.sockets[si].installed = inst != 0;
                eye.sockets[si].batteryType = s[1] ?? "";
                eye.sockets[si].maxCharge = mx;
                eye.sockets[si].condition = cond;
            }
            // An unparsable flashlight field gives 0, which turns the flashlight mode off.
            int.TryParse(parts[3], out int flash);
            eye.flashlightMode = flash != 0;
            // restore native eyeGone/bothEyesGone (vision trauma).
            if (parts.Length >= 5 && int.TryParse(parts[4], out int vis))
                eye.biologicalMissing = Mathf.Clamp(vis, 0, 2);
            else // older save: derive from the body's vanilla flags
                eye.biologicalMissing = body.bothEyesGone ? 2 : (body.eyeGone ? 1 : 0);
            // Called only after the sockets, flashlight and missing-eye count are all set.
            eye.ApplyVisionFlags();
        }
    }

    /* ---- apply: brain chip ------------------------------------------------- */
    // Chip line: "<slot0>|<slot1>|<condition>|<screamerUses>|<surgeUses>|<relicInstalled>".
    public static void ApplyChipLines(Body body, string[] lines) {
        // Only the first line is read. Empty chip fields become "", and relicInstalled needs a
        // sixth field equal to "1".
        if (body == null || lines == null || lines.Length == 0) return;
        var chip = body.GetComponent<BrainChip>() ?? body.gameObject.AddComponent<BrainChip>();
        var f = lines[0].Trim().Split('|');
        for (int i = 0; i < 2 && i < f.Length; i++)
            chip.modSlots[i] = string.IsNullOrEmpty(f[i]) ? "" : f[i];
        chip.relicInstalled = f.Length > 5 && f[5] == "1";
        ProstheticsPlugin.Log?.LogInfo(
            $"BrainChipLoad: applied slots=[{string.Join(",", chip.modSlots)}] relic={chip.relicInstalled}");
        // Sandivistian: re-attach the watcher (and battery) without respawning the item.
        if (HasChip("neuromod_sandivistian", ref chip) && !ProstheticsPlugin.GallanixEnabled) {
            float cond = 1f;
            if (f.Length > 2 && f[2] != "-1" && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float c))
                cond = Mathf.Clamp01(c);
            var go = ProstheticsSpawn.Create("neuromod_sandivistian", body.transform.position, 0f);
            var o = go?.GetComponent<Item>();
            if (o != null) {
                o.condition = cond;
                var rend = o.GetComponent<SpriteRenderer>();
                if (rend != null) rend.enabled = false;
                var rb = o.GetComponent<Rigidbody2D>();
                if (rb != null) rb.simulated = false;
                o.transform.SetParent(body.transform);
                var w = body.GetComponent<SandivistianWatcher>() ?? body.gameObject.AddComponent<SandivistianWatcher>();
                w.Chip = o;
            }
        }
        // Sonic-screamer uses left: restore the banked uses onto the watcher.
        if (HasChip("neuromod_sonicscreamer", ref chip)) {
            // Uses default to 3 when the field is missing, "-1" or unparsable. Example: the field
            // "-1" restores 3 uses, "2" restores 2.
            int uses = 3;
            if (f.Length > 3 && f[3] != "-1" && int.TryParse(f[3], out int s)) uses = s;
            SonicScreamerMod.RestoreUses(body, uses);
        }
        // Adrenaline-surge uses left: same restore.
        if (HasChip("neuromod_adrenalinesurge", ref chip)) {
            // Same rule with a default of 1 use, read from the fifth field.
            int uses = 1;
            if (f.Length > 4 && f[4] != "-1" && int.TryParse(f[4], out int u)) uses = u;
            AdrenalineSurgeMod.RestoreUses(body, uses);
        }
    }

    /// <summary>
    /// An empty slot is skipped. Condition is clamped to 0..1. Battery columns are read only for
    /// the listed mod ids, and the active flag only for powergrip, powersteps and treadmill with a
    /// non-empty column. Example for slot 0: "3:3:k:augment_powergrip:0.7:t:50:::::1" sets
    /// condition 0.7, battery type t, max 50 and active true.
    /// </summary>
    private static void LoadSlotLine(int slot, int condCol, int batTCol, int batMCol, int activeCol,
                                     ref (ProstheticLimb p, string[] parts) c) {
        if (string.IsNullOrEmpty(c.p.modSlots[slot])) return;
        if (c.parts.Length > condCol && float.TryParse(c.parts[condCol], NumberStyles.Float, CultureInfo.InvariantCulture, out float cond))
            c.p.SetModCondition(slot, Mathf.Clamp01(cond));
        // grapplinghook carries its battery — its spawn needs the battery spec
        // or it comes back full.
        if (c.p.modSlots[slot] == "augment_steadyhand" || c.p.modSlots[slot] == "augment_powergrip"
            || c.p.modSlots[slot] == "augment_hacking" || c.p.modSlots[slot] == "augment_powersteps"
            || c.p.modSlots[slot] == "augment_treadmill"
            || c.p.modSlots[slot] == "grapplinghook")
        {
            if (c.parts.Length > batTCol) c.p.SetModBatteryType(slot, c.parts[batTCol] ?? "");
            if (c.parts.Length > batMCol && float.TryParse(c.parts[batMCol], NumberStyles.Float, CultureInfo.InvariantCulture, out float batmax))
                c.p.SetModBatteryMax(slot, batmax);
        }
        if ((c.p.modSlots[slot] == "augment_powergrip"
             || c.p.modSlots[slot] == "augment_powersteps"
             || c.p.modSlots[slot] == "augment_treadmill") // +3 = active; absent on
            && c.parts.Length > activeCol && !string.IsNullOrEmpty(c.parts[activeCol])) // pre-wearout lines
            c.p.SetModActive(slot, c.parts[activeCol] == "1");
    }

    /// <summary>
    /// Matches the id in either chip slot; chip is passed by reference but never reassigned.
    /// </summary>
    private static bool HasChip(string id, ref BrainChip chip)
        => chip.modSlots[0] == id || chip.modSlots[1] == id;
}
