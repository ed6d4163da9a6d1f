/*
 * Registers structures from JSON embedded in the assembly at startup, then, before each world
 * generation's structure pass, rewrites each structure's spawn counts for the current biome depth.
 * Each structure has its own chance per depth, scaled by how many loops the player has traveled.
 * Run settings can turn all structures off or force every structure with a nonzero chance to
 * spawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace ProstheticsLoader;

internal static class StructuresConfig {
	public const int DepthBuckets = 9;
	public const int LoopsToMax = 4;

	/// <summary>
	/// Dictionary keys are biome depths 0 to 8, matching DepthBuckets; a depth with no entry gets
	/// chance 0 from ChanceForDepth.
	/// </summary>
	public static readonly StructureDef[] All = [
		new StructureDef("prosthetics_minilab", "mini-lab.ms2.json", new Dictionary<int,float> { [0]=0.01f,[1]=0.25f,[2]=0.25f,[3]=0.50f,[4]=0.05f,[5]=0.05f,[6]=0.05f,[7]=0.05f,[8]=0.05f }),
		new StructureDef("prosthetics_augmentstorage", "AugmentStorage.ms2.json", new Dictionary<int,float> { [4]=1.00f,[5]=0.25f,[6]=0.25f,[7]=0.25f,[8]=0.25f })
	];
}

internal class StructureDef {
	public readonly string Id;
	public readonly string ResourceFile;
	private readonly Dictionary<int,float> _chanceByDepth;
	public StructureDef(string id, string resourceFile, Dictionary<int,float> chanceByDepth) {
		Id = id; ResourceFile = resourceFile; _chanceByDepth = chanceByDepth;
	}
	public float ChanceForDepth(int depth) => _chanceByDepth.TryGetValue(depth, out var c) ? c : 0f;
}

internal static class StructureSetup {
	public static void Init() {
		// Each successful registration starts with all-zero counts, so nothing spawns until the
		// prefix rolls.
		foreach (var def in StructuresConfig.All)
			if (Register(def.Id, def.ResourceFile))
				StructureRegistry.TrySetSpawnCounts(def.Id, new int[9]);
	}

	private static bool Register(string id, string resourceSuffix) {
		try {
			var json = ReadEmbedded(resourceSuffix);
			if (json == null) { ProstheticsPlugin.Log?.LogWarning($"[Structures] embedded resource not found: {resourceSuffix}"); return false; }
			bool ok = StructureRegistry.RegisterFromJson(id, json, resourceSuffix);
			ProstheticsPlugin.Log?.LogInfo($"[Structures] registered '{id}' from {resourceSuffix}: {ok}");
			return ok;
		} catch (Exception ex) { ProstheticsPlugin.Log?.LogWarning($"[Structures] register '{id}' failed: {ex.GetType().Name}: {ex.Message}"); return false; }
	}

	private static string ReadEmbedded(string suffix) {
		var asm = Assembly.GetExecutingAssembly();
		foreach (var name in asm.GetManifestResourceNames()) {
			// The first resource name ending with the suffix, ignoring case, is read; null is
			// returned when none matches.
			if (!name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
			using var s = asm.GetManifestResourceStream(name);
			using var r = new StreamReader(s);
			return r.ReadToEnd();
		}
		return null;
	}
}

[HarmonyPatch(typeof(WorldGeneration), "WorldGenerateStructures")]
internal static class StructureRarityPatch {
	private static void Prefix() {
		var world = WorldGeneration.world;
		if (world == null) return;
		int depth = world.biomeDepth;

		// Disabling zeroes the counts of every structure for this generation and skips the rolls.
		if (ModRunSettings.Bool("disablestructs", false)) {
			foreach (var def in StructuresConfig.All)
				StructureRegistry.TrySetSpawnCounts(def.Id, new int[StructuresConfig.DepthBuckets]);
			return;
		}

		bool always = ModRunSettings.Bool("structsalways", false);
		float loopScale = always ? 1f : LoopChanceScale(world);

		foreach (var def in StructuresConfig.All) {
			var counts = new int[StructuresConfig.DepthBuckets];
			float baseChance = def.ChanceForDepth(depth);
			// For example, augment storage at depth 5 on loop 2 gets 0.25 * 1/3 ≈ 0.083.
			float p = always ? (baseChance > 0f ? 1f : 0f) : baseChance * loopScale;
			// Only the current depth's bucket can be set; a depth outside 0..8 leaves every count
			// at zero.
			if (depth >= 0 && depth < counts.Length && UnityEngine.Random.value < p) counts[depth] = 1;

			// A held servitor promise forces augment storage at depth 4 whatever the roll was, and
			// is consumed only in that case.
			if (def.Id == "prosthetics_augmentstorage" && depth == 4 && depth < counts.Length && ServitorPromise.Held) {
				counts[depth] = 1;
				ServitorPromise.Consume();
				ProstheticsPlugin.Log?.LogInfo("[Pandora] vision kept — servitor structure forced into this jungle");
			}

			StructureRegistry.TrySetSpawnCounts(def.Id, counts);
		}
	}

	// Loop 1 = 0%; rises by a third per loop, so loop 4+ = max 100%.
	// CurrentLoop is derived from the distance traveled, measured in peaks cleared.
	private static float LoopChanceScale(WorldGeneration world) {
		// With LoopsToMax 4 the divisor is 3, so loop 2 gives 1/3, loop 4 gives 1, and later loops
		// clamp to 1.
		int peaksPerLoop = Mathf.Max(1, StructuresConfig.LoopsToMax - 1);
		return Mathf.Clamp01((float)(CurrentLoop(world) - 1) / peaksPerLoop);
	}

	internal static int CurrentLoop(WorldGeneration world) {
		int peaksPerLoop = Mathf.Max(2, world.amountOfLayers);
		int tilesPerPeak = (int)((float)world.height * 0.30f);
		if (tilesPerPeak <= 0) return 1;
		// Example: height 100 gives 30 tiles per peak; with 3 layers, 90 traveled is 3 peaks,
		// which is loop 2, and 150 is 5 peaks, 2 + 2/2 = loop 3. The minimum of 2 keeps the later
		// divisor at least 1.
		int peaksCleared = world.totalTraveled / tilesPerPeak;
		if (peaksCleared < peaksPerLoop) return 1;
		return 2 + (peaksCleared - peaksPerLoop) / (peaksPerLoop - 1);
	}
}
