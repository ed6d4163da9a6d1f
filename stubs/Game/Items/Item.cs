// Stand-in for the game's Item class (item table, spawning, decay, amputation/repair/defibrillation helpers): only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Item : MonoBehaviour
{
    public class DefibInfo
    {
        public Limb limb;
        public Body body;
    }

    public static Dictionary<string, ItemInfo> GlobalItems = new Dictionary<string, ItemInfo>();
    // The game's own items (those SetupItems adds), as against the ones mods add to GlobalItems.
    internal static readonly HashSet<string> BaseItemIds = new HashSet<string>();

    public string id;
    public string fullName;
    public float condition = 1f;
    public float decayMultiplier = 1f;

    public ItemInfo Stats => id != null && GlobalItems != null && GlobalItems.TryGetValue(id, out var i) ? i : null;
    public BatteryItem battery => GetComponent<BatteryItem>();
    public Rigidbody2D rb => GetComponent<Rigidbody2D>();
    public float totalWeight
    {
        get
        {
            var s = Stats;
            float w = s == null ? 0f : s.weight * (s.scaleWeightWithCondition ? Mathf.Clamp01(condition) : 1f);
            var wc = GetComponent<WaterContainerItem>();
            if (wc != null) foreach (var l in wc.stack) w += l.amount * 0.001f;
            var con = GetComponent<Container>();
            if (con != null) w += con.GetEncumberance();
            return w;
        }
    }

    public static ItemInfo GetItem(string id) => id != null && GlobalItems.TryGetValue(id, out var i) ? i : null;

    // The game's own base items that this plug-in names by id.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetupItems()
    {
        GlobalItems ??= new Dictionary<string, ItemInfo>();
        foreach (var m in new[] { "scrapmetal", "scrapcube", "scrappanel", "scraptube", "bundleofwires", "titaniumsheet", "titaniumrod", "titaniumslab",
            "woodscraps", "woodcube", "circuitboard", "processedcopper", "plasticchunk", "stick", "nails", "woodpanel", "rope", "lightbulb", "lcdscreen", "flexiglass",
            "turbulentcrystalshard", "soothingcrystalshard", "emissivecrystalshard", "digestioncrystalshard", "autoinjector", "lockpickingkit" })
            Add(m, new ItemInfo { category = "material", weight = 0.3f, value = 5f, combineable = true });
        Add("flimsyknife", new ItemInfo { category = "tool", tags = "tool", weight = 0.2f, value = 4f, destroyAtZeroCondition = true, qualities = { new CraftingQuality("cutting", 10f) } });
        Add("hammer", new ItemInfo { category = "tool", tags = "tool", weight = 1f, value = 10f, qualities = { new CraftingQuality("hammering", 20f) } });
        Add("makeshiftwrench", new ItemInfo { category = "tool", tags = "tool", weight = 0.5f, value = 6f, usableOnLimb = true,
            useLimbAction = (limb, item) => { if (limb.dislocated) limb.UnDislocate(); } });   // puts a dislocated joint back
        foreach (var t in new[] { "plasmacutter", "minilaserdrill" })
            Add(t, new ItemInfo { category = "tool", weight = 1f, value = 30f, tags = "battery-powered" });
        foreach (var g in new[] { "safetyglasses", "autozoomgoggles", "blindfold" })
            Add(g, new ItemInfo { category = "utility", weight = 0.2f, value = 8f, wearable = true, desiredWearLimb = "Head", wearSlotId = "eyes" });
        // Paired wearables: worn on the front limb, with a sprite on the back one.
        foreach (var (w, slot, front, back) in new[] { ("gloves", "hands", "HandF", "HandB"), ("boots", "feet", "FootF", "FootB") })
        {
            Add(w, new ItemInfo { category = "utility", weight = 0.3f, value = 8f, wearable = true, desiredWearLimb = front, wearSlotId = slot });
            var wear = Resources.Load<GameObject>(w).GetComponent<Wearable>();
            wear.secondaryLimbs = new[] { back };
            wear.secondaryLimbSprites = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero, 16f) };
        }
        Add("grapplinghook", new ItemInfo { category = "tool", weight = 1.5f, value = 40f, tags = "battery-powered", usable = true,
            useAction = (body, item) => item.GetComponent<GrapplingHook>()?.Use(body) });
        Resources.Load<GameObject>("grapplinghook").AddComponent<GrapplingHook>();
        // A gun: the left mouse button fires the chambered round.
        Add("pistol", new ItemInfo { category = "weapon", tags = "gun", weight = 1f, value = 50f, usable = true,
            useAction = (body, item) => item.GetComponent<GunScript>()?.Fire() });
        var pistol = Resources.Load<GameObject>("pistol").AddComponent<GunScript>();
        pistol.roundInChamber = GunScript.RoundInChamber.Loaded;
        pistol.roundsInMag = 7;
        Add("smallbattery", new BatteryInfo { category = "battery", weight = 0.1f, value = 10f, tags = "battery", maxCharge = 50f });
        Add("mediumbattery", new BatteryInfo { category = "battery", weight = 0.3f, value = 20f, tags = "battery", maxCharge = 100f });
        Add("largebattery", new BatteryInfo { category = "battery", weight = 0.8f, value = 40f, tags = "battery", maxCharge = 250f });
        Add("rippeddressing", new ItemInfo { category = "medical", weight = 0.05f, value = 2f, destroyAtZeroCondition = true, usableOnLimb = true,
            useLimbAction = (limb, item) => { limb.skinHealth = Mathf.Min(100f, limb.skinHealth + 10f); item.condition -= 0.25f; } });
        Add("neuralbooster", new ItemInfo { category = "medical", weight = 0.1f, value = 30f, usable = true, destroyAtZeroCondition = true,
            useAction = (body, item) => { foreach (var l in body.limbs) l.muscleHealth = Mathf.Min(100f, l.muscleHealth + 20f); item.condition = 0f; } });
        Add("lrd", new ItemInfo { category = "medical", weight = 1f, value = 60f, usableOnLimb = true, tags = "battery-powered",
            useLimbAction = (limb, item) => { if (item.condition < 0.1f) return; foreach (var l in TourniquetScript.GetLowerLimbs(limb)) { l.muscleHealth = Mathf.Min(100f, l.muscleHealth + 10f); l.skinHealth = Mathf.Min(100f, l.skinHealth + 10f); } item.condition -= 0.1f; } });
        // Held and used on the limb under the pointer, not applied like a dressing.
        Add("defibrillator", new ItemInfo { category = "medical", weight = 1.5f, value = 50f, usable = true, tags = "battery-powered",
            useAction = (body, item) => { var limb = PlayerCamera.main?.selectedLimb; if (limb == null || item.condition < 0.25f) return; item.condition -= 0.25f; Defibrillate(new DefibInfo { limb = limb, body = limb.body }); } });
        foreach (var p in new[] { "peglimb", "steelprosthesis", "peo" })
            Add(p, new ItemInfo { category = "medical", weight = 2f, value = 40f, usableOnLimb = true, useLimbAction = AttachVanillaProsthesis });
        Add("waterbottle", new LiquidItemInfo { category = "container", weight = 0.1f, value = 3f, usable = true, capacity = 500f, useAction = (body, item) => item.GetComponent<WaterContainerItem>()?.Drink(body, 100f) });
        Add("biochemvial", new LiquidItemInfo { category = "container", weight = 0.1f, value = 10f, usable = true, capacity = 100f, autoFill = true,
            defaultContents = { new LiquidStack { liquidId = "biochem", amount = 100f } }, useAction = (body, item) => item.GetComponent<WaterContainerItem>()?.Drink(body, 50f) });
        Add("braingrowvial", new LiquidItemInfo { category = "container", weight = 0.1f, value = 10f, usable = true, capacity = 100f, autoFill = true,
            defaultContents = { new LiquidStack { liquidId = "braingrow", amount = 100f } }, useAction = (body, item) => item.GetComponent<WaterContainerItem>()?.Drink(body, 50f) });
        // Biting a closed stonefruit open takes a rested body and costs stamina, energy and head pain; then it is eaten.
        Add("stonefruitclosed", new ItemInfo { category = "food", weight = 0.3f, value = 3f, usable = true, destroyAtZeroCondition = true,
            useAction = (body, item) => { if (body.stamina <= 30f) return; body.stamina -= 30f; body.energy -= 5f; body.limbs[0].pain += 10f; body.Eat(15f, 0.1f, 10); item.condition = 0f; } });
        // Internal organs, and a mini barrel (a liquid container).
        Add("internalorgans", new ItemInfo { category = "food", weight = 1f, value = 5f });
        Add("minibarrel", new LiquidItemInfo { category = "container", weight = 2f, value = 15f, capacity = 10000f });
        ItemLootPool.InitializePool();
    }

    static void Add(string id, ItemInfo info)
    {
        info.fullName = id;
        info.rec = new Recognition(1);
        info.SetTags();
        GlobalItems[id] = info;
        BaseItemIds.Add(id);
        var prefab = BuildPrefab(id, info);
        UnityEngine.Object.DontDestroyOnLoad(prefab);
        Resources.Add(id, prefab);
    }

    // An inactive template GameObject for an item id, as a prefab would be.
    public static GameObject BuildPrefab(string id, ItemInfo info)
    {
        var go = new GameObject(id);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("Item");
        go.AddComponent<SpriteRenderer>();
        go.AddComponent<Rigidbody2D>();
        go.AddComponent<BoxCollider2D>();
        var it = go.AddComponent<Item>();
        it.id = id;
        if (info is LiquidItemInfo) go.AddComponent<WaterContainerItem>();
        if (info.HasTag("battery-powered")) go.AddComponent<BatteryItem>();
        if (info.wearable) go.AddComponent<Wearable>();
        return go;
    }

    // Creates a live item by id at a position: from its template if there is one, else built from Item.GlobalItems.
    public static GameObject Spawn(string id, Vector2 pos, float rot)
    {
        var prefab = Resources.Load<GameObject>(id);
        if (prefab == null)
        {
            var info = GetItem(id);
            if (info == null) return null;
            var made = BuildPrefab(id, info);
            made.transform.position = pos;
            made.transform.rotation = Quaternion.Euler(0f, 0f, rot);
            made.SetActive(true);
            return made;
        }
        var go = UnityEngine.Object.Instantiate(prefab, (Vector3)pos, Quaternion.Euler(0f, 0f, rot));
        go.name = id;
        go.SetActive(true);
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (Stats != null && string.IsNullOrEmpty(fullName)) fullName = Stats.fullName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (string.IsNullOrEmpty(fullName) && Stats != null) fullName = Stats.fullName;
    }

    private void Update()
    {
        HandleDecay();
        var s = Stats;
        if (s != null && s.destroyAtZeroCondition && condition <= 0f) Destroy(gameObject);
    }

    // Condition lost over time (food rots etc.).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDecay()
    {
        var s = Stats;
        if (s == null || s.rotSpeed <= 0f) return;
        condition = Mathf.Max(0f, condition - s.rotSpeed * decayMultiplier * WorldGeneration.globalDecayRate * Time.deltaTime);
    }

    public void SetCondition(float cond) => condition = cond;

    public bool TryGetParentContainer(ref Container container)
    {
        container = transform.parent != null ? transform.parent.GetComponentInParent<Container>() : null;
        return container != null;
    }

    // Cuts a limb off (or takes a prosthesis off) with a saw.
    public static void DoAmputate(Item item, Limb limb)
    {
        if (limb == null || limb.dismembered) return;
        if (item != null) item.condition -= 0.05f;
        limb.Dismember();
    }

    public static Limb.ProstheticInfo PegLimbInfo() => new Limb.ProstheticInfo
    {
        hasProsthetic = true, itemId = "peglimb", forceChange = -0.2f, armorChange = 0f, destroyItem = "stick",
        appearancePath = "Sprites/peglimboverlay", maxHoles = 8, r = 0.6f, g = 0.45f, b = 0.3f
    };

    // Starts the repair minigame on a prosthesis with `holes` holes to patch.
    public static void TryProsthesisRepair(Item item, Limb limb, int holes, string prosthesisId)
    {
        if (MinigameBase.main == null || MinigameBase.main.currentMinigame != null || limb == null) return;
        MinigameBase.main.StartMinigame(new ProsthesisRepairMinigame(limb, holes), item);
    }

    // An electric shock to a limb: burns the skin, hurts, and restarts a stopped heart.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Defibrillate(DefibInfo info)
    {
        var limb = info?.limb;
        if (limb == null) return;
        limb.skinHealth = Mathf.Max(0f, limb.skinHealth - 5f);
        limb.pain += 10f;
    }

    static void AttachVanillaProsthesis(Limb limb, Item item)
    {
        if (limb == null || !limb.dismembered) return;
        var info = item.id == "peglimb" ? PegLimbInfo() : new Limb.ProstheticInfo { hasProsthetic = true, itemId = item.id, maxHoles = 15 };
        limb.AttachProsthetic(info, true);
        Destroy(item.gameObject);
    }
}
