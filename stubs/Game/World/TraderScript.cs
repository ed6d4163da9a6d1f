// Stand-in for the game's trader (TraderScript) and its stock entries (TraderItem): only the members this plug-in uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TraderItem
{
    public string id;
    public int value;
    public TraderScript.TraderItemPreference preference;
    public bool bought;
}

public class TraderScript : MonoBehaviour
{
    public enum TraderItemPreference { love, like, neutral, dislike, hate }

    public static int MAX_VALUE_GIVEN = 100;
    public const float MeetRange = 6f, DeathHealth = 150f;
    public int character;
    public Transform head;
    public Talker talker;
    public float reputation = 50f;
    public float hostility;
    public float minHugReputation = 60f;
    public int valueGiven, totalValueGiven;
    public List<TraderItem> items = new List<TraderItem>();
    public bool met, dead, screenOpen;
    public string screenText;
    int freeAmount;
    bool didDeathMoodDebuff;
    float swingTimer;
    BuildingEntity build;

    void Awake()
    {
        character = Random.Range(0, 3);
        build = GetComponent<BuildingEntity>();
        if (build == null) { build = gameObject.AddComponent<BuildingEntity>(); build.id = "trader"; }
        build.health = 400f;
        talker = GetComponent<Talker>() ?? gameObject.AddComponent<Talker>();
        head = new GameObject("Head").transform;
        head.SetParent(transform, false);
    }

    void Start() { GenerateInventory(); }

    Body Player => PlayerCamera.main != null ? PlayerCamera.main.body : null;

    void Update()
    {
        if (dead) return;
        if (build != null && build.health <= DeathHealth) { Die(); return; }
        var body = Player;
        if (body == null) return;
        bool near = Vector2.Distance(body.transform.position, transform.position) < MeetRange;
        if (near && !met) MeetPlayer();
        else if (!near && met) { met = false; screenOpen = false; }
        if (hostility >= 100f && near && (swingTimer -= Time.deltaTime) <= 0f) { swingTimer = 1f; Swing(); }
        // Unity sends OnWillRenderObject only while a renderer on the object is visible to a
        // camera, but this stub creates no renderer, so it calls the method itself: Update calls
        // it each frame, and Die calls it once. Once the trader is dead, Update returns early, so
        // the call in Die is the one that applies the mood debuff.
        OnWillRenderObject();
    }

    void Die()
    {
        dead = true;
        screenOpen = false;
        Debug.Log("trader " + character + " died");
        OnWillRenderObject();
    }

    // Stock: a few of the game's own items the trader wants or offers, sorted by preference (mods add their own stock).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateInventory()
    {
        items.Clear();
        var ids = new List<string>(Item.BaseItemIds);
        for (int i = 0; i < 5 && ids.Count > 0; i++)
            items.Add(new TraderItem { id = ids[Random.Range(0, ids.Count)], value = Random.Range(5, 40), preference = (TraderItemPreference)Random.Range(0, 5) });
        items.Sort((a, b) => a.preference.CompareTo(b.preference));
    }

    // The player comes near: the trader greets the player and opens the trade screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MeetPlayer()
    {
        met = true;
        screenOpen = true;
        talker?.Talk(Locale.GetCharacter("tradermeet", character), null, false, false);
        UpdateScreen();
    }

    public void UpdateScreen()
    {
        var s = new System.Text.StringBuilder($"trader {character} rep {reputation:0} given {valueGiven} free {freeAmount}");
        foreach (var it in items) s.Append($"\n {it.id} {it.value} {it.preference}{(it.bought ? " (bought)" : "")}");
        screenText = s.ToString();
    }

    // The player gives the item in hand: its worth counts towards what the trader gives back.
    public void GiveItem(Item item)
    {
        if (dead || item == null) return;
        var entry = items.Find(t => t.id == item.id && !t.bought);
        int worth = entry != null ? entry.value : item.Stats != null ? item.Stats.GetValue(item) : 5;   // else what the item is worth
        valueGiven = Mathf.Min(MAX_VALUE_GIVEN, valueGiven + worth);
        totalValueGiven = Mathf.Min(MAX_VALUE_GIVEN, totalValueGiven + worth);
        reputation += worth * 0.2f;
        Destroy(item.gameObject);
        UpdateScreen();
    }

    // The player takes an item of the stock, paid by what was given (or a free pick).
    public bool Buy(int index)
    {
        if (dead || index < 0 || index >= items.Count || items[index].bought) return false;
        var it = items[index];
        if (freeAmount > 0) freeAmount--;
        else if (valueGiven >= it.value) valueGiven -= it.value;
        else { talker?.Talk(Locale.GetCharacter("tradernotenough", character), null, false, false); return false; }
        it.bought = true;
        Utils.Create(it.id, (Vector2)transform.position + Vector2.up, 0f);
        UpdateScreen();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryHaggle()
    {
        if (dead) return;
        if (Random.value < reputation / 200f) { valueGiven = Mathf.Min(MAX_VALUE_GIVEN, valueGiven + 5); talker?.Talk(Locale.GetCharacter("traderhagglesuccess", character), null, false, false); }
        else { reputation -= 5f; talker?.Talk(Locale.GetCharacter("traderhagglefail", character), null, false, false); }
        UpdateScreen();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Threaten()
    {
        if (dead) return;
        reputation *= 0.3f;
        if (Random.value > 0.5f) { freeAmount += 2; talker?.Talk(Locale.GetCharacter("traderthreatensuccess", character), null, false, false); }
        else hostility = 100f;
        UpdateScreen();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryHug()
    {
        var body = Player;
        if (dead || body == null) return;
        if (reputation < minHugReputation || body.dirtyness > 50f) { reputation -= 10f; talker?.Talk(Locale.GetCharacter("traderhugfail", character), null, false, false); return; }
        body.happiness += 10f;
        talker?.Talk(Locale.GetCharacter("traderhug", character), null, false, false);
    }

    // A hostile trader bites the player: a random attached limb is hurt and torn off at no muscle left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Swing()
    {
        var body = Player;
        if (dead || body?.limbs == null) return;
        var targets = new List<Limb>();
        foreach (var l in body.limbs) if (l != null && !l.dismembered && !l.isHead) targets.Add(l);
        if (targets.Count == 0) return;
        var limb = targets[Random.Range(0, targets.Count)];
        limb.muscleHealth -= 40f;
        limb.skinHealth -= 30f;
        limb.bleedAmount += 5f;
        limb.pain += 30f;
        if (limb.muscleHealth <= 0f) limb.Dismember();
    }

    // The trader's death weighs on the player once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnWillRenderObject()
    {
        if (!dead || didDeathMoodDebuff) return;
        didDeathMoodDebuff = true;
        var body = Player;
        if (body == null) return;
        body.happiness -= 20f;
        body.traumaAmount += 15f;
        body.sicknessAmount += 10f;
    }
}
