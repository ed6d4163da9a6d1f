// Stand-in for the game's inventory and usable-object components (InventorySlot, Container, Wearable, WearableExtension, BatteryItem,
// GunScript, TourniquetScript, UsableObject, Openable, UITooltip): only the members this plug-in uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// One inventory slot of a body; the item it holds is its transform's first child.
public class InventorySlot : MonoBehaviour
{
    public Limb limb;
    public List<Limb> useLimbs = new List<Limb>();
    public bool isHand;
    public bool canPickUp = true;
}

// A bag: the items it carries are children of its transform.
public class Container : MonoBehaviour
{
    public float GetEncumberance()
    {
        float w = 0f;
        foreach (Transform t in transform) { var it = t.GetComponent<Item>(); if (it != null) w += it.totalWeight; }
        return w;
    }

    public void UnloadItem(Item item, Body body)
    {
        if (item == null || item.transform.parent != transform) return;
        item.transform.SetParent(body != null ? null : transform.parent);
        item.transform.position = transform.position;
        item.gameObject.SetActive(true);
        if (item.rb != null) item.rb.simulated = true;
    }
}

// A worn item: draws extra sprites on the other limbs it covers.
public class Wearable : MonoBehaviour
{
    public string[] secondaryLimbs = new string[0];
    public Sprite[] secondaryLimbSprites = new Sprite[0];
    public GameObject[] secondaryObjects = new GameObject[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateSprites(Body body)
    {
        ClearSprites();
        secondaryObjects = new GameObject[secondaryLimbs.Length];
        for (int i = 0; i < secondaryLimbs.Length && i < secondaryLimbSprites.Length; i++)
        {
            var limb = body.LimbByName(secondaryLimbs[i]);
            if (limb == null || limb.dismembered) continue;
            var go = new GameObject(secondaryLimbs[i], typeof(SpriteRenderer), typeof(WearableExtension));
            go.transform.SetParent(limb.transform);
            go.GetComponent<SpriteRenderer>().sprite = secondaryLimbSprites[i];
            go.GetComponent<WearableExtension>().reference = GetComponent<Item>();
            secondaryObjects[i] = go;
        }
    }

    public void ClearSprites()
    {
        if (secondaryObjects == null) return;
        foreach (var go in secondaryObjects) if (go != null) Destroy(go);
        secondaryObjects = new GameObject[0];
    }
}

public class WearableExtension : MonoBehaviour
{
    public Item reference;
}

// A device's battery slot; the charge is the item's condition.
public class BatteryItem : MonoBehaviour
{
    public enum BatteryPreset { Normal, Micro, Big, HighCapacity, AnyBattery }

    public BatteryPreset preset;
    public string batteryType = "";
    public bool hasCharge, notSpawnWithBattery;
    // A cell is in while the slot names one (taking it out clears the name).
    public bool hasBattery => !string.IsNullOrEmpty(batteryType);
    public float maxCharge;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        var item = GetComponent<Item>();
        if (notSpawnWithBattery || item == null) { batteryType = ""; return; }
        batteryType = preset switch
        {
            BatteryPreset.Micro => "smallbattery",
            BatteryPreset.Big or BatteryPreset.HighCapacity => "largebattery",
            _ => "mediumbattery"
        };
        maxCharge = Item.GetItem(batteryType) is BatteryInfo bi ? bi.maxCharge : 100f;
        item.condition = Random.Range(0.25f, 1f);
    }

    private void Update()
    {
        var item = GetComponent<Item>();
        hasCharge = hasBattery && item != null && item.condition > 0f;
    }
}

public class GunScript : MonoBehaviour
{
    public enum RoundInChamber { Empty, Loaded, Spent }

    public RoundInChamber roundInChamber;
    public int roundsInMag, magCapacity = 8;
    public float knockBack = 5f;

    // One shot: the chambered round goes off, the gun kicks back, and the next round is chambered from the magazine.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire()
    {
        if (roundInChamber != RoundInChamber.Loaded) return;
        roundInChamber = RoundInChamber.Spent;
        var rb = GetComponent<Rigidbody2D>();
        if (rb != null) rb.velocity -= (Vector2)transform.right * knockBack;
        if (roundsInMag > 0) { roundsInMag--; roundInChamber = RoundInChamber.Loaded; }
    }
}

public class TourniquetScript : MonoBehaviour
{
    // The limb and every limb below it (farther from the heart), following the limbs' connections.
    public static List<Limb> GetLowerLimbs(Limb limb, List<Limb> list = null)
    {
        list ??= new List<Limb>();
        if (limb == null || list.Contains(limb)) return list;
        list.Add(limb);
        foreach (var c in limb.connectedLimbs)
            if (c != null && c.distanceToHeart > limb.distanceToHeart) GetLowerLimbs(c, list);
        return list;
    }
}

// Something in the world the player can use ("E"); the use reaches the object's OnUse scripts (e.g. Openable).
public class UsableObject : MonoBehaviour
{
    public bool didLangString;
    public string toggleString = "";
}

// A lockable crate/door: opens directly, or through the keypad minigame with its code.
public class Openable : MonoBehaviour
{
    public bool instantOpen, isKeypad;
    private string code;

    private void Start()
    {
        if (string.IsNullOrEmpty(code)) code = Random.Range(1000, 10000).ToString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUse()
    {
        var b = GetComponent<BuildingEntity>();
        if (isKeypad && !instantOpen)
        {
            if (string.IsNullOrEmpty(code)) Start();
            if (MinigameBase.main != null && MinigameBase.main.currentMinigame == null)
                MinigameBase.main.StartMinigame(new KeypadMinigame(code, b), null);
            return;
        }
        if (b != null) { b.health = 0f; b.CheckDamage(); }
    }
}

public class UITooltip : MonoBehaviour
{
    public string tipName = "", tipDesc = "";
    public bool skipLocale;
}
