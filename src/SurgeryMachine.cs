using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using CUCoreLib.Data;
using CUCoreLib.Registries;

// The surgery machine building: its sprites and sounds, its CUCoreLib
// Building registry entity, its colliders, and the burst with its loot.
internal static class SurgeryMachine
{
    public const string Id = "surgery_machine";
    public const float Health = 1000f;
    public const int MaxUses = 2;                // uses when no player count is known
    public const float PixelsPerUnit = 8f;
    public const float Scale = 1f;

    // Missing closed/open files leave the machine unable to register.
    public static Sprite ClosedSprite;
    public static Sprite OpenSprite;
    public static Sprite OpenSometimesSprite;
    public static Sprite SleepSprite;
    public static Sprite SleepOverSprite;

    private static AudioClip _hitSound;
    private static string _healSoundPath;       // heal.wav / heal.ogg
    private static string _ambSoundPath;        // amb.wav / amb.ogg — ambience loop
    private static string _wakeSoundPath;       // wakeup.wav / wakeup.ogg
    private static GameObject _dropcapsulePrefab; // ambient AudioSource template

    /// <summary>
    /// Loads the sprites and finds the sound files in prosthetics/surgery_machine
    /// beside the plugin.
    /// </summary>
    public static void Initialize(string dllDir)
    {
        string dir = Path.Combine(dllDir, "prosthetics", Id);
        ClosedSprite = LoadSprite(Path.Combine(dir, "closed.png"));
        OpenSprite = LoadSprite(Path.Combine(dir, "open.png"));
        OpenSometimesSprite = LoadSprite(Path.Combine(dir, "open_sometimes.png"));
        SleepSprite = LoadSprite(Path.Combine(dir, "sleep.png"));
        SleepOverSprite = LoadSprite(Path.Combine(dir, "sleep_over.png"));
        // Closed and open each stand in for the other, so ClosedSprite is null only when both
        // files are missing.
        if (ClosedSprite == null) ClosedSprite = OpenSprite;
        if (OpenSprite == null) OpenSprite = ClosedSprite;
        if (SleepOverSprite == null) SleepOverSprite = SleepSprite;
        if (ClosedSprite == null)
            ProstheticsPlugin.Log?.LogWarning("SurgeryMachine: no closed.png/open.png at " + dir +
                                              " — machine will not register");

        _healSoundPath = FindSound(dir, "heal");
        _ambSoundPath = FindSound(dir, "amb");
        _wakeSoundPath = FindSound(dir, "wakeup");
    }

    // ---- the machine's own sounds ---------------------------------------------------

    private static string FindSound(string dir, string name)
    {
        // A .wav file wins over an .ogg with the same name.
        foreach (string ext in new[] { ".wav", ".ogg" })
        {
            string p = Path.Combine(dir, name + ext);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    private static readonly Dictionary<string, AudioClip> _clipCache = new Dictionary<string, AudioClip>();

    private static IEnumerator LoadClipCo(string path, Action<AudioClip> onReady)
    {
        if (_clipCache.TryGetValue(path, out AudioClip cached))
        {
            onReady(cached);
            yield break;
        }
        AudioType type = Path.GetExtension(path).ToLower() == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
        // Backslashes become forward slashes so Windows paths form a valid file URI.
        string uri = "file://" + path.Replace('\\', '/');
        var www = new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, type) };
        yield return www.SendWebRequest();
        // The clip is read before Dispose, while the request still holds it.
        AudioClip clip = www.result == UnityWebRequest.Result.Success
            ? DownloadHandlerAudioClip.GetContent(www) : null;
        www.Dispose();
        // A failed load caches null too, so later calls for that path get null and never retry.
        _clipCache[path] = clip;
        onReady(clip);
    }

    private static void PlayOneShot(string path, Vector3 pos)
    {
        PlayerCamera cam = PlayerCamera.main;
        if (path == null || cam == null) return;
        cam.StartCoroutine(LoadClipCo(path, clip =>
        {
            if (clip == null) return;
            var go = new GameObject("SurgerySfx");
            // The sound survives a scene load and is destroyed half a second after the clip ends.
            UnityEngine.Object.DontDestroyOnLoad(go);
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            // Volume is read when the sound starts and does not follow later changes to the
            // setting.
            src.volume = ModAudioSettings.GameplayVolume;    // own AudioSource, not in the SFX group
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length + 0.5f);
        }));
    }

    /// <summary>
    /// Plays the machine's heal sound if there is one, otherwise
    /// the vanilla "gore" sound as a stand-in.
    /// </summary>
    public static void PlayHealSound(Vector3 pos)
    {
        if (_healSoundPath == null)
        {
            Sound.Play("gore", pos, false, true);
            return;
        }
        PlayOneShot(_healSoundPath, pos);
    }

    /// <summary>Plays the machine's wake-up sound, if there is one.</summary>
    public static void PlayWakeSound(Vector3 pos) => PlayOneShot(_wakeSoundPath, pos);

    /// <summary>
    /// Sets up a looping AudioSource with the dropcapsule source's settings and plays
    /// the ambience clip, falling back to the dropcapsule's own clip.
    /// </summary>
    public static void ConfigureAmbientSource(AudioSource audio)
    {
        if (audio == null) return;

        AudioSource src = GetCapsuleAudioSource();
        if (src != null)
        {
            audio.outputAudioMixerGroup = src.outputAudioMixerGroup;
            audio.spatialBlend = src.spatialBlend;
            audio.rolloffMode = src.rolloffMode;
            audio.minDistance = src.minDistance;
            audio.maxDistance = src.maxDistance;
            audio.dopplerLevel = src.dopplerLevel;
            audio.spread = src.spread;
            audio.reverbZoneMix = src.reverbZoneMix;
        }
        audio.loop = true;
        audio.playOnAwake = false;
        // Ambience plays at half the gameplay volume, which is read once here.
        audio.volume = ModAudioSettings.GameplayVolume * 0.5f;

        PlayerCamera cam = PlayerCamera.main;
        if (_ambSoundPath != null && cam != null)
            cam.StartCoroutine(LoadClipCo(_ambSoundPath, clip =>
            {
                // The load finishes later, so the source may be destroyed by then. Unity's null
                // check catches that.
                if (audio == null) return;
                // If the ambience file fails to load, the dropcapsule clip plays instead. If
                // neither is available, nothing plays.
                if (clip != null) { audio.clip = clip; audio.Play(); }
                else if (src != null) { audio.clip = src.clip; audio.Play(); }
            }));
        else if (src != null)
        {
            audio.clip = src.clip;
            audio.Play();
        }
    }

    private static Sprite LoadSprite(string path)
    {
        if (!File.Exists(path)) return null;
        // The 2x2 size is a placeholder that LoadImage replaces with the image size. Point
        // filtering keeps the pixels sharp.
        var tex = new Texture2D(2, 2);
        ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
        tex.filterMode = FilterMode.Point;
        // With 8 pixels per unit, a 64-pixel-wide image spans 8 units, centred on its pivot.
        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                             new Vector2(0.5f, 0.5f), PixelsPerUnit);
    }

    // Loaded once; reloaded if the clip has been unloaded.
    private static AudioClip HitSound()
    {
        // Unity's == null is also true for a clip that has been unloaded, which triggers the
        // reload.
        if (_hitSound == null)
            _hitSound = Resources.Load<AudioClip>("Sounds/steel");
        return _hitSound;
    }

    // The dropcapsule prefab's AudioSource serves as the template for the ambience.
    private static AudioSource GetCapsuleAudioSource()
    {
        if (_dropcapsulePrefab == null)
            _dropcapsulePrefab = Resources.Load<GameObject>("dropcapsule");
        return _dropcapsulePrefab != null ? _dropcapsulePrefab.GetComponent<AudioSource>() : null;
    }

    public static int InitialUses()
    {
        int players = GallanixMPBridge.SurgeryPlayerCount();
        // The player count sets the number of uses, for example 3 players give 3. A count of zero
        // or less gives MaxUses, which is 2.
        return players > 0 ? Mathf.Max(1, players) : MaxUses;
    }

    // ------------------------------------------------------------------ registry

    public static void RegisterBuilding()
    {
        if (ClosedSprite == null)
        {
            ProstheticsPlugin.Log?.LogWarning("SurgeryMachine: ClosedSprite null, skipping CUCoreLib registration");
            return;
        }
        var definition = new CustomBuildingEntityDefinition
        {
            Name = ModLocale.Get("buildings", Id),
            Description = ModLocale.Get("buildings", "surgery_machinedsc"),
            // Sleep sprite first, falling back to open, then closed.
            Sprite = SleepSprite ?? OpenSprite ?? ClosedSprite,
            SortingOrder = 1,
            Scale = new Vector3(Scale, Scale, Scale),
            Layer = LayerMask.NameToLayer("Ground"),
            Health = Health,
            Metallic = true,
            RequireGround = false,
            ItemCategoriesToAdd = Array.Empty<string>(),
            GuaranteedDropAmount = 0,
            DropChanceMultiplier = 0f,
            HitSound = HitSound(),
            AddRigidbody2D = false,
            ConfigureInstance = ConfigureInstance
        };
        BuildingEntityRegistry.Register(Id, definition);
    }

    private static void ConfigureInstance(GameObject go)
    {
        // New instances start with the open collider layout.
        BuildColliders(go, true);

        // Existing components are kept, so configuring the same object twice adds no duplicates.
        if (go.GetComponent<UsableObject>() == null)
        {
            var usable = go.AddComponent<UsableObject>();
            usable.didLangString = true;
            usable.toggleString = "Operate";
        }
        if (go.GetComponent<SurgeryMachineController>() == null)
            go.AddComponent<SurgeryMachineController>();

        // Instances that are already placed: derive the block they stand on from
        // the world position.
        if (WorldGeneration.world != null)
        {
            BuildingEntity placed = go.GetComponent<BuildingEntity>();
            if (placed != null)
                placed.blockPlacedOn = WorldGeneration.world.WorldToBlockPos(
                    (Vector2)go.transform.position + Vector2.down * 0.5f);
        }
    }

    /// <summary>
    /// Replaces the colliders with boxes from the open or closed rect table,
    /// given as fractions of the sprite bounds.
    /// </summary>
    public static void BuildColliders(GameObject go, bool open)
    {
        var sr = go.GetComponent<SpriteRenderer>();
        if (sr == null || sr.sprite == null) return;
        foreach (var stale in go.GetComponents<Collider2D>())
            UnityEngine.Object.DestroyImmediate(stale);
        Bounds b = sr.sprite.bounds;   // sprite-local, centred at the pivot
        (float l, float r, float bot, float top)[] merged = open ? OpenCollisionRects : ClosedCollisionRects;
        foreach (var m in merged)
        {
            var box = go.AddComponent<BoxCollider2D>();
            box.size = new Vector2(b.size.x * (m.r - m.l), b.size.y * (m.top - m.bot));
            box.offset = new Vector2(b.min.x + b.size.x * (m.l + m.r) * 0.5f,
                                     b.min.y + b.size.y * (m.bot + m.top) * 0.5f);
        }
    }

    // Rects as fractions of the sprite bounds: left, right, bottom, top.
    private static readonly (float l, float r, float b, float t)[] OpenCollisionRects = {
        (0.7f, 1f, 0f, 1f), (0f, 0.7f, 0.24f, 0.33f) };
    private static readonly (float l, float r, float b, float t)[] ClosedCollisionRects = {
        (0.64f, 1f, 0f, 1f) };

    // ------------------------------------------------------------------ burst

    public static void Burst(Vector3 pos)
    {
        Sound.Play("gore", pos, false, true);
        UnityEngine.Object blast = Resources.Load("Special/ExplosionParticle");
        if (blast != null) UnityEngine.Object.Instantiate(blast, pos, Quaternion.identity);
        SplatterBlood(pos);
        MurderRegret(pos);

        // Loot is server-side work. A client must not materialise its own copy
        // of the same loot.
        if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient()) return;

        SpawnScatter("internalorgans", pos, 1);
        // Range with int arguments excludes the upper bound, so this spawns 2 or 3 pieces of
        // scrap.
        SpawnScatter("scrapmetal", pos, UnityEngine.Random.Range(2, 4));
        SpawnScatter("minibarrel", pos, 1);

        DropRandomLoot(pos);
    }

    // The operator is scared and looks at the burst, the sacrifice is registered and,
    // unless absolved, the vitals take the blow; then the operator voices regret.
    private static void MurderRegret(Vector3 pos)
    {
        Body operatorBody = PlayerCamera.main?.body;
        if (operatorBody == null) return;

        operatorBody.eyeScareTime = 5f;
        operatorBody.overrideLookTime = 0.6f;
        operatorBody.overrideLookPos = pos;
        // The sacrifice is registered before the absolution check reads it.
        DeusEstMachina.RegisterSacrifice(operatorBody);
        if (!DeusEstMachina.AbsolvesDeath(operatorBody))
        {
            Vitals.Apply(operatorBody, 0f, 30f, 30f, -10f, 0f, 0f);
        }
        if (operatorBody.talker != null)
            GallanixMPBridge.SayOwn(operatorBody, Locale.GetCharacter("murderregret"), true);
        else
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.what_have_i_done"), false);   // untalking body → alert
    }

    // One or two distinct drops, picked by weight. Entries with a battery type
    // get that battery set on the spawned item.
    private static readonly DropEntry[] DropTable =
    {
        new DropEntry("augment_rtg", 1f, 1f),
        new DropEntry("augment_ts", 4f, 1f),
        new DropEntry("prosthetic_arm_scrap", 8f, 0.5f),
        new DropEntry("largebattery", 16f, 0.7f),
        new DropEntry("circuitboard", 16f, 1f),
        new DropEntry("bonesaw", 16f, 1f),
        new DropEntry("minilaserdrill", 16f, 0.5f, "mediumbattery")
    };

    private struct DropEntry
    {
        public string id;
        /// <summary>
        /// Weights are relative to the total of the entries still in play.
        /// </summary>
        public float weight;
        public float condition;
        public string battery;   // battery type to set on the drop
        public DropEntry(string id, float weight, float condition, string battery = null)
        {
            this.id = id;
            this.weight = weight;
            this.condition = condition;
            this.battery = battery;
        }
    }

    private static void DropRandomLoot(Vector3 pos)
    {
        if (DropTable.Length == 0) return;
        int first = WeightedPick(-1);
        if (first < 0) return;
        SpawnDrop(DropTable[first], pos);
        if (DropTable.Length < 2) return;
        // The second draw excludes the first index, so two drops are always distinct. It returns
        // -1 only when every other weight is zero.
        int second = WeightedPick(first);
        if (second >= 0) SpawnDrop(DropTable[second], pos);
    }

    // Weighted draw over the table, skipping `exclude`; -1 if nothing
    // can be drawn (all weights zero or no candidates)
    private static int WeightedPick(int exclude)
    {
        float total = 0f;
        for (int i = 0; i < DropTable.Length; i++)
            if (i != exclude)
                total += Mathf.Max(0f, DropTable[i].weight);
        if (total <= 0f) return -1;

        float roll = UnityEngine.Random.value * total;
        for (int i = 0; i < DropTable.Length; i++)
        {
            if (i == exclude) continue;
            roll -= Mathf.Max(0f, DropTable[i].weight);
            if (roll <= 0f) return i;
        }
        // Floating-point leftovers: fall back to the last candidate
        for (int i = DropTable.Length - 1; i >= 0; i--)
            if (i != exclude) return i;
        return -1;
    }

    private static void SpawnDrop(DropEntry e, Vector3 pos)
    {
        GameObject go = ProstheticsSpawn.Create(e.id,
                                (Vector2)(pos + (Vector3)(UnityEngine.Random.insideUnitCircle * 0.5f)),
                                UnityEngine.Random.Range(0f, 360f));
        Item item = go != null ? go.GetComponent<Item>() : null;
        // If the spawn fails, the battery and condition steps are skipped for this drop only.
        if (item == null)
        {
            ProstheticsPlugin.Log?.LogWarning("SurgeryMachine.Burst: drop '" + e.id + "' spawn failed");
            return;
        }
        Rigidbody2D rb = go.GetComponent<Rigidbody2D>();
        if (rb != null)
            rb.velocity = new Vector2(UnityEngine.Random.Range(-6f, 6f),
                                      UnityEngine.Random.Range(2f, 8f));
        if (!string.IsNullOrEmpty(e.battery))
        {
            BatteryItem powerSource = go.GetComponent<BatteryItem>();
            if (powerSource != null)
            {
                powerSource.batteryType = e.battery;
                // Capacity follows the battery type just set.
                powerSource.maxCharge = BatteryMax(e.battery);
            }
        }
        // Condition is clamped to 0..1 whatever the table says.
        item.condition = Mathf.Clamp01(e.condition);
    }

    // Capacity by battery type.
    private static float BatteryMax(string batteryId) =>
        batteryId == "largebattery" ? 300f
            : batteryId == "smallbattery" ? 50f : 100f; // mediumbattery/null

    // ------------------------------------------------------ flesh/blood splatter

    // Vanilla blood scatter: BloodExplosion drops around the burst,
    // 30-49 of them within ±3 x ±2.5.
    private static void SplatterBlood(Vector3 pos)
    {
        UnityEngine.Object blood = Resources.Load("BloodExplosion");
        if (blood == null) return;
        // Gives 30 to 49 drops, since the upper bound is exclusive.
        int count = UnityEngine.Random.Range(30, 50);
        for (int i = 0; i < count; i++)
        {
            Vector3 spot = pos + new Vector3(UnityEngine.Random.Range(-3f, 3f),
                                             UnityEngine.Random.Range(-2.5f, 2.5f), 0f);
            UnityEngine.Object.Instantiate(blood, spot, Quaternion.identity);
        }
    }

    // ----------------------------------------------------------- loot helpers

    // Scatters `count` prefabs within 0.5 units, each with a random kick; minibarrels
    // are additionally stocked with random liquids from the registry.
    private static void SpawnScatter(string id, Vector3 pos, int count)
    {
        UnityEngine.Object prefab = Resources.Load(id);
        if (prefab == null)
        {
            ProstheticsPlugin.Log?.LogWarning("SurgeryMachine.Burst: '" + id + "' prefab not found");
            return;
        }
        for (int i = 0; i < count; i++)
        {
            var go = UnityEngine.Object.Instantiate(prefab,
                                pos + (Vector3)(UnityEngine.Random.insideUnitCircle * 0.5f),
                                Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f))) as GameObject;
            Rigidbody2D rb = go != null ? go.GetComponent<Rigidbody2D>() : null;
            if (rb != null)
                rb.velocity = new Vector2(UnityEngine.Random.Range(-6f, 6f),
                                          UnityEngine.Random.Range(2f, 8f));
            // Each barrel is filled separately. A barrel without a WaterContainerItem stays empty.
            if (id == "minibarrel")
                FillRandomLiquid(go);
        }
    }

    // Adds 1-8 random liquids; the count leans toward low, and each amount leans
    // toward low, shrinking as the count grows.
    private static void FillRandomLiquid(GameObject barrel)
    {
        WaterContainerItem container = barrel != null ? barrel.GetComponent<WaterContainerItem>() : null;
        // An empty or missing liquid registry leaves the barrel untouched.
        if (container == null || Liquids.Registry == null || Liquids.Registry.Count == 0) return;

        // The product of two uniform values leans low, so RoundToInt gives 0 or 1 most of the time
        // and 8 only near value 1. A result of 0 is raised to 1.
        int liquidCount = Mathf.RoundToInt(UnityEngine.Random.value * UnityEngine.Random.value * 8f);
        if (liquidCount < 1) liquidCount = 1;
        for (int i = 0; i < liquidCount; i++)
        {
            string liquidId = RandomLiquidKey();
            if (liquidId != null)
                container.AddLiquid(liquidId, UnityEngine.Random.value * 10000f / liquidCount * UnityEngine.Random.value);
        }
    }

    private static string RandomLiquidKey()
    {
        int n = Liquids.Registry.Count;
        if (n == 0) return null;
        // Range with int arguments excludes the upper bound, so target is 0 to n-1. The key is
        // found by walking the enumeration to that position.
        int target = UnityEngine.Random.Range(0, n);
        int i = 0;
        foreach (var kv in Liquids.Registry)
        {
            if (i == target) return kv.Key;
            i++;
        }
        return null;
    }
}
