using System.IO;
using System.Reflection;
using CUCoreLib;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;

internal static class PandoraCapsule
{
    public const string Id = "pandora_capsule";
    /// <summary>
    /// With ArmThreshold at 500, the countdown arms after 1500 damage, i.e. at a quarter of full
    /// health.
    /// </summary>
    public const float Health = 2000f;
    public const string LightGoName = "PandoraCapsuleLight";
    public const float PixelsPerUnit = 8f;

    // Health at or below which the self-destruct countdown arms.
    public const float ArmThreshold = 500f;

    // The fuse is the turretcount clip length at this pitch.
    public const float BeepPitch    = 0.55f;
    public const float FuseFallback = 2f;   // only if the clip can't be read
    public const float BlastRange      = 18f;
    public const float BlastStructural = 2000f;

    public static Sprite CapsuleSprite;

    /// <summary>
    /// A lower pitch plays the clip slower, so the fuse is length / pitch: a 1.1 s clip at 0.55
    /// gives 2 s. The result, fallback included, is computed once and never retried.
    /// </summary>
    public static float FuseSeconds
    {
        get
        {
            if (_fuseSeconds < 0f)
            {
                var beep = Resources.Load<AudioClip>("Sounds/turretcount");
                // Max guards against division by zero if BeepPitch is set to 0.
                _fuseSeconds = beep != null && beep.length > 0f
                    ? beep.length / Mathf.Max(0.01f, BeepPitch)
                    : FuseFallback;
            }
            return _fuseSeconds;
        }
    }
    /// <summary>
    /// A negative value marks the fuse as not yet computed.
    /// </summary>
    private static float _fuseSeconds = -1f;

    // Raw clips (Sounds/{name}).
    private static AudioClip _hitSound;
    /// <summary>
    /// A failed load leaves the field null, so the load is tried again on the next call.
    /// </summary>
    private static AudioClip HitSound()
    {
        if (_hitSound == null) _hitSound = Resources.Load<AudioClip>("Sounds/steel");
        return _hitSound;
    }

    private static GameObject _dropcapsulePrefab;
    private static GameObject DropCapsulePrefab()
    {
        if (_dropcapsulePrefab == null)
            _dropcapsulePrefab = Resources.Load<GameObject>("dropcapsule");
        return _dropcapsulePrefab;
    }

    public static Sprite EmissionSprite;

    private static Sprite Load(string dllDir, string file)
    {
        string spritePath = Path.Combine(dllDir, "prosthetics", "crates", Id, file);
        if (!File.Exists(spritePath))
        {
            ProstheticsPlugin.Log?.LogWarning(
                $"PandoraCapsule: sprite missing at {spritePath}");
            return null;
        }
        Texture2D tex = new Texture2D(2, 2);
        ImageConversion.LoadImage(tex, File.ReadAllBytes(spritePath));
        tex.filterMode = FilterMode.Point;
        // At 8 pixels per unit, a 64 px wide image is 8 world units wide.
        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                             new Vector2(0.5f, 0.5f), PixelsPerUnit);
    }

    /// <summary>
    /// Load the capsule + emission sprites from the plugin folder.
    /// These sprites are assigned at registration.
    /// </summary>
    public static void Initialize(string dllDir)
    {
        CapsuleSprite   = Load(dllDir, "pandoraCapsule.png");
        EmissionSprite  = Load(dllDir, "pandoraCapsuleEmission.png");

        ProstheticsPlugin.Log?.LogInfo(
            $"PandoraCapsule assets: " +
            $"body={CapsuleSprite != null} emission={EmissionSprite != null}");
    }

    /// <summary>
    /// Register the Pandora capsule building.
    /// </summary>
    public static void RegisterBuilding()
    {
        // Without the body sprite the building is not registered at all; a missing emission sprite
        // only skips the overlay.
        if (CapsuleSprite == null)
        {
            ProstheticsPlugin.Log?.LogWarning(
                "PandoraCapsule: sprite null, skipping registration");
            return;
        }

        // The drop category "pandora" matches PandoraBox.Category, so capsule drops come from the
        // box's category.
        var def = new CustomBuildingEntityDefinition
        {
            Name            = ModLocale.Get("buildings", Id),
            Description     = ModLocale.Get("buildings", "pandora_capsuledsc"),
            Sprite          = CapsuleSprite,
            SortingOrder    = 1,
            Scale           = Vector3.one,
            Layer           = LayerMask.NameToLayer("Ground"),
            Health          = Health,
            Metallic        = true,
            RequireGround   = false,
            ItemCategoriesToAdd = new[] { "pandora" },
            GuaranteedDropAmount = 1,
            DropChanceMultiplier = 1f,
            HitSound        = HitSound(),
            AddRigidbody2D  = false,
            ConfigureInstance = ConfigureInstance,   // physics, components, light, emission, self-destruct
        };

        BuildingEntityRegistry.Register(Id, def);
    }

    // ---- ConfigureInstance helpers --------------------------------------

    // Cached once so the reflection lookup doesn't run for every capsule.
    private static FieldInfo _openableCode;

    /// <summary>
    /// Write the keypad code into the Openable's "code" field via reflection.
    /// </summary>
    internal static void SeedKeypadCode(Openable openable, string code)
    {
        // With no code given, the keypad keeps whatever code it already has.
        if (openable == null || string.IsNullOrEmpty(code)) return;
        if (_openableCode == null)
            _openableCode = AccessTools.Field(typeof(Openable), "code");
        // A failed lookup leaves the cache null, so the lookup is retried on every call.
        if (_openableCode == null)
        {
            ProstheticsPlugin.Log?.LogWarning("[Pandora] Openable.code not found — the keypad will use a random code");
            return;
        }
        try { _openableCode.SetValue(openable, code); }
        catch (System.Exception e) { ProstheticsPlugin.Log?.LogWarning($"[Pandora] could not seed the keypad code: {e.Message}"); }
    }

    /// <summary>
    /// Every step checks for an existing component or child first, so running this again on the
    /// same object adds no duplicates.
    /// </summary>
    private static void ConfigureInstance(GameObject go)
    {
        // Freeze the body in place.
        var rb2d = go.GetComponent<Rigidbody2D>();
        if (rb2d != null)
        {
            // A static body stays in place under hits and explosions even if a Rigidbody2D is
            // present.
            rb2d.bodyType        = RigidbodyType2D.Static;
            rb2d.velocity        = Vector2.zero;
            rb2d.angularVelocity = 0f;
        }

        // Interaction: UsableObject + Openable (keypad).
        if (go.GetComponent<UsableObject>() == null)
        {
            var usable = go.AddComponent<UsableObject>();
            usable.didLangString = true;
            usable.toggleString  = "Unlock";
        }

        if (go.GetComponent<Openable>() == null)
        {
            // The code seeder is added only together with a new Openable, and never on a client.
            var openable = go.AddComponent<Openable>();
            openable.isKeypad = true;
            // Off clients, seed the keypad code once the specimen id is known.
            if (!GallanixMPBridge.IsClient() && go.GetComponent<PandoraKeypadCode>() == null)
                go.AddComponent<PandoraKeypadCode>();
        }

        // Copy the AudioSource settings, not just its clip.
        var proto      = DropCapsulePrefab();
        // If the prefab or its AudioSource is missing, the capsule gets no looping sound.
        var protoAudio = proto != null ? proto.GetComponent<AudioSource>() : null;
        if (protoAudio != null && go.GetComponent<AudioSource>() == null)
        {
            var a = go.AddComponent<AudioSource>();
            a.clip                  = protoAudio.clip;
            a.outputAudioMixerGroup = protoAudio.outputAudioMixerGroup;
            a.loop                  = protoAudio.loop;
            a.volume                = protoAudio.volume;
            a.spatialBlend          = protoAudio.spatialBlend;
            a.rolloffMode           = protoAudio.rolloffMode;
            a.minDistance           = protoAudio.minDistance;
            a.maxDistance           = protoAudio.maxDistance;
            a.dopplerLevel          = protoAudio.dopplerLevel;
            a.spread                = protoAudio.spread;
            a.reverbZoneMix         = protoAudio.reverbZoneMix;
            a.bypassEffects         = protoAudio.bypassEffects;
            a.bypassListenerEffects = protoAudio.bypassListenerEffects;
            a.bypassReverbZones     = protoAudio.bypassReverbZones;
            a.priority              = protoAudio.priority;
            a.playOnAwake           = protoAudio.playOnAwake;
            a.pitch                 = protoAudio.pitch;
            // playOnAwake is copied after the component has already woken, so playback is started
            // explicitly.
            a.Play();
        }

        // The light lives on a child of the building root.
        if (go.transform.Find(LightGoName) == null)
        {
            var origLight  = proto != null
                ? proto.GetComponentInChildren<Light2D>(true) : null;
            var selfSprite = go.GetComponent<SpriteRenderer>();

            // This name is what the Find check above relies on to skip an existing light.
            var lightGO = new GameObject(LightGoName);
            lightGO.transform.SetParent(go.transform, false);
            // Place the glow at the center of the building's sprite.
            if (selfSprite != null)
                lightGO.transform.localPosition = go.transform.InverseTransformPoint(
                    selfSprite.bounds.center);

            var light2d    = lightGO.AddComponent<Light2D>();
            light2d.lightType = Light2D.LightType.Point;
            // Copy the prefab's light when it has a usable one.
            bool havePrefabLight = origLight != null
                && origLight.intensity > 0f && origLight.pointLightOuterRadius > 0f;
            if (havePrefabLight)
            {
                light2d.color               = origLight.color;
                light2d.pointLightInnerRadius = origLight.pointLightInnerRadius;
                light2d.pointLightOuterRadius = origLight.pointLightOuterRadius;
                light2d.intensity           = origLight.intensity;
            }
            else
            {
                // No usable prefab light: fall back to fixed values.
                light2d.color               = new Color(1f, 0.85f, 0.5f, 1f);
                light2d.pointLightInnerRadius = 0.2f;
                // The radius reaches 1.5 units past the sprite: extents of 2 × 3 give 4.5.
                light2d.pointLightOuterRadius = selfSprite != null
                    ? Mathf.Max(selfSprite.bounds.extents.x, selfSprite.bounds.extents.y) + 1.5f
                    : 2f;
                light2d.intensity           = 1.5f;
            }

            ProstheticsPlugin.Log?.LogInfo(
                $"[Pandora] beacon light from " +
                (havePrefabLight ? "dropcapsule prefab" : "fallback values"));
        }

        // Emission overlay, drawn just above the capsule sprite.
        if (EmissionSprite != null &&
            go.transform.Find("PandoraCapsuleEmission") == null)
        {
            var selfSprite = go.GetComponent<SpriteRenderer>();
            var emitGO     = new GameObject("PandoraCapsuleEmission");
            emitGO.transform.SetParent(go.transform, false);
            var emitSRCached = emitGO.AddComponent<SpriteRenderer>();
            emitSRCached.sprite = EmissionSprite;
            if (selfSprite != null)
            {
                emitSRCached.sortingLayerID  = selfSprite.sortingLayerID;
                // One order above the body, so the overlay draws over the capsule on the same
                // sorting layer.
                emitSRCached.sortingOrder    = selfSprite.sortingOrder + 1;
            }
            emitGO.AddComponent<PandoraEmissionFlicker>();
        }

        // Low-health self-destruct countdown.
        if (go.GetComponent<PandoraSelfDestruct>() == null)
            go.AddComponent<PandoraSelfDestruct>();

        // Record the block the capsule stands on.
        if (WorldGeneration.world != null)
        {
            var be = go.GetComponent<BuildingEntity>();
            if (be != null)
                be.blockPlacedOn = WorldGeneration.world.WorldToBlockPos(
                    (Vector2)go.transform.position + Vector2.down * 0.5f);
        }

        // Multiplayer sync: the server registers the capsule with the bridge.
        if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsServer())
            GallanixMPBridge.RegisterBox(go);
    }
}

/// <summary>
/// Emission flicker on the child overlay: 2.2 s period, 0.5 - 0.5·cos,
/// alpha only.
/// </summary>
internal class PandoraEmissionFlicker : MonoBehaviour
{
    public const string GoName = "PandoraCapsuleEmission";
    private const float CycleSeconds = 2.2f;

    private SpriteRenderer _sr;
    private float _t;

    private void Awake() => _sr = GetComponent<SpriteRenderer>();

    private void Update()
    {
        if (_sr == null) return;
        _t += Time.deltaTime;
        // Alpha follows a 2.2 s cycle: 0 at t = 0, 1 at t = 1.1, back to 0 at t = 2.2.
        float a = 0.5f - 0.5f * Mathf.Cos(_t / CycleSeconds * Mathf.PI * 2f);
        var c = _sr.color;
        c.a = a;
        _sr.color = c;
    }
}

/// <summary>
/// At or below the arm threshold the capsule beeps and, after the fuse,
/// explodes. Multiplayer clients never run the countdown.
/// </summary>
internal class PandoraSelfDestruct : MonoBehaviour
{
    private BuildingEntity _build;
    private float _count;
    private bool _armed;

    private void Awake() => _build = GetComponent<BuildingEntity>();

    private void Update()
    {
        if (_build == null) return;
        // If health rises above the threshold again, the countdown pauses; _armed and _count are
        // kept, so there is no second beep.
        if (_build.health > PandoraCapsule.ArmThreshold) return;

        if (!_armed)
        {
            // The beep plays once, on every peer including clients.
            _armed = true;
            Sound.Play("turretcount", (Vector2)transform.position,
                       false, false, null, 1f, PandoraCapsule.BeepPitch,
                       false, false);
        }

        // Clients stop after the beep; only the server or single-player runs the fuse and
        // detonates.
        if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient()) return;

        _count += Time.deltaTime;
        if (_count < PandoraCapsule.FuseSeconds) return;
        // The reset means that, if the building survives Detonate, another full fuse passes before
        // the next blast.
        _count = 0f;

        Detonate();
    }

    /// <summary>The fuse expired: detonate the capsule.</summary>
    private void Detonate()
    {
        _build.health = 0f;
        var col = GetComponent<Collider2D>();
        if (col != null) col.enabled = false;

        WorldGeneration.CreateExplosion(new ExplosionParams
        {
            position        = (Vector2)transform.position,
            range           = PandoraCapsule.BlastRange,
            structuralDamage = PandoraCapsule.BlastStructural,
            muscleDamage    = new RangeF(0f, 60f),
            skinDamage      = new RangeF(0f, 75f),
            velocity        = 60f,
            bleedAmount     = new RangeF(4f, 30f),
        });

        ProstheticsPlugin.Log?.LogInfo("[Pandora] capsule cooked off");
    }
}

/// <summary>
/// At KeypadMinigame.Start on a Pandora capsule: set the match to the
/// specimen id (host) or a placeholder (client), apply the prompt, and blank
/// the match readout so the panel reveals nothing.
/// </summary>
[HarmonyPatch(typeof(KeypadMinigame), "Start")]
internal static class PandoraKeypadPatch
{
    private const string PendingCode = "·····"; // client: until the host's id arrives

    // The match readout the blanking pass hides.
    internal static TextMeshProUGUI MatchLabel;

    private static void Postfix(KeypadMinigame __instance)
    {
        BuildingEntity bb = __instance?.toDestroy;
        // The label is cleared on every keypad start, so one from an earlier keypad is never
        // blanked for a non-Pandora one.
        MatchLabel = null;
        if (bb == null || bb.id != PandoraCapsule.Id) return;
        try
        {
            if (!GallanixMPBridge.IsClient())
            {
                // An int's text is never empty, so on the host match is always overwritten here.
                string wid = WoundView.specimenId.ToString();
                if (!string.IsNullOrEmpty(wid)) __instance.match = wid;
            }
            else if (string.IsNullOrEmpty(__instance.match))
            {
                // A client keeps a match it already has and shows the placeholder only until the
                // host's id sets one.
                __instance.match = PendingCode;
            }
            // Apply also runs from the StartMinigame postfix; calling it here covers either patch
            // running first.
            PandoraKeypadHeaderPatch.Apply();
            Transform child = Minigame.game?.spawnedMiniGame;
            if (child == null) return;

            // A UI tree without these children throws here, and the catch below logs it.
            MatchLabel = child.GetChild(0).GetChild(0).GetComponent<TextMeshProUGUI>();
            if (MatchLabel != null) MatchLabel.text = "";
            ProstheticsPlugin.Log?.LogInfo(
                $"[Pandora] keypad armed ({(GallanixMPBridge.IsClient() ? "client — awaiting the host's id" : "specimen id")}), display blanked");
        }
        catch (System.Exception e)
        {
            ProstheticsPlugin.Log?.LogWarning(
                $"[Pandora] keypad override failed: {e.Message}");
        }
    }
}

/// <summary>
/// Set the keypad prompt (guideText) when a Pandora capsule's keypad starts.
/// </summary>
[HarmonyPatch(typeof(MinigameBase), "StartMinigame")]
internal static class PandoraKeypadHeaderPatch
{
    private static void Postfix(MinigameBase __instance)
    {
        // type gate BEFORE any MP call: this postfix runs for every minigame.
        if (__instance?.currentMinigame is KeypadMinigame kp
            && kp.toDestroy != null && kp.toDestroy.id == PandoraCapsule.Id)
            Apply();
    }

    /// <summary>
    /// Apply the prompt to the live keypad UI's GuideText: the client and the
    /// host each get their own line.
    /// </summary>
    public static void Apply()
    {
        if (Minigame.game == null || Minigame.game.guideText == null) return;
        ((TMP_Text)Minigame.game.guideText).text = GallanixMPBridge.IsClient()
            ? ModLocale.T("pandora.keypad_leader")
            : ModLocale.T("pandora.keypad_self");
    }
}

/// <summary>
/// Seeds the capsule's keypad code with the specimen id as soon as it is
/// known, then removes itself.
/// </summary>
internal class PandoraKeypadCode : MonoBehaviour
{
    private void Update()
    {
        int id = WoundView.specimenId;
        // 0 means the specimen id is not known yet, so this polls each frame until it is.
        if (id == 0) return;
        var o = GetComponent<Openable>();
        if (o != null) PandoraCapsule.SeedKeypadCode(o, id.ToString());
        // Removed after one seeding attempt, even if there was no Openable.
        Destroy(this);
    }
}

/// <summary>
/// Keep the match readout blank on every keypad update.
/// </summary>
[HarmonyPatch(typeof(KeypadMinigame), "Update")]
internal static class PandoraKeypadBlankPatch
{
    private static void Postfix(KeypadMinigame __instance)
    {
        if (__instance?.toDestroy == null || __instance.toDestroy.id != PandoraCapsule.Id) return;
        TextMeshProUGUI lbl = PandoraKeypadPatch.MatchLabel;
        // The text is written only when non-empty, so idle frames do not reassign it.
        if (lbl != null && lbl.text.Length > 0) lbl.text = "";
    }
}

/// <summary>
/// Add the capsule to the console "spawn" command's autofill list.
/// </summary>
[HarmonyPatch(typeof(ConsoleScript), "RegisterSpawnEntities")]
internal class PandoraCapsuleSpawnAutofillPatch
{
    private static void Postfix(ConsoleScript __instance)
    {
        var cmd = ConsoleScript.Commands.Find(c => c.name == "spawn");
        // The Contains check keeps repeated registration from adding the id twice.
        if (cmd != null && cmd.argAutofill.TryGetValue(0, out var list)
            && !list.Contains(PandoraCapsule.Id))
            list.Add(PandoraCapsule.Id);
    }
}

/// <summary>
/// In multiplayer, only the server spawns the capsule's drops; clients skip
/// the registry's drop spawn. Single-player is unaffected.
/// </summary>
[HarmonyPatch]
internal class PandoraCapsuleClientDropSuppression
{
    private static MethodBase TargetMethod()
    {
        // Looked up by name, so a missing type or method just yields null.
        var t = AccessTools.TypeByName("CUCoreLib.Registries.BuildingEntityRegistry");
        return t != null ? AccessTools.Method(t, "SpawnDrops") : null;
    }

    /// <summary>
    /// When the method is missing, Prepare returns false and Harmony skips this patch.
    /// </summary>
    private static bool Prepare() => TargetMethod() != null;

    private static bool Prefix(string id)
    {
        if (id != PandoraCapsule.Id) return true;            // other buildings: always spawn
        if (!ProstheticsPlugin.GallanixEnabled) return true;      // SP: keep the drop
        // In multiplayer, every peer but the server returns false and skips the drop spawn.
        return GallanixMPBridge.IsServer();
    }
}
