// The host's player actions that several jobs share; each goes through the game method the game itself would call.
using System;
using System.Linq;
using UnityEngine;

public static partial class PlayerActions
{
    // An item by id: one the player carries (unless a lying one is asked for), else the nearest one lying in the world (one
    // on a body, held by another player or fitted on a limb, is not to be had).
    static Item FindItem(string id, bool lying = false) =>
        (lying ? null : Player.GetAllItemsThorough().FirstOrDefault(i => i.id == id))
        ?? UnityEngine.Object.FindObjectsOfType<Item>().Where(i => i.id == id && i.GetComponentInParent<Body>() == null && i.GetComponentInParent<Limb>() == null)
            .OrderBy(i => Vector2.Distance(i.transform.position, Player.transform.position)).FirstOrDefault();

    static Limb FindLimb(string name) => Player.LimbByName(name) ?? throw new ArgumentException("no limb " + name);

    /// <summary>/key KEY: presses a key (a KeyCode name) for one frame.</summary>
    public static void Key(string[] a) => Input.Tap(Enum.Parse<KeyCode>(a[1], true));

    /// <summary>/pickup ITEM: picks up the nearest lying item of that id into a free hand.</summary>
    public static void Pickup(string[] a) => Player.AutoPickUpItem(FindItem(a[1], true));

    /// <summary>/use ITEM [LIMB]: uses a carried item, or drags it onto one of the player's limbs.</summary>
    public static void Use(string[] a)
    {
        Item item = FindItem(a[1]);
        if (item == null) { Console.WriteLine("[Host] no item " + a[1]); return; }
        if (a.Length > 2) PlayerCamera.main.DropItemOnLimb(item, FindLimb(a[2]));
        else Player.UseItem(item);
    }

    /// <summary>/drag ITEM: drags a carried item and lets go of it where the pointer is.</summary>
    public static void Drag(string[] a)
    {
        PlayerCamera.main.dragItem = FindItem(a[1]);
        Input.Release(KeyCode.Mouse0);
        GameHost.Frames(1);
    }

    /// <summary>/drop ITEM: drops a carried item.</summary>
    public static void Drop(string[] a) => Player.DropItem(FindItem(a[1]));

    /// <summary>/hit LIMB AMOUNT: the world hits one of the player's limbs.</summary>
    public static void Hit(string[] a) => FindLimb(a[1]).ImpactDamage(float.Parse(a[2]));

    /// <summary>/fall SPEED: the player lands at that speed.</summary>
    public static void Fall(string[] a)
    {
        Player.lastTimeStepVelocity = new Vector2(0f, -float.Parse(a[1]));
        Player.OnCollisionEnter2D(null);
    }

    /// <summary>/interact ID: uses the nearest building of that id, as the player's use key does.</summary>
    public static void Interact(string[] a)
    {
        BuildingEntity b = UnityEngine.Object.FindObjectsOfType<BuildingEntity>().Where(e => e.id == a[1])
            .OrderBy(e => Vector2.Distance(e.transform.position, Player.transform.position)).FirstOrDefault();
        if (b == null) Console.WriteLine("[Host] no building " + a[1]);
        else b.Interact();
    }

    /// <summary>/click LABEL: clicks the shown button with that label (its text, or its object's name).</summary>
    public static void Click(string[] a)
    {
        string label = string.Join(" ", a.Skip(1));
        UnityEngine.UI.Button b = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().FirstOrDefault(x => x.gameObject.activeInHierarchy
            && (string.Equals(x.name, label, StringComparison.OrdinalIgnoreCase) || string.Equals(x.name, "Btn_" + label, StringComparison.OrdinalIgnoreCase)
                || x.GetComponentsInChildren<TMPro.TMP_Text>(false).Any(t => string.Equals(t.text, label, StringComparison.OrdinalIgnoreCase))));
        if (b == null) Console.WriteLine("[Host] no button " + label);
        else b.onClick.Invoke();
    }

    public static void Save(string[] a) => SaveSystem.SaveGame();
    // The menu's continue button (during a run, on a new main menu first): a saved run is asked for, then the game loads it (TryLoadGame clears the flag when there is none).
    public static void Load(string[] a) { BackToMenu(); SaveSystem.loadedRun = true; SaveSystem.TryLoadGame(); }
    public static void Layer(string[] a) => WorldGeneration.world.NextLayer();
}
