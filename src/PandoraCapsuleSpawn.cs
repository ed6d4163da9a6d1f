using HarmonyLib;
using UnityEngine;

// Pandora capsule: biome-gated surface spawn with its own flat 5%-per-layer roll, or a
// guaranteed one while a servitor promise is held. At most one per loop; eligible again
// when the biome depth wraps back or a new run starts.
internal static class PandoraCapsuleSpawn
{
    public const int MinBiomeDepth = 2;
    public const float ChancePerLayer = 0.05f;

    private const float RaycastRange = 400f;
    private const int ScorchRadius = 32;
    private const int DebrisRadius = 30;
    private const int CraterRadius = 4;
    private const ushort ScorchBlock = 3;   // burned ground — reads as crash site
    private const ushort DebrisBlock = 6;   // debris spray
    private const ushort AirBlock = 0;
    private const int Attempts = 24;

    private static bool _spawnedThisLoop;

    public static void ResetForNewRun()
    {
        _spawnedThisLoop = false;
        _lastDepth = -1;
    }

    /// <summary>Whether a capsule was already placed in the current loop.</summary>
    public static bool SpawnedThisLoop => _spawnedThisLoop;

    public static void TrySpawn(WorldGeneration wg)
    {
        if (wg == null) return;

        // Loop wrap: a lower depth than last time means a new loop — the capsule may spawn again.
        int depth = WorldGeneration.world != null ? WorldGeneration.world.biomeDepth : 0;
        // _lastDepth is -1 after a reset, so the first layer of a run never counts as a wrap.
        if (depth < _lastDepth)
        {
            _spawnedThisLoop = false;
            ProstheticsPlugin.Log?.LogInfo($"[Pandora] loop wrapped ({_lastDepth} → {depth}) — capsule eligible again");
        }
        _lastDepth = depth;

        // The flag is set only after a capsule is actually placed, so a layer where placement
        // fails leaves the next layer free to try.
        if (_spawnedThisLoop) return;
        // "Disable generated structures" run mod silences this too.
        if (ModRunSettings.Bool("disablestructs", false)) return;
        // MP: only the host (or solo) rolls; clients get the host's world.
        if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient()) return;
        Body local = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (local == null || ProstheticsLoadOnReady.Pending) return;

        // Unique: no capsule once the chip is already installed.
        if (RelicChipInstall.AlreadyInstalled(local)) return;

        // Biome depths 0 and 1 never roll.
        if (depth < MinBiomeDepth) return;

        bool promised = PandoraPromise.Held;
        // Random.value lies in [0, 1], so roughly one layer in twenty passes without a promise. A
        // held promise skips the roll entirely.
        if (!promised && UnityEngine.Random.value > ChancePerLayer) return;

        // The promise is consumed only after a successful placement, so a failed layer keeps it
        // for the next one.
        if (!Place(wg, depth, promised)) return;
        _spawnedThisLoop = true;
        if (promised) PandoraPromise.Consume();
    }

    private static bool Place(WorldGeneration wg, int depth, bool promised)
    {
        float halfWidth = wg.halfWidth;
        for (int i = 0; i < Attempts; i++)
        {
            // Both coordinates are drawn from ±halfWidth.
            Vector2 origin = new(UnityEngine.Random.Range(-halfWidth, halfWidth),
                                  UnityEngine.Random.Range(-halfWidth, halfWidth));
            // Only the Ground layer counts. A miss within 400 units moves on to the next attempt.
            RaycastHit2D hit = Physics2D.Raycast(origin, Vector2.down, RaycastRange,
                LayerMask.GetMask("Ground"));
            if (!hit) continue;
            // An origin with ground above it sits under the terrain; only surface spots count.
            if (Physics2D.Raycast(origin, Vector2.up, Mathf.Infinity, LayerMask.GetMask("Ground"))) continue;

            Vector2 center = hit.point;
            if (CrateSpawnTracker.TooClose(center)) continue;

            // Crash-site terrain: scorch ring + debris spray + crater hollow.
            wg.GenerateBlockCircle(center, ScorchRadius, ScorchBlock, 0.7f, 0f, false, false, false);
            wg.GenerateBlockCircle(center, DebrisRadius, DebrisBlock, 0.04f, 0.04f, false, false, false);
            wg.GenerateBlockCircle(center, CraterRadius, AirBlock, 1f, 0.9f, false, false, false);

            GameObject capsule = ProstheticsSpawn.Create("pandora_capsule", center,
                UnityEngine.Random.Range(0f, 360f));
            // The terrain circles already drawn stay in place when creation fails and another spot
            // is tried.
            if (capsule == null) continue;

            // Recorded only on success, so later crate spawns keep their distance from this
            // capsule.
            CrateSpawnTracker.Record(center);
            LayerOmens.CapsulePlaced();
            // The layer is logged one-based, as depth + 1.
            ProstheticsPlugin.Log?.LogInfo($"PandoraCapsule: spawned at {center} (layer {depth + 1}, "
                + (promised ? "servitor promise" : "5% roll") + ")");
            return true;
        }
        ProstheticsPlugin.Log?.LogInfo($"PandoraCapsule: no floor found in {Attempts} raycasts this layer");
        return false;
    }

    private static int _lastDepth = -1;
}

/// <summary>
/// Runs once per generated layer, after the stock drop capsules.
/// </summary>
[HarmonyPatch(typeof(WorldGeneration), "GenerateDropCapsules")]
class PandoraCapsuleLayerSpawnPatch
{
    static void Postfix(WorldGeneration __instance) => PandoraCapsuleSpawn.TrySpawn(__instance);
}

// Run reset: a new run re-enters PreRunScript.Start — clear the once-per-loop flag.
[HarmonyPatch(typeof(PreRunScript), "Start")]
class PandoraCapsuleRunResetPatch
{
    static void Postfix() => PandoraCapsuleSpawn.ResetForNewRun();
}
