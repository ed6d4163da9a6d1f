using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.Universal;

// Augment crate: a breakable supply container registered through CUCoreLib's
// BuildingEntityRegistry (sprite, health, ground layer, an "augment"-only item pool,
// one guaranteed drop, steel hit sound). Each instance copies its physics and the
// DamagingCrate component from the vanilla medcrate prefab and its audio source
// from the dropcapsule prefab.
internal static class AugmentCrate
{
    public const string Id = "augment_box";
    public const float Scale = 1.5f;
    public const float SoundPitch = 2.0f;         // up-pitched dropcapsule tone
    public const float LightIntensityMultiplier = 0.5f;

    public static Sprite CrateSprite;
    private static GameObject _medcratePrefab;
    private static GameObject _dropcapsulePrefab;
    private static AudioClip _hitSound;

    private static AudioClip HitSound()
    {
        if (_hitSound == null) _hitSound = UnityEngine.Resources.Load<AudioClip>("Sounds/steel");
        return _hitSound;
    }

    private static GameObject GetMedcratePrefab()
    {
        if (_medcratePrefab == null) _medcratePrefab = Resources.Load<GameObject>("medcrate");
        return _medcratePrefab;
    }

    private static AudioSource GetCapsuleAudioSource()
    {
        if (_dropcapsulePrefab == null) _dropcapsulePrefab = Resources.Load<GameObject>("dropcapsule");
        return _dropcapsulePrefab ? _dropcapsulePrefab.GetComponent<AudioSource>() : null;
    }

    public static void Initialize(string dllDir)
    {
        string spr = System.IO.Path.Combine(dllDir, "prosthetics", "crates", "augment_crate", "crate.png");
        if (!System.IO.File.Exists(spr))
        {
            ProstheticsPlugin.Log?.LogWarning("AugmentCrate: sprite missing at " + spr);
            return;
        }
        // LoadImage replaces the texture's size with the PNG's, so the initial 2x2 only has to be
        // a valid texture.
        Texture2D t = new Texture2D(2, 2);
        ImageConversion.LoadImage(t, System.IO.File.ReadAllBytes(spr));
        t.filterMode = FilterMode.Point;
        // Pixels per unit equal the texture width, so the sprite is one world unit wide before
        // Scale. A 32-pixel texture is 1 unit, then 1.5 after Scale.
        CrateSprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height),
            new Vector2(0.5f, 0.5f), t.width);
    }

    public static void RegisterBuilding()
    {
        // Initialize leaves the sprite null when the PNG is missing, and registration is then
        // skipped.
        if (CrateSprite == null)
        {
            ProstheticsPlugin.Log?.LogWarning("AugmentCrate: CrateSprite null, skipping CUCoreLib registration");
            return;
        }
        var def = new CustomBuildingEntityDefinition
        {
            Name = ModLocale.Get("buildings", AugmentCrate.Id),
            Description = ModLocale.Get("buildings", "augment_boxdsc"),
            Sprite = CrateSprite,
            SortingOrder = 1,
            Scale = new Vector3(Scale, Scale, 1f),
            Layer = LayerMask.NameToLayer("Ground"),
            Health = 500f,
            Metallic = true,
            RequireGround = false,
            ItemCategoriesToAdd = new[] { "augment" },   // pool = augment items ONLY
            GuaranteedDropAmount = 1,                     // exactly 1 augment, always
            DropChanceMultiplier = 1f,
            HitSound = HitSound(),
            AddRigidbody2D = false,
            ConfigureInstance = ConfigureCrateInstance
        };
        BuildingEntityRegistry.Register(Id, def);
    }

    // Runs for every crate instance.
    private static void ConfigureCrateInstance(GameObject go)
    {
        // Physics and the DamagingCrate component from the vanilla medcrate prefab.
        GameObject med = GetMedcratePrefab();
        // Every addition below checks for an existing component or child first, so running the
        // callback again on the same object adds nothing twice.
        if (med != null)
        {
            Rigidbody2D src = med.GetComponent<Rigidbody2D>();
            if (src != null)
            {
                // AddRigidbody2D is false in the definition, so the body may be added here. Its
                // settings mirror the medcrate's.
                Rigidbody2D dst = go.GetComponent<Rigidbody2D>() ?? go.AddComponent<Rigidbody2D>();
                dst.bodyType = src.bodyType;
                dst.mass = src.mass;
                dst.drag = src.drag;
                dst.angularDrag = src.angularDrag;
                dst.gravityScale = src.gravityScale;
                dst.constraints = src.constraints;
                dst.interpolation = src.interpolation;
                dst.collisionDetectionMode = src.collisionDetectionMode;
            }

            // Match medcrate's collider material (identical friction/bounce)
            BoxCollider2D srcCol = med.GetComponent<BoxCollider2D>();
            // Only the physics material is copied. The crate's collider keeps its own size and
            // offset.
            BoxCollider2D dstCol = go.GetComponent<BoxCollider2D>();
            if (srcCol != null && dstCol != null)
            {
                dstCol.sharedMaterial = srcCol.sharedMaterial;
            }

            DamagingCrate srcCrate = med.GetComponent<DamagingCrate>();
            if (srcCrate != null && go.GetComponent<DamagingCrate>() == null)
            {
                DamagingCrate dstCrate = go.AddComponent<DamagingCrate>();
                dstCrate.type = srcCrate.type;
                dstCrate.stalactiteHitSound = srcCrate.stalactiteHitSound;
            }
        }

        // Interaction + keypad opening
        if (go.GetComponent<UsableObject>() == null)
        {
            UsableObject use = go.AddComponent<UsableObject>();
            use.didLangString = true;
            use.toggleString = "Unlock";
        }
        if (go.GetComponent<Openable>() == null)
        {
            Openable oa = go.AddComponent<Openable>();
            oa.isKeypad = true;
        }

        // Sound Configuration (dropcapsule cloned + up-pitched)
        AudioSource capsuleAS = GetCapsuleAudioSource();
        if (capsuleAS != null && go.GetComponent<AudioSource>() == null)
        {
            AudioSource dstAS = go.AddComponent<AudioSource>();
            dstAS.clip = capsuleAS.clip;
            dstAS.outputAudioMixerGroup = capsuleAS.outputAudioMixerGroup;
            dstAS.loop = capsuleAS.loop;
            dstAS.volume = capsuleAS.volume;
            dstAS.spatialBlend = capsuleAS.spatialBlend;
            dstAS.rolloffMode = capsuleAS.rolloffMode;
            dstAS.minDistance = capsuleAS.minDistance;
            dstAS.maxDistance = capsuleAS.maxDistance;
            dstAS.dopplerLevel = capsuleAS.dopplerLevel;
            dstAS.spread = capsuleAS.spread;
            dstAS.reverbZoneMix = capsuleAS.reverbZoneMix;
            dstAS.bypassEffects = capsuleAS.bypassEffects;
            dstAS.bypassListenerEffects = capsuleAS.bypassListenerEffects;
            dstAS.bypassReverbZones = capsuleAS.bypassReverbZones;
            dstAS.priority = capsuleAS.priority;
            dstAS.playOnAwake = capsuleAS.playOnAwake;
            // Scales the capsule's own pitch. A capsule pitch of 1 becomes 2.
            dstAS.pitch = capsuleAS.pitch * SoundPitch;
            // The clip is assigned after the component is added, so playOnAwake cannot start it.
            // Play is called directly.
            dstAS.Play();
        }

        // Light Configuration
        if (go.transform.Find("AugmentCrateLight") == null)
        {
            SpriteRenderer crateSr = go.GetComponent<SpriteRenderer>();
            GameObject lightGo = new GameObject("AugmentCrateLight");
            lightGo.transform.SetParent(go.transform, worldPositionStays: false);
            
            // Radius is the sprite's larger half-extent plus Scale. Half-extents 0.75 by 0.6 give
            // 0.75 + 1.5 = 2.25. Without a SpriteRenderer it is 2.
            float radius = crateSr != null ? Mathf.Max(crateSr.bounds.extents.x, crateSr.bounds.extents.y) + Scale : 2.0f;
            
            if (crateSr != null)
            {
                // The child was parented without keeping world position, so the bounds centre is
                // converted into the crate's local space.
                lightGo.transform.localPosition = go.transform.InverseTransformPoint(crateSr.bounds.center);
            }
            
            Light2D light = lightGo.AddComponent<Light2D>();
            light.lightType = Light2D.LightType.Point;
            light.color = new Color(1f, 0.235f, 0f, 1f);
            light.pointLightInnerRadius = 0.2f;
            light.pointLightOuterRadius = radius;
            light.intensity = 0.75f;
        }

        // Record the block the crate stands on
        if (WorldGeneration.world != null)
        {
            // Samples half a unit below the bottom of the sprite bounds, the block under the crate's base.
            BuildingEntity be = go.GetComponent<BuildingEntity>();
            SpriteRenderer baseSr = go.GetComponent<SpriteRenderer>();
            float baseY = baseSr != null ? baseSr.bounds.min.y : go.transform.position.y;
            if (be != null)
                be.blockPlacedOn = WorldGeneration.world.WorldToBlockPos(
                    new Vector2(go.transform.position.x, baseY) + Vector2.down * 0.5f);
        }

        // Hold the crate frozen until world generation has finished.
        if (go.GetComponent<AugmentBoxSettle>() == null)
            go.AddComponent<AugmentBoxSettle>();

        // Register the crate with the multiplayer bridge on the server.
        if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsServer()) GallanixMPBridge.RegisterBox(go);
    }
}

// Keeps a freshly instantiated augment crate from falling before the world is ready:
// freezes the rigidbody until WorldGeneration.timeSinceFinishedGeneration is >0, then
// restores its constraints and removes itself. MaxWait guarantees a crate is never
// left frozen permanently.
internal class AugmentBoxSettle : MonoBehaviour
{
    private const float MaxWait = 8f;

    private Rigidbody2D _rb;
    private RigidbodyConstraints2D _saved;
    private float _elapsed;
    private bool _frozen;

    private static bool WorldReady() =>
        WorldGeneration.world != null && WorldGeneration.world.timeSinceFinishedGeneration > 0f;

    private void Start()
    {
        _rb = GetComponent<Rigidbody2D>();
        // A crate without a rigidbody has nothing to freeze. One created after generation may fall
        // at once. Either way the component removes itself.
        if (_rb == null || WorldReady()) { Destroy(this); return; }
        // Saved so the constraints copied from medcrate come back after the freeze.
        _saved = _rb.constraints;
        _rb.constraints = RigidbodyConstraints2D.FreezeAll;
        // Velocity is zeroed on freeze and again on release so no speed carries across the frozen
        // span.
        _rb.velocity = Vector2.zero;
        _frozen = true;
    }

    private void Update()
    {
        if (!_frozen) return;
        _elapsed += Time.deltaTime;
        // Release comes when the world is ready or after 8 s of frame time, whichever comes first.
        if (!WorldReady() && _elapsed < MaxWait) return;
        _rb.constraints = _saved;
        _rb.velocity = Vector2.zero;
        _frozen = false;
        Destroy(this);
    }
}

// Adds "augment_box" to the spawn command's first-argument autofill.
[HarmonyPatch(typeof(ConsoleScript), "RegisterSpawnEntities")]
internal class AugmentCrateSpawnAutofillPatch
{
    private static void Postfix(ConsoleScript __instance)
    {
        // Runs after the vanilla autofill is built. The Contains check avoids a duplicate entry if
        // RegisterSpawnEntities runs again.
        Command c = ConsoleScript.Commands.Find(cmd => cmd.name == "spawn");
        List<string> opts;
        if (c != null && c.argAutofill.TryGetValue(0, out opts) && !opts.Contains(AugmentCrate.Id))
            opts.Add(AugmentCrate.Id);
    }
}

// Multiplayer drop guard: with the multiplayer bridge active, only the server rolls
// augment_box drops; clients skip the roll so drops are not duplicated.
[HarmonyPatch]
internal class AugmentBoxClientDropSuppression
{
    private static System.Reflection.MethodBase TargetMethod()
    {
        var t = HarmonyLib.AccessTools.TypeByName("CUCoreLib.Registries.BuildingEntityRegistry");
        // Resolved by name so the mod still loads without this CUCoreLib method. Prepare then
        // returns false and Harmony skips the patch.
        return t != null ? HarmonyLib.AccessTools.Method(t, "SpawnDrops") : null;
    }

    private static bool Prepare() => TargetMethod() != null;

    /// <summary>
    /// Harmony binds this argument by name, so it must stay "id" to match SpawnDrops' parameter.
    /// </summary>
    private static bool Prefix(string id)
    {
        // Every other building always keeps CUCoreLib's normal roll.
        if (id != AugmentCrate.Id) return true;
        if (!ProstheticsPlugin.GallanixEnabled) return true;
        return GallanixMPBridge.IsServer();   // allow server drop roll; skip clone drop roll
    }
}

// Spawns an augment crate on ground near a random building entity, or at a random
// spot when there is none. Disabled.
[HarmonyPatch(typeof(WorldGeneration), "DistributeMiniBarrels")]
internal class AugmentCrateLayerSpawnPatch
{
    const int CHUNKSIZE = 16;

    private static bool Prepare() => false;

    private static void Postfix(WorldGeneration __instance)
    {
        // Spawning is server/host-authoritative; clients receive the synced crate.
        if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient()) return;

        int layer = WorldGeneration.world != null ? WorldGeneration.world.biomeDepth : 0;
        // About half of generations get no crate.
        if (UnityEngine.Random.value > 0.5f) return;

        int halfW = (int)__instance.halfWidth;
        int halfH = (int)__instance.halfHeight;

        // Prefer to seed the crate beside an existing building entity, jittered
        // sideways so it never spawns on top of it.
        BuildingEntity[] entities = UnityEngine.Object.FindObjectsOfType<BuildingEntity>();

        Vector2 spawnPos = Vector2.zero;
        for (int i = 0; i < 30; i++)
        {
            Vector2 rayOrigin;
            if (entities.Length > 0)
            {
                BuildingEntity target = entities[UnityEngine.Random.Range(0, entities.Length)];
                spawnPos = target.transform.position;
                
                // The offset is 0.5 to 1.5 units to either side, never zero. A target at (10, 5)
                // with a jitter of -1.2 casts from (8.8, 7).
                float jitter = UnityEngine.Random.Range(0.5f, 1.5f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                rayOrigin = spawnPos + new Vector2(jitter, 2.0f);
            }
            else
            {
                // Fallback: random position inside the world bounds
                rayOrigin = new Vector2(
                    UnityEngine.Random.Range(-halfW + 5, halfW - 5),
                    UnityEngine.Random.Range(-halfH + 5, halfH)
                );
            }

            // Search for ground directly beneath the origin (up to 128 units down)
            RaycastHit2D hit = UnityEngine.Physics2D.Raycast(rayOrigin, Vector2.down, 128f, UnityEngine.LayerMask.GetMask("Ground"));
            if (!hit)
                continue;

            // Hits within one unit of the world edge are rejected.
            if (UnityEngine.Mathf.Abs(hit.point.x) > halfW - 1) continue;
            if (UnityEngine.Mathf.Abs(hit.point.y) > halfH - 1) continue;

            // Position the crate slightly above the ground surface
            Vector2 buildPos = hit.point + new Vector2(0, 1f);
            // Positions are recorded only after Create succeeds, so a failed attempt does not
            // block the spot for later crates.
            if (CrateSpawnTracker.TooClose(buildPos)) continue;
            if (ProstheticsSpawn.Create(AugmentCrate.Id, buildPos, 0f) != null)
            {
                CrateSpawnTracker.Record(buildPos);
                ProstheticsPlugin.Log?.LogInfo(
                    $"AugmentCrate: spawned at {hit.point} (layer {layer + 1})");
                return;
            }
        }

        ProstheticsPlugin.Log?.LogWarning("AugmentCrate: no valid spawn found after 30 tries");
    }
}
