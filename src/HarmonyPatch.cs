/*
 * Harmony patches that keep self-harm coroutines off prosthetic limbs and carry prosthetic state
 * alongside the game's own saves. SaveSystem.SaveGame's postfix reads the player body through
 * Build and writes the prosthetic, eye, brain-chip and scan sidecars, then hands the save
 * directory to QoLSlotMirror. QoLSlotMirror keeps per-slot copies of those files when the QoL save
 * menu's DoSave, DoLoad and DoDelete are patched. It shares ActiveSlot and a pending-load index
 * between its postfixes and a sceneLoaded handler. A slot load only queues the index, and the copy
 * back to the master files happens on the next scene load. TryLoadGame's prefix tracks nesting
 * depth and raises the ProstheticsLoadOnReady flags before the body is deserialised.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Transpiler helper: replaces `ldfld dismembered` in MoveNext methods with a call
/// to ShouldSkipLimb, which returns true when the limb is dismembered OR has a
/// ProstheticLimb component (so SelfHarm damages actual capacity, not replacements).
/// </summary>
internal static class SelfHarmProstheticHelper {
	/// <summary>
	/// Consumes the Limb reference that ldfld would have popped and pushes a bool, so the
	/// evaluation stack looks the same to the following instructions. It must stay public and
	/// static because ReplaceDismemberedCheck looks it up with exactly those binding flags.
	/// </summary>
	public static bool ShouldSkipLimb(Limb limb)
		=> limb.dismembered || limb.GetComponent<ProstheticLimb>() != null;

	/// <summary>
	/// Copies the instruction stream into a list and swaps every matching ldfld, not just the
	/// first. The list is returned whether or not anything changed.
	/// </summary>
	public static IEnumerable<CodeInstruction> ReplaceDismemberedCheck(
			IEnumerable<CodeInstruction> instructions) {
		var list      = new List<CodeInstruction>(instructions);
		// GetField with no flags finds only a public field. If it returns null, the equality test
		// below never matches and the warning path is taken.
		var dismField = typeof(Limb).GetField("dismembered");
		var skipMethod = typeof(SelfHarmProstheticHelper)
			.GetMethod(nameof(ShouldSkipLimb), BindingFlags.Public | BindingFlags.Static);

		bool replaced = false;
		for (int i = 0; i < list.Count; i++) {
			// Only a plain ldfld whose operand is this exact FieldInfo matches; other loads of the
			// field, such as ldflda, are left as they are.
			if (list[i].opcode == OpCodes.Ldfld
					&& list[i].operand is FieldInfo fi
					&& fi == dismField) {
				// replace ldfld with a call taking the same limb
				list[i] = new CodeInstruction(OpCodes.Call, skipMethod);
				replaced = true;
			}
		}

		// With no match, the method body is returned unchanged, so patching still succeeds and the
		// only trace is this warning.
		if (!replaced)
			ProstheticsPlugin.Log?.LogWarning(
				"SelfHarm: dismembered field not found  - prosthetics may be targeted");

		return list;
	}
}

// ── SelfHarm / Suicide MoveNext patches ───────────────────────────────────

[HarmonyPatch]
internal class SelfHarmSkipProstheticPatch {
	/// <summary>
	/// Resolves the iterator state machine nested in SelfHarmer under the name
	/// &lt;SelfHarm&gt;d__12; its MoveNext holds the coroutine body that the transpiler rewrites.
	/// </summary>
	static MethodBase TargetMethod() {
		var nested = typeof(SelfHarmer).GetNestedType(
			"<SelfHarm>d__12",
			BindingFlags.NonPublic | BindingFlags.Instance);
		// The null-conditional yields null when the nested type isn't found under that name.
		return nested?.GetMethod("MoveNext",
			BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
	}

	/// <summary>
	/// Shares the helper with the Suicide patch, so both coroutines apply the same skip rule.
	/// </summary>
	static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		=> SelfHarmProstheticHelper.ReplaceDismemberedCheck(instructions);
}

[HarmonyPatch]
internal class SuicideSkipProstheticPatch {
	/// <summary>
	/// Same lookup as the SelfHarm patch, but for the nested type &lt;Suicide&gt;d__11.
	/// </summary>
	static MethodBase TargetMethod() {
		var nested = typeof(SelfHarmer).GetNestedType(
			"<Suicide>d__11",
			BindingFlags.NonPublic | BindingFlags.Instance);
		return nested?.GetMethod("MoveNext",
			BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
	}

	static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		=> SelfHarmProstheticHelper.ReplaceDismemberedCheck(instructions);
}

// ── Save sidecar ──────────────────────────────────────────────────────────

/// <summary>
/// Postfix on SaveSystem.SaveGame writes the sidecar files:
///   prosthetics.sv      "index:rootIndex:kind:mod0:cond0:battery0:max0:mod1:cond1:battery1:max1:active0:active1"
///                       followed by the "--BIO--" and "--TORSO--" sections and other appended lines
///   prosthetic_eyes.sv  "index|socket0|socket1|flashlightMode|biologicalMissing"
///   brainchip.sv        "mod0|mod1|condition|uses|pulse|relicInstalled"
///   scanned.sv          one scanned id per line
/// where socketN = "installed,batteryType,maxCharge,condition"
/// </summary>
[HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveGame))]
internal class ProstheticsSavePatch {
	/// <summary>
	/// Any exception from sidecar writing is caught and logged here, so it never propagates out of
	/// the SaveGame call.
	/// </summary>
	static void Postfix() {
		try   { SaveSidecars(); }
		catch (System.Exception e) {
			ProstheticsPlugin.Log?.LogError(
				"[ProstheticsSave] FAILED — sidecars NOT written: " + e);
		}
	}

	/// <summary>
	/// Order matters: guard the body, skip the tutorial, pick the directory, and leave early when
	/// ModSave exists. Only then are the sidecars built and written, and the slot mirror runs last
	/// so it copies what was just written.
	/// </summary>
	static void SaveSidecars() {
		var body = PlayerCamera.main?.body;
		if (body?.limbs == null) {
			ProstheticsPlugin.Log?.LogWarning(
				"[ProstheticsSave] skipped: PlayerCamera.main.body/limbs is null");
			return;
		}
		// Tutorial world: don't persist anything.
		if (WorldGeneration.world != null &&
		    WorldGeneration.world.biomeOverride == WorldGeneration.OverrideSceneType.Tutorial) {
			ProstheticsPlugin.Log?.LogInfo("[ProstheticsSave] skipped: tutorial world");
			return;
		}

		// Server path in MP: write into the player's session save dir.
		string saveDir;
		// On an MP server each player gets their own directory; a null directory ends the save
		// here, so nothing is written or mirrored.
		if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsServer()) {
			saveDir = GallanixMPBridge.GetPlayerSaveDir(body, create: true);
			if (saveDir == null) return;
		} else {
			saveDir = Application.persistentDataPath;
		}

		// With ModSave available the legacy sidecars are not written; stale ones are deleted
		// everywhere except on an MP client.
		if (ModSave.Available) {
			// Single player gives DeleteFor(saveDir, true), an MP host gives DeleteFor(saveDir,
			// false), and a pure MP client deletes nothing. In every case the return skips Build
			// and the mirror.
			bool mpClient = ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.NetSessionRunning();
			if (!mpClient || GallanixMPBridge.IsServer()) {
				LegacySidecars.DeleteFor(saveDir, !mpClient);
			}
			return;
		}

		Build(body, out var lines, out var eyeLines, out var chipLine);

		string prostPath = System.IO.Path.Combine(saveDir, "prosthetics.sv");
		// An empty list deletes the old file rather than writing an empty one, so prosthetics from
		// an earlier save can't be read back.
		if (lines.Count == 0) {
			if (System.IO.File.Exists(prostPath)) System.IO.File.Delete(prostPath);
			ProstheticsPlugin.Log?.LogInfo("ProstheticsSave: 0 prosthetics");
		} else {
			System.IO.File.WriteAllLines(prostPath, lines);
			ProstheticsPlugin.Log?.LogInfo(
				$"ProstheticsSave: wrote {lines.Count} entries → {prostPath}");
		}

		string eyePath = System.IO.Path.Combine(saveDir, "prosthetic_eyes.sv");
		if (eyeLines.Count == 0) {
			if (System.IO.File.Exists(eyePath)) System.IO.File.Delete(eyePath);
		} else {
			System.IO.File.WriteAllLines(eyePath, eyeLines);
			ProstheticsPlugin.Log?.LogInfo(
				$"ProstheticEyeSave: wrote {eyeLines.Count} entries → {eyePath}");
		}

		string chipPath = System.IO.Path.Combine(saveDir, "brainchip.sv");
		// chipLine is null when there is no chip or the chip holds nothing, and then any old
		// brainchip.sv is removed.
		if (chipLine != null) {
			System.IO.File.WriteAllText(chipPath, chipLine);
			ProstheticsPlugin.Log?.LogInfo($"BrainChipSave: wrote '{chipLine}' → {chipPath}");
		} else {
			if (System.IO.File.Exists(chipPath)) System.IO.File.Delete(chipPath);
		}

		// scanned.sv: one id per line, '*'-prefixed = Vision Insight (see ScannedRegistry).
		string scanPath = System.IO.Path.Combine(Application.persistentDataPath, "scanned.sv");
		// Unlike the other three files, scanned.sv always goes to persistentDataPath, even when
		// saveDir is a per-player MP directory.
		var scanLines = ScanLines();
		if (scanLines.Count == 0) {
			if (System.IO.File.Exists(scanPath)) System.IO.File.Delete(scanPath);
		} else System.IO.File.WriteAllLines(scanPath, scanLines);

		// Runs only after all four files have been written or deleted, so the slot copy matches
		// this save.
		QoLSlotMirror.MirrorToActiveSlot(saveDir);
	}

	/// <summary>
	/// Insight ids get a leading '*', and the lines follow the enumeration order of
	/// ScannedRegistry.Ids.
	/// </summary>
	internal static List<string> ScanLines() {
		var lines = new List<string>();
		foreach (var id in ScannedRegistry.Ids)
			lines.Add(ScannedRegistry.IsInsight(id) ? "*" + id : id);
		return lines;
	}

	/// <summary>
	/// Fills all three outputs; with no body or limbs it returns empty lists and a null chip line.
	/// prosthetics.sv lines come in this order: one per prosthetic limb, then the --BIO-- section,
	/// then --TORSO--, then lines appended by four other features.
	/// </summary>
	internal static void Build(Body body, out List<string> lines, out List<string> eyeLines,
	                           out string chipLine) {
		lines    = new List<string>();
		eyeLines = new List<string>();
		chipLine = null;
		if (body?.limbs == null) return;

		for (int i = 0; i < body.limbs.Length; i++) {
			var p = body.limbs[i]?.GetComponent<ProstheticLimb>();
			if (p == null) continue;

			// IndexOf gives -1 when rootLimb is null or isn't in body.limbs, and -1 is then
			// written as the root segment.
			int rootIdx = System.Array.IndexOf(body.limbs, p.rootLimb);

			// With fewer than two mod slots, every slot-1 segment is written empty instead of
			// indexing past the array.
			bool hasMod2 = p.modSlots != null && p.modSlots.Length >= 2;
			string s1m      = hasMod2 ? p.modSlots[1] ?? "" : "";
			string s0cond   = sCond(0), s0btype = sBt(0), s0bmax = sBmax(0), s0act = sAct(0);
			string s1cond   = hasMod2 ? sCond(1) : "";
			string s1btype  = hasMod2 ? sBt(1) : "";
			string s1bmax   = hasMod2 ? sBmax(1) : "";
			// Worked example: limb 3 rooted at limb 2, kind "arm", and modSlots {"grapplinghook"}
			// with condition 0.75, battery "cell" and max 50. That produces
			// "3:2:arm:grapplinghook:0.7500:cell:50.00::::::", where the six trailing empty
			// segments are slot 1's four fields and both active flags.
			string s1act    = hasMod2 ? sAct(1) : "";

			// 13 segments: index, root, kind, slot 0 mod/cond/battery/max,
			// slot 1 mod/cond/battery/max, slot 0 active, slot 1 active.
			lines.Add(
				$"{i}:{rootIdx}:{p.kindId ?? ""}:{p.modSlots[0] ?? ""}:" +
				$"{s0cond}:" + $"{s0btype}:" + $"{s0bmax}:" +
				$"{s1m}:{s1cond}:{s1btype}:{s1bmax}:" +
				$"{s0act}:{s1act}");

			// ── Field extractors (return "" when slot is not accessory) ──────────

			string sCond(int sl) =>
				!string.IsNullOrEmpty(p.modSlots[sl]) &&
				(p.modSlots[sl] == "grapplinghook" ||
				 p.modSlots[sl] == "augment_steadyhand" ||
				 p.modSlots[sl] == "augment_powergrip" ||
				 p.modSlots[sl] == "augment_hacking" ||
				 p.modSlots[sl] == "augment_powersteps" ||
				 p.modSlots[sl] == "augment_treadmill")
				? p.GetModCondition(sl).ToString("F4",
					System.Globalization.CultureInfo.InvariantCulture)
				: "";

			// Uses the same six mod ids as sCond; any other or empty slot gives "". A new powered
			// mod has to be added to all three lists or its data is dropped. InvariantCulture
			// keeps '.' as the decimal mark, so numbers never add ':' or ',' clashes.
			string sBt(int sl) =>
				p.modSlots[sl] == "augment_steadyhand" ||
				p.modSlots[sl] == "augment_powergrip" ||
				p.modSlots[sl] == "augment_hacking" ||
				p.modSlots[sl] == "augment_powersteps" ||
				p.modSlots[sl] == "augment_treadmill" ||
				p.modSlots[sl] == "grapplinghook"
				? (p.GetModBatteryType(sl) ?? "")
				: "";

			string sBmax(int sl) =>
				p.modSlots[sl] == "augment_steadyhand" ||
				p.modSlots[sl] == "augment_powergrip" ||
				p.modSlots[sl] == "augment_hacking" ||
				p.modSlots[sl] == "augment_powersteps" ||
				p.modSlots[sl] == "augment_treadmill" ||
				p.modSlots[sl] == "grapplinghook"
				? p.GetModBatteryMax(sl).ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
				: "";

			// Only powergrip, powersteps and treadmill write an active flag ("1" or "0"); every
			// other mod writes an empty segment.
			string sAct(int sl) =>
				p.modSlots[sl] == "augment_powergrip" ||
				p.modSlots[sl] == "augment_powersteps" ||
				p.modSlots[sl] == "augment_treadmill"
				? (p.GetModActive(sl) ? "1" : "0") : "";
		}

		// Per-limb bio-augment slot state, appended after a "--BIO--" header:
		// "idx:modId:condition:batType:batMax:active" per limb with a slot.
		var bioLines = new List<string>();
		// Example: limb 5 whose slot holds modId "x", condition 1, no battery type, max 0 and
		// inactive adds "5:x:1.0000::0.00:0".
		for (int i = 0; i < body.limbs.Length; i++) {
			var limb = body.limbs[i];
			if (limb == null) continue;
			var slot = limb.GetComponent<BioAugmentSlot>();
			if (slot == null) continue;
			string cond = slot.condition.ToString("F4",
				System.Globalization.CultureInfo.InvariantCulture);
			string bm = slot.batteryMax.ToString("F2",
				System.Globalization.CultureInfo.InvariantCulture);
			bioLines.Add(
				$"{i}:{slot.modId ?? ""}:{cond}:{slot.batteryType ?? ""}:{bm}:" +
				(slot.modActive ? 1 : 0));
		}
		// The header is added only when at least one limb has a slot, so an absent header means no
		// bio entries.
		if (bioLines.Count > 0) {
			lines.Add("--BIO--");
			lines.AddRange(bioLines);
		}

		// TORSO: three augment slots, saved only once the torso has been opened.
		var torsoLimb = body.LimbByName("UpTorso");
		// The torso section is written only when UpTorso exists, carries TorsoAugmentSlots and has
		// opened above zero.
		var torsoSlots = torsoLimb != null ? torsoLimb.GetComponent<TorsoAugmentSlots>() : null;
		if (torsoSlots != null && torsoSlots.opened > 0) {
			var ci = System.Globalization.CultureInfo.InvariantCulture;
			var tb = new System.Text.StringBuilder();
			// The line is opened followed by three '|' groups of
			// "modId,energy,batteryType,batteryMax,batteryCharge,active". An opened torso with
			// empty slots gives "1|,0.0000,,0.00,0.0000,0" plus two more identical groups. Each
			// per-slot array must have at least three entries.
			tb.Append(torsoSlots.opened);
			for (int t = 0; t < 3; t++)
				tb.Append('|').Append(torsoSlots.modId[t] ?? "").Append(',')
					.Append(torsoSlots.energy[t].ToString("F4", ci)).Append(',')
					.Append(torsoSlots.batteryType[t] ?? "").Append(',')
					.Append(torsoSlots.batteryMax[t].ToString("F2", ci)).Append(',')
					.Append(torsoSlots.batteryCharge[t].ToString("F4", ci)).Append(',')
					.Append(torsoSlots.active[t] ? 1 : 0);
			lines.Add("--TORSO--");
			lines.Add(tb.ToString());
		}
		// These append to the same list, so their lines land in prosthetics.sv after the torso
		// section. If they add anything, the file is written even when no prosthetic limb exists.
		DeusEstMachina.AppendSaveLines(body, lines);
		PrionSave.AppendSaveLines(body, lines);
		PandoraVision.AppendSaveLines(body, lines);
		RelicSummon.AppendSaveLines(body, lines);

		// Only limbs flagged isHead are checked for a ProstheticEye, and both sockets 0 and 1 are
		// always read. A null batteryType prints as an empty field.
		for (int i = 0; i < body.limbs.Length; i++) {
			var limb = body.limbs[i];
			if (limb == null || !limb.isHead) continue;
			var eye = limb.GetComponent<ProstheticEye>();
			if (eye == null) continue;

			var ci = System.Globalization.CultureInfo.InvariantCulture;
			string s0    = $"{(eye.sockets[0].installed ? 1 : 0)},{eye.sockets[0].batteryType},{eye.sockets[0].maxCharge.ToString("F2", ci)},{eye.sockets[0].condition.ToString("F4", ci)}";
			string s1    = $"{(eye.sockets[1].installed ? 1 : 0)},{eye.sockets[1].batteryType},{eye.sockets[1].maxCharge.ToString("F2", ci)},{eye.sockets[1].condition.ToString("F4", ci)}";
			eyeLines.Add($"{i}|{s0}|{s1}|{(eye.flashlightMode ? 1 : 0)}|{eye.biologicalMissing}");
		}

		// A chip line exists only when either slot holds an id or the relic is installed;
		// otherwise chipLine stays null.
		var chip = body.GetComponent<BrainChip>();
		if (chip != null &&
			(!string.IsNullOrEmpty(chip.modSlots[0]) || !string.IsNullOrEmpty(chip.modSlots[1])
			 || chip.relicInstalled)) {
			// "-1" marks a value that doesn't apply to the installed neuromods.
			string chipCond  = "-1";
			string chipUses  = "-1";
			string chipPulse = "-1";
			// True when the id sits in either of the chip's two slots.
			bool Has(string id) => chip.modSlots[0] == id || chip.modSlots[1] == id;
			if (Has("neuromod_sandivistian")) {
				var watcher = body.GetComponent<SandivistianWatcher>();
				// Falls back to "1.0000" when the watcher or its Chip is missing.
				chipCond = watcher?.Chip != null
					? watcher.Chip.condition.ToString("F4",
						System.Globalization.CultureInfo.InvariantCulture)
					: (1f).ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
			}
			if (Has("neuromod_sonicscreamer"))
				chipUses = SonicScreamerMod.GetUses(body).ToString();
			if (Has("neuromod_adrenalinesurge"))
				chipPulse = AdrenalineSurgeMod.GetUses(body).ToString();
			// Example: slots {"neuromod_sonicscreamer", null} with 3 uses and no relic give
			// "neuromod_sonicscreamer||-1|3|-1|0".
			chipLine = $"{chip.modSlots[0] ?? ""}|{chip.modSlots[1] ?? ""}|{chipCond}|{chipUses}|{chipPulse}|{(chip.relicInstalled ? 1 : 0)}";
		}
	}
}

// ── Slot-mirror (QoL save slots) ──────────────────────────────────────────

/// <summary>
/// Mirrors the prosthetic sidecars into the active QoL save slot on save, restores them
/// from the slot on the scene load that follows a slot load, and deletes them with the slot.
/// </summary>
internal static class QoLSlotMirror {
	static readonly string[] BaseFiles = {
		"prosthetics.sv", "prosthetic_eyes.sv", "brainchip.sv", "scanned.sv"
	};
	/// <summary>
	/// -1 means no slot. SavePost and the scene-load restore set it, DeletePost clears it, and
	/// MirrorToActiveSlot reads it.
	/// </summary>
	internal static int ActiveSlot = -1;
	/// <summary>
	/// Hands the slot index from LoadPost to OnSceneLoadedAfterSlot; -1 means no restore is queued.
	/// </summary>
	static int _pendingLoadIndex = -1;
	/// <summary>
	/// Keeps the sceneLoaded handler from being subscribed more than once across repeated slot
	/// loads.
	/// </summary>
	static bool _sceneHookInstalled = false;

	/// <summary>
	/// Finds the QoL patcher type by name at runtime and postfixes each of DoSave, DoLoad and
	/// DoDelete that exists with a (string, int) signature; each missing one is skipped on its own.
	/// </summary>
	public static void TryApply(Harmony harmony) {
		if (!ProstheticsPlugin.QoLInstalled) return;
		var patcherType = AccessTools.TypeByName("QoL_Unknown.SaveSaveMenuPatcher");
		if (patcherType == null) {
			ProstheticsPlugin.Log?.LogWarning("QoLSlotMirror: SaveSaveMenuPatcher type not found");
			return;
		}
		var savePost   = AccessTools.Method(patcherType, "DoSave",   new[] { typeof(string), typeof(int) });
		var loadPost   = AccessTools.Method(patcherType, "DoLoad",   new[] { typeof(string), typeof(int) });
		var deletePost = AccessTools.Method(patcherType, "DoDelete", new[] { typeof(string), typeof(int) });
		if (savePost   != null) harmony.Patch(savePost,   postfix: new HarmonyMethod(typeof(QoLSlotMirror), nameof(SavePost)));
		if (loadPost   != null) harmony.Patch(loadPost,   postfix: new HarmonyMethod(typeof(QoLSlotMirror), nameof(LoadPost)));
		if (deletePost != null) harmony.Patch(deletePost, postfix: new HarmonyMethod(typeof(QoLSlotMirror), nameof(DeletePost)));
		ProstheticsPlugin.Log?.LogInfo(
			$"QoLSlotMirror: patched save={savePost != null} load={loadPost != null} delete={deletePost != null}");
	}

	/// <summary>
	/// "prosthetics.sv" with index 2 becomes "prosthetics_slot_2.sv". LastIndexOf means "a.b.sv"
	/// becomes "a.b_slot_2.sv", and a name with no dot simply gets "_slot_2" appended.
	/// </summary>
	static string SlotVariant(string baseName, int index) {
		int dot = baseName.LastIndexOf('.');
		return dot < 0
			? $"{baseName}_slot_{index}"
			: $"{baseName.Substring(0, dot)}_slot_{index}{baseName.Substring(dot)}";
	}

	/// <summary>
	/// Harmony injects the parameters by name, so filename and index must keep the patched method's
	/// parameter names. The slot is recorded even in MP, where QoL handles the files itself.
	/// </summary>
	static void SavePost(string filename, int index) {
		ActiveSlot = index;
		if (ProstheticsPlugin.GallanixEnabled) {
			ProstheticsPlugin.Log?.LogInfo($"QoLSlotMirror: MP slot {index} bundled by QoL (no extra work)");
			return;
		}
		var masterDir = Application.persistentDataPath;
		var masterP   = System.IO.Path.Combine(masterDir, filename);
		// Nothing is mirrored unless the master save file named by filename exists in
		// persistentDataPath.
		if (!System.IO.File.Exists(masterP)) return;
		// With ModSave available, legacy slot-variant sidecars are obsolete: delete them.
		if (ModSave.Available) {
			foreach (var baseName in BaseFiles) {
				var path = System.IO.Path.Combine(masterDir, SlotVariant(baseName, index));
				try {
					if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
				} catch (System.Exception e) {
					ProstheticsPlugin.Log?.LogError("QoLSlotMirror.Save " + path + ": " + e.Message);
				}
			}
			return;
		}
		MirrorActiveToSlotSP(masterDir, index);
		ProstheticsPlugin.Log?.LogInfo($"QoLSlotMirror: mirrored prosthetic sidecars → slot {index}");
	}

	/// <summary>
	/// Only queues the slot; the copy back to the master files waits for the next sceneLoaded
	/// callback.
	/// </summary>
	static void LoadPost(string filename, int index) {
		if (!SaveSystem.loadedRun) return;   // canceled load — slot's save was not used
		_pendingLoadIndex = index;
		if (!_sceneHookInstalled) {
			UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoadedAfterSlot;
			_sceneHookInstalled = true;
		}
		ProstheticsPlugin.Log?.LogInfo($"QoLSlotMirror: queued slot {index} restore for next sceneLoaded");
	}

	/// <summary>
	/// Stays subscribed for good. The index is consumed on first use, so later scene loads return
	/// at the idx &lt; 0 check.
	/// </summary>
	static void OnSceneLoadedAfterSlot(UnityEngine.SceneManagement.Scene scene,
			UnityEngine.SceneManagement.LoadSceneMode mode) {
		int idx = _pendingLoadIndex;
		if (idx < 0) return;
		_pendingLoadIndex = -1;
		ActiveSlot = idx;
		if (ProstheticsPlugin.GallanixEnabled) {
			ProstheticsLoadOnReady.ResetMpData();
			ProstheticsPlugin.Log?.LogInfo($"QoLSlotMirror: MP slot {idx} loaded → cache reset");
			return;
		}
		var masterDir    = Application.persistentDataPath;
		bool anyRestored = false;
		// For each sidecar, the slot copy overwrites the master; with no slot copy, the master is
		// deleted.
		foreach (var baseName in BaseFiles) {
			var masterP  = System.IO.Path.Combine(masterDir, baseName);
			var variantP = System.IO.Path.Combine(masterDir, SlotVariant(baseName, idx));
			try {
				if (System.IO.File.Exists(variantP)) {
					System.IO.File.Copy(variantP, masterP, overwrite: true);
					anyRestored = true;
				} else if (System.IO.File.Exists(masterP)) {
					System.IO.File.Delete(masterP);   // files don't exist in slot → no prosthetics → prior master content must not bleed in
				}
			} catch (System.Exception e) {
				ProstheticsPlugin.Log?.LogError($"QoLSlotMirror.Load slot {idx}→{baseName}: " + e.Message);
			}
		}
		// Set after the files are in place, so ProstheticsLoadOnReady reads the restored contents.
		ProstheticsLoadOnReady.Pending = true;
		ProstheticsPlugin.Log?.LogInfo($"QoLSlotMirror: restored prosthetic sidecars from slot {idx} (anyRestored={anyRestored})");
	}

	static void DeletePost(string filename, int index) {
		// Clears the active slot when it is the one deleted, so later saves stop mirroring into
		// it.
		if (ActiveSlot == index) ActiveSlot = -1;
		if (ProstheticsPlugin.GallanixEnabled) return;
		var masterDir = Application.persistentDataPath;
		foreach (var baseName in BaseFiles) {
			var path = System.IO.Path.Combine(masterDir, SlotVariant(baseName, index));
			try {
				if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
			} catch (System.Exception e) {
				ProstheticsPlugin.Log?.LogError("QoLSlotMirror.Delete " + path + ": " + e.Message);
			}
		}
		ProstheticsPlugin.Log?.LogInfo($"QoLSlotMirror: deleted prosthetic sidecars for slot {index}");
	}

	/// <summary>Called from SaveSidecars after every write to the current save dir.
	/// Mirrors the freshly-written sidecars onto the active slot, if any.</summary>
	internal static void MirrorToActiveSlot(string saveDir) {
		// Needs both an active slot and QoL; errors are logged here rather than making
		// SaveSidecars report the whole save as failed.
		if (ActiveSlot < 0 || !ProstheticsPlugin.QoLInstalled) return;
		try {
			if (ProstheticsPlugin.GallanixEnabled)
				MirrorActiveToSlotMP(saveDir, ActiveSlot);
			else
				MirrorActiveToSlotSP(saveDir, ActiveSlot);
		} catch (System.Exception e) {
			ProstheticsPlugin.Log?.LogError("QoLSlotMirror.MirrorToActiveSlot: " + e.Message);
		}
	}

	/// <summary>
	/// Copies each master sidecar next to itself under its slot name. A missing master deletes the
	/// slot copy, so the slot never keeps a file this save didn't produce.
	/// </summary>
	static void MirrorActiveToSlotSP(string dir, int index) {
		foreach (var baseName in BaseFiles) {
			var fromP = System.IO.Path.Combine(dir, baseName);
			var toP   = System.IO.Path.Combine(dir, SlotVariant(baseName, index));
			if (System.IO.File.Exists(fromP)) System.IO.File.Copy(fromP, toP, overwrite: true);
			else if (System.IO.File.Exists(toP)) System.IO.File.Delete(toP);
		}
	}

	/// <summary>
	/// saveDir must lie under persistentDataPath/mp_save, otherwise nothing is copied. The part
	/// after that root is rebuilt under slot_{index}.mp, so ".../mp_save/p1" maps to
	/// ".../slot_2.mp/p1".
	/// </summary>
	static void MirrorActiveToSlotMP(string saveDir, int index) {
		var root = System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "mp_save");
		// Full paths with trailing separators trimmed let the prefix test and the Substring below
		// line up.
		var rel  = System.IO.Path.GetFullPath(saveDir)
			.TrimEnd(System.IO.Path.DirectorySeparatorChar, '/');
		var relRoot = System.IO.Path.GetFullPath(root)
			.TrimEnd(System.IO.Path.DirectorySeparatorChar, '/');
		if (!rel.StartsWith(relRoot, System.StringComparison.OrdinalIgnoreCase)) return;
		var rest = rel.Substring(relRoot.Length)
			.TrimStart(System.IO.Path.DirectorySeparatorChar, '/');
		var slotDir = System.IO.Path.Combine(
			UnityEngine.Application.persistentDataPath, $"slot_{index}.mp", rest);
		System.IO.Directory.CreateDirectory(slotDir);
		foreach (var baseName in BaseFiles) {
			var fromP = System.IO.Path.Combine(saveDir, baseName);
			var toP   = System.IO.Path.Combine(slotDir, baseName);
			if (System.IO.File.Exists(fromP)) System.IO.File.Copy(fromP, toP, overwrite: true);
			else if (System.IO.File.Exists(toP)) System.IO.File.Delete(toP);
		}
	}
}

/// <summary>
/// Arms the prosthetic load right before SaveSystem.TryLoadGame deserialises the body,
/// ahead of CasualtiesMP's patches.
/// </summary>
[HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.TryLoadGame))]
[HarmonyBefore("CasualtiesMP")]
internal class ProstheticsLoadArmPatch {
	// Only the outermost TryLoadGame resets the per-load scan state.
	internal static int LoadDepth;

	/// <summary>
	/// A finalizer runs even when TryLoadGame throws, so the depth still unwinds; the guard keeps
	/// it from going negative.
	/// </summary>
	static void Finalizer() { if (LoadDepth > 0) LoadDepth--; }

	static void Prefix() {
		// Only the call that finds the depth at zero resets scan provenance and snapshots the
		// registry; nested calls just increment it.
		if (LoadDepth++ == 0) {
			ModSave.ScansRestoredThisLoad = false;   // per-load provenance, set by RestoreScans
			ScannedRegistry.SnapshotBeforeLoad();
		}
		// A load that isn't a run stops after the depth bookkeeping, which the Finalizer still
		// balances.
		if (!SaveSystem.loadedRun) return;
		ProstheticsLoadOnReady.LoadingSave = true;
		// An MP server caches every player's data and leaves Pending unset; all other cases set
		// Pending for ProstheticsLoadOnReady.
		if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsServer()) {
			ProstheticsPlugin.Log?.LogInfo("[MPSave] TryLoadGame Prefix: scanning mp_save dirs");
			ProstheticsLoadOnReady.CacheAllMpData();
			return;
		}
		ProstheticsLoadOnReady.Pending = true;
	}
}
