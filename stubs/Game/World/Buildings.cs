// Stand-in for the game's placed buildings (BuildingEntity, DamagingCrate, DrillPod, EndLabScript, ScrapEaterScript, BioTerminalScript): only the members this plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BuildingEntity : MonoBehaviour
{
    public string id;
    public float health = 100f;
    public string description;
    public bool skipDescriptionSet;
    public bool animal;
    public bool ignoreBodyOptimize;
    public Vector2Int blockPlacedOn;
    public bool background;
    // What the building holds (a crate's loot), dropped where it breaks.
    public List<string> loot = new List<string>();

    public void Backgroundify() { background = true; }

    // Called after the building takes damage: at no health it breaks apart.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDamage()
    {
        if (health > 0f || this == null) return;
        Debug.Log("building " + id + " destroyed");
        foreach (var item in loot) Utils.Create(item, (Vector2)transform.position + Vector2.up * 0.5f, 0f);
        loot.Clear();
        Destroy(gameObject);
    }

    public void Damage(float amount) { health -= amount; CheckDamage(); }

    // The player uses the building: the game sends OnUse to its scripts.
    public void Interact()
    {
        foreach (var c in GetComponents<MonoBehaviour>())
            c.GetType().GetMethod("OnUse", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
    }
}

public class DamagingCrate : MonoBehaviour
{
    public int type;
    public AudioClip stalactiteHitSound;
}

public class DrillPod : MonoBehaviour
{
    void OnUse() { Debug.Log("drill pod set up"); }
}

public class EndLabScript : MonoBehaviour
{
    public bool escaped;

    // The ending: an unchipped player escapes, a chipped one is taken by the scientists.
    IEnumerator ScientistCutscene()
    {
        if (WorldGeneration.world != null) WorldGeneration.world.cutsceneActive = true;
        yield return null;
        escaped = WorldGeneration.unchipped;
        Debug.Log(escaped ? "ending: escaped" : "ending: taken by the scientists");
        if (WorldGeneration.world != null) WorldGeneration.world.cutsceneActive = false;
    }

    // Reaching the lab's exit starts the ending.
    void OnUse() { StartCoroutine(ScientistCutscene()); }
}

public class ScrapEaterScript : MonoBehaviour
{
    public static int target = 10;
    public int scrapAmount;
    public BuildingEntity build;

    void Awake() { build = GetComponent<BuildingEntity>(); }

    // Fed scrap from the player's hand; opens once it has eaten enough.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUse()
    {
        var body = PlayerCamera.main?.body;
        if (body == null || scrapAmount >= target) return;
        Item held = body.HoldingItem(body.handSlot) ? body.GetItem(body.handSlot) : null;
        if (held == null || held.id != "scrapmetal") { PlayerCamera.main.DoAlert("needs scrap", false); return; }
        Destroy(held.gameObject);
        scrapAmount++;
        if (scrapAmount >= target && build != null) build.Backgroundify();
    }
}

public class BioTerminalScript : MonoBehaviour
{
    public bool used;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUse()
    {
        if (used) return;
        used = true;
        var b = GetComponent<BuildingEntity>();
        if (b != null) b.Backgroundify();
        Debug.Log("bio terminal opened");
    }
}
