using HarmonyLib;
using UnityEngine;

// Pandora alarm: breaking a capsule open turns the layer on the opener. A biome-matched
// pack of five spawns off-screen and hunts; every spider already in the room is enraged,
// and the elder thornbacks plus the nearest others pursue for a while.
internal static class PandoraAlarm
{
    public const float AlarmSeeDistance = 400f;
    public const float AlarmSeeDistanceLatent = 60f;
    public const float StaggerSeconds = 2.5f;
    public const int MaxPursuers = 40;
    public const float MusicSeconds = 14f;
    public const float PursuitSeconds = 180f;

    // Horde: 5 per alarm, one or two species per biome.
    public const int HordeSize = 5;

    /// <summary>The Pandora's horde for a layer, by the current biome depth.</summary>
    private static System.Collections.Generic.List<string> HordeFor(int depth)
    {
        // Always exactly HordeSize entries. Depth ≤1 gives five shadecrawlers, 2 gives one
        // wallbiter and four overgrownticks, 3 gives five wallbiters, and anything deeper gives
        // five thornbackyoungs.
        var pack = new System.Collections.Generic.List<string>(HordeSize);
        if (depth <= 1)
            Fill(pack, "shadecrawler", HordeSize);
        else if (depth == 2)
        {
            pack.Add("wallbiter"); Fill(pack, "overgrowntick", HordeSize - 1);
        }
        else if (depth == 3)
            Fill(pack, "wallbiter", HordeSize);
        else
            Fill(pack, "thornbackyoung", HordeSize);
        return pack;
    }

    private static void Fill(System.Collections.Generic.List<string> into, string id, int count)
    {
        for (int i = 0; i < count; i++) into.Add(id);
    }
    private const float OffscreenMargin = 6f;
    private const float OffscreenExtra = 26f;
    private const float FloorSnap = 12f;   // how far under a candidate point the ground is searched
    private const float SpawnLift = 3f;    // centre this far above the snapped floor
    private const float ClearRadius = 1.75f;
    /// <summary>
    /// Half view extents used when there is no orthographic main camera.
    /// </summary>
    private const float FallbackHalfViewX = 32f;
    private const float FallbackHalfViewY = 18f;
    private const int PlaceAttempts = 40;

    // Repeated alarms within this window are ignored.
    private const float RaiseDebounceSeconds = 5f;
    /// <summary>
    /// Starts far in the past, so the first alarm is never debounced.
    /// </summary>
    private static float _lastRaise = -999f;

    /// <summary>Alarm heard from the local player's body.</summary>
    public static void Raise(Vector3 at)
        => Raise(at, PlayerCamera.main != null ? PlayerCamera.main.body : null);

    /// <summary>Alarm centred on the opener's body (or the capsule's spot when there is
    /// no opener).</summary>
    public static void Raise(Vector3 at, Body opener)
    {
        // Real time, so the window keeps running while the game's time scale is paused or slowed.
        if (Time.realtimeSinceStartup - _lastRaise < RaiseDebounceSeconds)
        {
            ProstheticsPlugin.Log?.LogInfo($"[Pandora] ignoring a duplicate alarm for the same capsule");
            return;
        }
        _lastRaise = Time.realtimeSinceStartup;

        // MP: the host owns the world — clients never run the alarm themselves.
        if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient()) return;
        // Without an opener body, the capsule's own position is the target.
        Vector2 playerPos = opener != null ? (Vector2)opener.transform.position : (Vector2)at;
        bool openerIsLocal = GallanixMPBridge.IsBodyLocal(opener);
        int spawned = SpawnPack(playerPos, openerIsLocal);
        int pursuers = 0;
        int elderPursuers = 0;
        SpiderHandler elder = null;
        SpiderHandler fallback = null;
        // On an MP server only the fresh pack is driven; otherwise every spider in the
        // scene is enraged.
        bool lite = ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsServer();
        // Lite mode skips the scene-wide search, so only the fresh pack hunts and no threat music
        // source is found.
        SpiderHandler[] spiders = lite
            ? null
            : Object.FindObjectsOfType<SpiderHandler>();
        if (spiders != null && spiders.Length > 0)
        {
            float[] dists = new float[spiders.Length];
            for (int i = 0; i < spiders.Length; i++)
            {
                var s = spiders[i];
                // A destroyed slot gets MaxValue so the top-up never picks it.
                if (s == null) { dists[i] = float.MaxValue; continue; }
                dists[i] = Vector2.Distance((Vector2)s.transform.position, playerPos);
                // Spiders already present get the short latent sight range. The random 0–2.5 s
                // move delay keeps them from all moving on the same frame.
                Enrage(s, playerPos, AlarmSeeDistanceLatent, Random.Range(0f, StaggerSeconds));
                // This counts every enraged spider, not only the ones pursuing.
                pursuers++;
                if (s.GetComponent<ElderThornbackBehaviour>() != null)
                {
                    Pursue(s);
                    elderPursuers++;
                    dists[i] = float.MaxValue; // already pursued — exclude from top-up
                    if (elder == null) elder = s;
                }
            }
            // Top-up: the nearest remaining spiders pursue too, up to the cap.
            int cap = Mathf.Min(MaxPursuers, spiders.Length);
            for (int taken = 0; taken < cap; taken++)
            {
                // Nearest-first selection is a linear scan per pick. For example, 100 spiders take
                // up to 40 scans of 100.
                int best = -1;
                for (int i = 0; i < spiders.Length; i++)
                    if (dists[i] < float.MaxValue && (best < 0 || dists[i] < dists[best])) best = i;
                if (best < 0) break;
                Pursue(spiders[best]);
                // This counts every pursuer, including the top-up, not only elders.
                elderPursuers++;
                if (fallback == null) fallback = spiders[best];
                dists[best] = float.MaxValue;
            }
        }

        // The threat music comes from the first elder, otherwise from the nearest top-up pursuer.
        // It plays only for a local opener.
        SpiderHandler built = elder != null ? elder : fallback;
        if (built != null && openerIsLocal)
        {
            built.PlayThreatMusic(); // stock threat plumbing
            if (PlayerCamera.main != null) PlayerCamera.main.threatMusicTime = MusicSeconds;
        }
        if (openerIsLocal)
        {
            // The alert text is chosen in priority order: elder, then lite, then full.
            PlayerCamera.main?.DoAlert(elder != null ? ModLocale.T("alert.pandora_alarm_elder") : lite ? ModLocale.T("alert.pandora_alarm_lite") : ModLocale.T("alert.pandora_alarm_full"), false);
        }
        else
        {
            // Remote opener: let their side show the alert.
            GallanixMPBridge.RouteBodyFx(opener, BodyFx.AlarmCue);
        }
        ProstheticsPlugin.Log?.LogInfo($"[Pandora] alarm ({(lite ? "lite" : "full")}): pack {spawned}/{HordeSize}, " +
            $"{pursuers} enraged, {elderPursuers} pursuing, elder={(elder != null)}");
    }

    // ------------------------------------------------------------------ horde

    /// <summary>Spawns the horde around <paramref name="playerPos"/> on valid air off-screen,
    /// enrages each and sets it pursuing. Returns how many spawned (fewer than HordeSize
    /// if no spot was found).</summary>
    private static int SpawnPack(Vector2 playerPos, bool openerIsLocal)
    {
        int depth = WorldGeneration.world != null ? WorldGeneration.world.biomeDepth : 0;
        var horde = HordeFor(depth);
        int spawned = 0;
        for (int i = 0; i < horde.Count; i++)
        {
            // A member with no valid spot is skipped, so the pack can come out smaller than
            // HordeSize.
            if (!FindOffscreenAir(playerPos, openerIsLocal, out Vector2 pos)) continue;
            GameObject survivor = ProstheticsSpawn.Create(horde[i], pos, 0f);
            if (survivor == null) continue;
            if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsServer())
                GallanixMPBridge.RegisterBox(survivor);
            SpiderHandler handler = survivor.GetComponent<SpiderHandler>();
            if (handler != null)
            {
                // The pack gets the full 400 sight range and no move delay.
                Enrage(handler, playerPos, AlarmSeeDistance, 0f);
                Pursue(handler);
            }
            spawned++;
        }
        return spawned;
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>A ground point inside the world's half-extents (when known) that is clear
    /// of geometry and off screen around <paramref name="playerPos"/>; with
    /// <paramref name="useCamera"/> the camera's viewport is checked as well.</summary>
    private static bool FindOffscreenAir(Vector2 playerPos, bool useCamera, out Vector2 pos)
    {
        pos = playerPos;
        Camera cam = Camera.main;
        bool orthographic = cam != null && cam.orthographic;
        float halfH = orthographic ? cam.orthographicSize : FallbackHalfViewY;
        // Aspect is floored at 1, so the horizontal half-extent is never narrower than the
        // vertical one.
        float halfW = orthographic ? cam.orthographicSize * Mathf.Max(1f, cam.aspect) : FallbackHalfViewX;

        WorldGeneration wg = WorldGeneration.world;
        float bx = wg != null ? wg.halfWidth : 0f;
        float by = wg != null ? wg.halfHeight : 0f;
        int ground = LayerMask.GetMask("Ground");

        for (int attempt = 0; attempt < PlaceAttempts; attempt++)
        {
            float angle = Random.Range(0f, Mathf.PI * 2f);
            Vector2 dir = new(Mathf.Cos(angle), Mathf.Sin(angle));
            // Distance to the view edge along dir, plus a margin — off-screen by construction.
            float toEdgeX = Mathf.Abs(dir.x) > 0.0001f ? halfW / Mathf.Abs(dir.x) : float.MaxValue;
            float toEdgeY = Mathf.Abs(dir.y) > 0.0001f ? halfH / Mathf.Abs(dir.y) : float.MaxValue;
            float toEdge = Mathf.Min(toEdgeX, toEdgeY);
            Vector2 candidate = playerPos + dir * (toEdge + Random.Range(OffscreenMargin, OffscreenMargin + OffscreenExtra));

            RaycastHit2D floor = Physics2D.Raycast(candidate, Vector2.down, FloorSnap, ground);
            // A floor within 12 below lifts the centre 3 above it. Without one, the candidate
            // stays where it was, possibly in open air.
            Vector2 center = floor ? floor.point + Vector2.up * SpawnLift : candidate;

            // The centre stays 2 units inside the world's half-extents. This is checked only when
            // the extents are known, i.e. non-zero.
            if (bx > 0f && Mathf.Abs(center.x) > bx - 2f) continue;
            if (by > 0f && Mathf.Abs(center.y) > by - 2f) continue;
            // A ground collider anywhere within 1.75 of the centre rejects the spot.
            if (Physics2D.OverlapCircle(center, ClearRadius, ground) != null) continue;
            // Off-screen by math, then confirmed by the camera.
            Vector2 delta = center - playerPos;
            // Snapping to the floor can pull the point back into view, so the rectangle is checked
            // again.
            if (Mathf.Abs(delta.x) < halfW && Mathf.Abs(delta.y) < halfH) continue;
            // The camera check applies only to a local opener, because only then is the local
            // camera looking at them.
            if (useCamera && cam != null)
            {
                Vector3 vp = cam.WorldToViewportPoint(center);
                // z > 0 means the point is in front of the camera. The 2% slack also rejects
                // points just past the viewport edge.
                bool inView = vp.z > 0f && vp.x > -0.02f && vp.x < 1.02f && vp.y > -0.02f && vp.y < 1.02f;
                if (inView) continue;
            }

            pos = center;
            return true;
        }
        return false;
    }

    private static void Enrage(SpiderHandler s, Vector2 playerPos, float seeDistance, float moveDelay)
    {
        s.aggro = 1f;            // maximum aggression
        s.retreatHealth = 0f;    // no low-health retreat
        // Sight range is only ever raised, never lowered.
        if (s.seeDistance < seeDistance) s.seeDistance = seeDistance;
        // The target is a snapshot of the position at the alarm, not a tracked body.
        s.target = playerPos;
        s.moveTime = moveDelay;
    }

    private static void Pursue(SpiderHandler s)
    {
        if (s == null) return;
        if (s.seeDistance < AlarmSeeDistance) s.seeDistance = AlarmSeeDistance;

        BuildingEntity build = s.GetComponent<BuildingEntity>();
        // Without a BuildingEntity, only the sight range is raised and no timed pursuit starts.
        if (build == null) return;
        // An existing component is reused, so a repeated alarm extends the window instead of
        // stacking overrides.
        PandoraPursuit pursuit = s.GetComponent<PandoraPursuit>()
            ?? s.gameObject.AddComponent<PandoraPursuit>();
        pursuit.Begin(build, PursuitSeconds);
    }
}

// Keypad on a Pandora capsule: when the code breaks the capsule open, hand the opening to
// the MP bridge or raise the alarm locally.
[HarmonyPatch(typeof(KeypadMinigame), "Update")]
static class PandoraCapsuleOpenedPatch
{
    static void Prefix(KeypadMinigame __instance, out bool __state)
    {
        // This records whether the capsule was intact before Update. The Postfix fires only on the
        // frame its health reaches zero, so one opening raises one alarm.
        __state = __instance != null && __instance.toDestroy != null
            && __instance.toDestroy.id == "pandora_capsule" && __instance.toDestroy.health > 0f;
    }

    static void Postfix(KeypadMinigame __instance, bool __state)
    {
        if (!__state) return;
        BuildingEntity capsule = __instance.toDestroy;
        if (capsule == null || capsule.health > 0f) return;
        // When the bridge accepts the opening, the alarm is left to it. Otherwise it is raised
        // here.
        if (GallanixMPBridge.SendCapsuleOpened(PlayerCamera.main?.body, capsule.transform.position)) return;
        PandoraAlarm.Raise(capsule.transform.position);
    }
}

/// <summary>
/// Keeps a pursuing spider out of the body-optimize throttle for a while
/// (ignoreBodyOptimize set), makes a static rigidbody dynamic, and restores the original
/// flag when the window ends or the spider is destroyed.
/// </summary>
internal class PandoraPursuit : MonoBehaviour
{
    private BuildingEntity _build;
    private Rigidbody2D _rb;
    private bool _original;
    private bool _armed;
    private float _left;

    public void Begin(BuildingEntity build, float seconds)
    {
        // Only the first Begin snapshots the original flag, so later calls cannot overwrite it
        // with the forced true.
        if (!_armed)
        {
            _build = build;
            _rb = GetComponent<Rigidbody2D>();
            _original = build.ignoreBodyOptimize;
            _armed = true;
            enabled = true;
        }
        // A shorter new window never cuts a longer remaining one.
        _left = Mathf.Max(_left, seconds);

        _build.ignoreBodyOptimize = true;
        // A static body would not move: make it dynamic.
        if (_rb != null && _rb.bodyType == RigidbodyType2D.Static)
            _rb.bodyType = RigidbodyType2D.Dynamic;
    }

    private void Update()
    {
        if (!_armed) return;
        // Scaled delta time, so the window pauses with the game.
        _left -= Time.deltaTime;
        if (_left > 0f) return;
        Release();
    }

    private void Release()
    {
        _armed = false;
        if (_build != null) _build.ignoreBodyOptimize = _original;
        enabled = false;
    }

    private void OnDestroy()
    {
        if (_armed && _build != null) _build.ignoreBodyOptimize = _original; // never leak the override
    }
}
