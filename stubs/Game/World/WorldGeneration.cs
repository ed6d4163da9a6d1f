// Stand-in for the game's world generator (WorldGeneration), its explosion parameters and float range: only the members this plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WorldGeneration : MonoBehaviour
{
    public enum OverrideSceneType { None, Tutorial, TutorialSmall }

    public static WorldGeneration world;
    public static Dictionary<string, object> runSettings = new Dictionary<string, object>();
    public static float globalDecayRate = 1f;
    public const int CHUNKSIZE = 16;
    static bool _unchipped;
    public static bool unchipped { get => _unchipped; private set => _unchipped = value; }

    public int biomeDepth;
    public OverrideSceneType biomeOverride;
    public bool cutsceneActive;
    public Material defaultMat;
    public bool generatingWorld;
    public bool worldExists;
    public int halfWidth = 200, halfHeight = 40;
    public float height = 80f;
    public int amountOfLayers = 9;
    public int totalTraveled;
    public float timeSinceFinishedGeneration;
    // Blocks of the current layer by position (0 = air); a missing entry is air.
    readonly Dictionary<Vector2Int, ushort> blocks = new Dictionary<Vector2Int, ushort>();
    // What the layer holds, for the host's look and the building/trader interactions.
    public readonly List<GameObject> entities = new List<GameObject>();

    void Awake() { world = this; RegisterDrillPodPrefab(); RegisterDropCapsulePrefab(); RegisterCreaturePrefabs(); RegisterSpentFuelPrefab(); RegisterTraderPrefab(); RegisterMedcratePrefab(); }

    // A prefab the game loads by id from Resources: an inactive building kept across scenes; null when it is there already.
    static GameObject NewPrefab(string id)
    {
        if (Resources.Load<GameObject>(id) != null) return null;
        var go = new GameObject(id);
        go.SetActive(false);
        go.AddComponent<BuildingEntity>().id = id;
        DontDestroyOnLoad(go);
        Resources.Add(id, go);
        return go;
    }

    // The spent-fuel cask's prefab (Resources "spentfuel"): a building that can be smashed.
    static void RegisterSpentFuelPrefab() => NewPrefab("spentfuel");

    // The drop capsule's prefab (Resources "dropcapsule"): a building with its capsule art and its hum.
    static void RegisterDropCapsulePrefab()
    {
        var go = NewPrefab("dropcapsule");
        if (go == null) return;
        var tex = new Texture2D(8, 16) { name = "dropcapsule" };
        for (int y = 0; y < 16; y++) for (int x = 0; x < 8; x++) tex.SetPixel(x, y, new Color(0.4f, 0.45f, 0.5f, 1f));
        go.AddComponent<SpriteRenderer>().sprite = Sprite.Create(tex, new Rect(0f, 0f, 8f, 16f), new Vector2(0.5f, 0f), 16f);
        go.AddComponent<AudioSource>().loop = true;
    }

    // The creatures' prefabs (Resources by id): a spider with its building entity.
    static void RegisterCreaturePrefabs()
    {
        foreach (var id in new[] { "shadecrawler", "wallbiter", "overgrowntick", "thornbackyoung" })
        {
            var go = NewPrefab(id);
            if (go == null) continue;
            go.GetComponent<BuildingEntity>().animal = true;
            go.AddComponent<BoxCollider2D>();
            go.AddComponent<SpiderHandler>();
        }
    }

    // The medical crate's prefab (Resources "medcrate"): a heavy crate with a body, a collider of its material and its fall damage.
    static void RegisterMedcratePrefab()
    {
        var go = NewPrefab("medcrate");
        if (go == null) return;
        go.AddComponent<Rigidbody2D>().mass = 5f;
        go.AddComponent<BoxCollider2D>().sharedMaterial = new PhysicsMaterial2D { name = "crate" };
        go.AddComponent<DamagingCrate>();
    }

    // The trader's prefab (Resources "trader"): a building with its trader script.
    static void RegisterTraderPrefab() => NewPrefab("trader")?.AddComponent<TraderScript>();

    // The drill pod's prefab (Resources "drillpod"): a building with its use and its pod script.
    static void RegisterDrillPodPrefab()
    {
        var go = NewPrefab("drillpod");
        if (go == null) return;
        go.AddComponent<UsableObject>();
        go.AddComponent<DrillPod>();
    }

    void Update() { if (!generatingWorld && worldExists) timeSinceFinishedGeneration += Time.deltaTime; }

    public void SetUnchipped(bool b) { unchipped = b; }

    public Vector2Int WorldToBlockPos(Vector2 pos) => new Vector2Int(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y));

    public ushort GetBlock(Vector2Int pos) => blocks.TryGetValue(pos, out var b) ? b : (ushort)0;

    public void SetBlockNoUpdate(Vector2Int pos, ushort block) { if (block == 0) blocks.Remove(pos); else blocks[pos] = block; }

    public void UpdateChunkClosest(Vector2Int pos) { }

    public void GenerateBlockCircle(Vector2 center, int radius, ushort block, float chance, float falloff, bool a, bool b, bool c)
    {
        for (int x = -radius; x <= radius; x++)
            for (int y = -radius; y <= radius; y++)
            {
                if (x * x + y * y > radius * radius) continue;
                if (UnityEngine.Random.value > chance) continue;
                { var at = WorldToBlockPos(center); SetBlockNoUpdate(new Vector2Int(at.x + x, at.y + y), block); }
            }
    }

    public static void CreateDamageNumber(Vector3 pos, int amount) { Debug.Log("damage " + amount + " at " + pos); }

    // Damages every body within range, falling off with distance, and every building.
    public static void CreateExplosion(ExplosionParams p)
    {
        Debug.Log("explosion at " + p.position + " range " + p.range);
        foreach (var body in UnityEngine.Object.FindObjectsOfType<Body>())
        {
            float d = Vector2.Distance(body.transform.position, p.position);
            if (d > p.range || body.limbs == null) continue;
            float f = 1f - d / Mathf.Max(p.range, 0.01f);
            foreach (var limb in body.limbs)
            {
                if (limb == null || limb.dismembered) continue;
                limb.muscleHealth -= p.muscleDamage.Random() * f;
                limb.skinHealth -= p.skinDamage.Random() * f;
                limb.bleedAmount += p.bleedAmount.Random() * f;
            }
        }
        foreach (var be in UnityEngine.Object.FindObjectsOfType<BuildingEntity>())
        {
            float d = Vector2.Distance(be.transform.position, p.position);
            if (d > p.range) continue;
            be.health -= p.structuralDamage * (1f - d / Mathf.Max(p.range, 0.01f));
            be.CheckDamage();
        }
    }

    // Generates the current layer over the next frame: ground, structures, hazards, buildings, traders, crates and capsules.
    public void GenerateWorld()
    {
        generatingWorld = true;
        worldExists = false;
        timeSinceFinishedGeneration = 0f;
        StartCoroutine(Generate());
    }

    IEnumerator Generate()
    {
        foreach (var go in entities) if (go != null) Destroy(go);
        ClearBuildings();
        entities.Clear();
        blocks.Clear();
        yield return null;   // the last layer is gone at the end of this frame: the new one is built on the next
        for (int x = -halfWidth; x < halfWidth; x++) SetBlockNoUpdate(new Vector2Int(x, -1), 1);
        // The floor's collider, on the Ground layer, for raycasts that look for the ground.
        var floor = new GameObject("Ground") { layer = LayerMask.NameToLayer("Ground") };
        floor.transform.SetParent(transform, false);
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider2D>().size = new Vector2(halfWidth * 2f, 1f);
        entities.Add(floor);
        WorldGenerateStructures();
        foreach (var (name, trap) in LayerEntities()) DistributeEntities(NewEntity(name), trap);
        DistributeMiniBarrels();
        GenerateDropCapsules();
        generatingWorld = false;
        worldExists = true;
        Debug.Log("layer " + biomeDepth + " generated: " + entities.Count + " entities");
    }

    // One of each hazard and a trader, a scrap eater, a bio terminal and a medical crate per layer; the lab at the end of the last layer.
    IEnumerable<(string, bool)> LayerEntities()
    {
        if (biomeDepth >= amountOfLayers - 1) yield return ("endlab", false);
        foreach (var t in new[] { "turret", "ceilingturret", "sidestabber", "soundcannon", "sawblade", "radioactive", "piston", "mine", "gunmine", "laserdrone", "jumppad", "groundglass", "fan", "coil", "beartrap", "barbedfence" })
            yield return (t, true);
        foreach (var t in new[] { "trader", "scrapeater", "bioterminal", "medcrate" }) yield return (t, false);
    }

    GameObject NewEntity(string name)
    {
        var prefab = Resources.Load<GameObject>(name);
        var go = prefab != null ? Instantiate(prefab) : new GameObject(name);
        go.name = name;
        return go;
    }

    static readonly Dictionary<string, Type> EntityTypes = new Dictionary<string, Type>
    {
        { "turret", typeof(TurretScript) }, { "ceilingturret", typeof(CeilingTurret) }, { "sidestabber", typeof(SpikeStabberScript) },
        { "soundcannon", typeof(SoundCannon) }, { "sawblade", typeof(SawbladeScript) }, { "radioactive", typeof(RadioactiveObject) },
        { "piston", typeof(PistonScript) }, { "mine", typeof(MineScript) }, { "gunmine", typeof(GunmineScript) },
        { "laserdrone", typeof(LaserDroneScript) }, { "jumppad", typeof(JumpPadScript) }, { "groundglass", typeof(GroundGlass) },
        { "fan", typeof(FanTrap) }, { "coil", typeof(CoilScript) }, { "beartrap", typeof(BearTrap) }, { "barbedfence", typeof(BarbedFence) },
        { "trader", typeof(TraderScript) }, { "scrapeater", typeof(ScrapEaterScript) }, { "bioterminal", typeof(BioTerminalScript) }, { "endlab", typeof(EndLabScript) },
    };

    // Places one entity at a free spot on the floor; traps get their script, the rest are buildings; a medical crate is filled from the medical loot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DistributeEntities(GameObject basObj, bool isTrap)
    {
        if (basObj == null) return;
        basObj.transform.SetParent(transform, false);
        basObj.transform.position = new Vector3(UnityEngine.Random.Range(-halfWidth + 5, halfWidth - 5), 0f, 0f);
        if (!isTrap && basObj.GetComponent<BuildingEntity>() == null)
        {
            var be = basObj.AddComponent<BuildingEntity>();
            be.id = basObj.name;
        }
        if (EntityTypes.TryGetValue(basObj.name, out var t) && basObj.GetComponent(t) == null) basObj.AddComponent(t);
        for (int i = 0; i < 2 && basObj.name == "medcrate"; i++) if (ItemLootPool.RandomFromPool("medical").Item1 is string loot) basObj.GetComponent<BuildingEntity>().loot.Add(loot);
        entities.Add(basObj);
    }

    // The last layer's world goes: every building placed on it (crates, capsules, machines, creatures), whoever placed it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ClearBuildings() { foreach (var b in FindObjectsOfType<BuildingEntity>()) Destroy(b.gameObject); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DistributeMiniBarrels() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDropCapsules() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WorldGenerateStructures() { }

    // Moving on to the next layer: the depth grows, one peak (30% of a layer's height) is travelled and a new layer is generated;
    // the player is put back at the start. After the last layer (the end lab's) a new loop starts at depth 1: depth 0 is the
    // run's first layer only, so the first loop has amountOfLayers peaks and each later one a peak less.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextLayer()
    {
        biomeDepth = biomeDepth >= amountOfLayers - 1 ? 1 : biomeDepth + 1;
        totalTraveled += (int)(height * 0.3f);
        GenerateWorld();
        if (PlayerCamera.main?.body != null) PlayerCamera.main.body.transform.position = new Vector3(0f, 1f, 0f);
    }
}

public class ExplosionParams
{
    public Vector3 position;
    public float range;
    public float structuralDamage;
    public RangeF muscleDamage;
    public RangeF skinDamage;
    public float velocity;
    public RangeF bleedAmount;
}

public struct RangeF
{
    public float min, max;
    public RangeF(float min, float max) { this.min = min; this.max = max; }
    public float Random() => UnityEngine.Random.Range(min, max);
}
