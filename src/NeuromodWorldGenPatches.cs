using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>Positions of crates placed this world, kept at least
/// MinSeparation apart; reset when world generation distributes barrels.</summary>
internal static class CrateSpawnTracker {
    public const float MinSeparation = 120f;
    private static readonly System.Collections.Generic.List<UnityEngine.Vector2> _placed = new System.Collections.Generic.List<UnityEngine.Vector2>();
    public static void Reset() => _placed.Clear();
    public static bool TooClose(UnityEngine.Vector2 pos) {
        // Distance is checked against every recorded crate; exactly 120 apart is allowed.
        foreach (var p in _placed)
            if (UnityEngine.Vector2.Distance(p, pos) < MinSeparation) return true;
        return false;
    }
    public static void Record(UnityEngine.Vector2 pos) => _placed.Add(pos);
}

[HarmonyPatch(typeof(WorldGeneration), "DistributeMiniBarrels")]
class CrateSpawnTrackerResetPatch {
    /// <summary>
    /// Cleared before barrels are distributed, so positions from a previous world don't block
    /// placement.
    /// </summary>
    static void Prefix() => CrateSpawnTracker.Reset();
}

internal static class CrateUnlockDrop {
    // Chance that a smashed (not keypad-unlocked) crate still drops its
    // payload; the rest detonate.
    public const float SmashDropChance = 0.5f;
    internal static bool IsOurBox(string id) => id == "augment_box" || id == "neuromod_box";

    public static void MarkUnlocked(BuildingEntity box) {
        if (box != null && box.GetComponent<CrateUnlockedMarker>() == null)
            box.gameObject.AddComponent<CrateUnlockedMarker>();
    }

    public static bool ShouldDrop(BuildingEntity source, string id) {
        if (!IsOurBox(id)) return true;                               // not ours — vanilla drops
        if (source != null && source.GetComponent<CrateUnlockedMarker>() != null)
            return true;                                              // keypadded open — guaranteed payload
        // Random.value lies in 0..1, so about half of smashed crates drop their payload.
        return UnityEngine.Random.value < 0.5f;                       // smashed — coin flip
    }

    public const float BlastScale = 0.5f;

    public static void Detonate(BuildingEntity source) {
        if (source == null) return;
        // MP: only the host detonates.
        if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient()) return;
        WorldGeneration.CreateExplosion(new ExplosionParams() {
            position       = source.transform.position,
            range          = 9f,
            structuralDamage = 1000f,
            muscleDamage   = new RangeF(0, 30f),
            skinDamage     = new RangeF(0, 37.5f),
            velocity       = 30f,
            bleedAmount    = new RangeF(2f, 15f),
        });
    }

    // Moves a crate drop to the crate's position, lifts it out of any
    // ground it overlaps, re-enables its collider and gives it a small
    // toss so it settles like a freshly dropped item.
    internal const float LiftStep = 0.3f;
    internal const int LiftMax = 12;
    internal static void StabilizeDrop(Item item, Vector2 boxPos) {
        if (item == null) return;
        GameObject go = item.gameObject;
        int itemLayer = LayerMask.NameToLayer("Item");
        // NameToLayer returns -1 when the layer doesn't exist; the layer is then left unchanged.
        if (itemLayer >= 0) go.layer = itemLayer;
        var col = go.GetComponent<Collider2D>();
        if (col != null) { col.enabled = true; col.isTrigger = false; }
        int groundMask = LayerMask.GetMask("Ground");
        Vector2 pos = boxPos;
        // At most 12 steps of 0.3 lift the item up to 3.6 units; the final position isn't checked
        // again.
        for (int k = 0; k < LiftMax; k++) {
            if (Physics2D.OverlapPoint(pos, groundMask) == null) break;
            pos.y += LiftStep;
        }
        go.transform.position = pos;
        var rb = item.rb != null ? item.rb : go.GetComponent<Rigidbody2D>();
        if (rb != null) {
            rb.velocity = new UnityEngine.Vector2(
                UnityEngine.Random.Range(-2f, 2f), 1.5f);
            rb.simulated = true;
        }
    }
}

internal class CrateUnlockedMarker : MonoBehaviour {}

[HarmonyPatch(typeof(KeypadMinigame), "Update")]
internal static class KeypadUnlockMarkPatch {
    // Marks the crate as unlocked once the entered code matches; clients
    // report unlocks of our crates to the host.
    static void Postfix(KeypadMinigame __instance) {
        BuildingEntity box = __instance?.toDestroy;
        // The Postfix runs every frame while the code matches; the marker check makes it act only
        // once per crate.
        if (box == null || __instance.current != __instance.match) return;
        if (box.GetComponent<CrateUnlockedMarker>() != null) return;
        CrateUnlockDrop.MarkUnlocked(box);
        if (ProstheticsPlugin.GallanixEnabled
            && CrateUnlockDrop.IsOurBox(box.id) && GallanixMPBridge.IsClient())
            GallanixMPBridge.SendCrateUnlock(box);
    }
}

// Smashed crates drop their payload only by chance; otherwise the drop
// is suppressed and the crate detonates.
[HarmonyPatch]
internal static class CrateSmashDropPatch {
    static MethodBase TargetMethod() {
        var t = AccessTools.TypeByName("CUCoreLib.Registries.BuildingEntityRegistry");
        return t != null ? AccessTools.Method(t, "SpawnDrops") : null;
    }
    /// <summary>
    /// When the CUCoreLib type is absent, Prepare returns false and Harmony skips this patch
    /// instead of failing.
    /// </summary>
    static bool Prepare() => TargetMethod() != null;
    static bool Prefix(BuildingEntity source, string id) {
        bool keep = CrateUnlockDrop.ShouldDrop(source, id);
        if (!keep) CrateUnlockDrop.Detonate(source);
        return keep;
    }
}

[HarmonyPatch]
internal static class CrateDropLandingPatch {
    static MethodBase TargetMethod() {
        var t = AccessTools.TypeByName("CUCoreLib.Registries.BuildingEntityRegistry");
        return t != null ? AccessTools.Method(t, "SpawnDrops") : null;
    }
    static bool Prepare() => TargetMethod() != null;

    private static readonly System.Collections.Generic.List<int> _before = new System.Collections.Generic.List<int>();
    private static Vector2 _pos;
    private static bool _armed;

    [HarmonyPriority(Priority.First)]
    static void Prefix(BuildingEntity source, string id) {
        // Reset on every call so an earlier call cannot leave a stale armed state.
        _armed = false;
        if (source == null || !CrateUnlockDrop.IsOurBox(id)) return;
        // MP: only the host settles the drops.
        if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient()) return;
        _armed = true;
        _pos = source.transform.position;
        _before.Clear();
        // Snapshot of every item that exists before the drops spawn; the Postfix treats any new,
        // unparented item as this crate's drop.
        foreach (var it in Object.FindObjectsOfType<Item>())
            if (it != null) _before.Add(it.GetInstanceID());
    }

    static void Postfix() {
        if (!_armed) return;
        _armed = false;
        foreach (var it in Object.FindObjectsOfType<Item>()) {
            // Parented items are held or stored elsewhere and are left alone.
            if (it == null || it.transform.parent != null) continue;
            if (_before.Contains(it.GetInstanceID())) continue;
            CrateUnlockDrop.StabilizeDrop(it, _pos);
        }
    }
}
