// Stand-in for the game's save system (SaveSystem): only the members this plug-in uses, saving the run to a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

public class SaveSystem : MonoBehaviour
{
    public static bool loadedRun;

    public class LimbSave
    {
        public float muscle, skin, bleed, pain; public bool dismembered, broken, infected; public Limb.ProstheticInfo prosthetic;

        public static LimbSave Of(Limb l) => new LimbSave { muscle = l.muscleHealth, skin = l.skinHealth, bleed = l.bleedAmount, pain = l.pain,
            dismembered = l.dismembered, broken = l.broken, infected = l.infected, prosthetic = l.prostheticInfo };

        public void Apply(Limb l)
        {
            if (prosthetic.hasProsthetic) l.AttachProsthetic(prosthetic, false);
            l.muscleHealth = muscle; l.skinHealth = skin; l.bleedAmount = bleed; l.pain = pain; l.broken = broken; l.infected = infected;
            if (dismembered && !l.dismembered) l.Dismember();
        }
    }
    public class ItemSave { public string id; public float condition; public int slot; }
    public class RecipeSave { public int INT; public bool hasMadeBefore; }
    public class RunSave
    {
        public int depth, totalTraveled, specimen;
        public bool unchipped;
        public Dictionary<string, JsonElement> settings = new Dictionary<string, JsonElement>();
        public float happiness, trauma, sickness;
        public bool alive = true;
        public List<LimbSave> limbs = new List<LimbSave>();
        public List<ItemSave> items = new List<ItemSave>();
        public List<RecipeSave> recipes = new List<RecipeSave>();   // by recipe index
    }

    public static string SavePath => Path.Combine(Application.persistentDataPath, "save.json");

    // Writes the run: the layer, the specimen number, the run settings, the player's body and items, and each recipe's INT
    // and made-before flag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveGame()
    {
        var body = PlayerCamera.main?.body;
        var wg = WorldGeneration.world;
        if (body == null || wg == null) { Debug.Log("nothing to save"); return; }
        var save = new RunSave
        {
            depth = wg.biomeDepth, totalTraveled = wg.totalTraveled, specimen = WoundView.specimenId, unchipped = WorldGeneration.unchipped,
            happiness = body.happiness, trauma = body.traumaAmount, sickness = body.sicknessAmount, alive = body.alive,
        };
        foreach (var kv in WorldGeneration.runSettings) save.settings[kv.Key] = JsonSerializer.SerializeToElement(kv.Value);
        foreach (var l in body.limbs) save.limbs.Add(LimbSave.Of(l));
        for (int i = 0; i < body.slots.Length; i++)
        {
            var it = body.GetItem(i);
            if (it != null) save.items.Add(new ItemSave { id = it.id, condition = it.condition, slot = i });
        }
        foreach (var r in Recipes.recipes) save.recipes.Add(new RecipeSave { INT = r.INT, hasMadeBefore = r.hasMadeBefore });
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(SavePath, JsonSerializer.Serialize(save, new JsonSerializerOptions { IncludeFields = true }));
        Debug.Log("game saved to " + SavePath);
    }

    static object Value(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.True => true, JsonValueKind.False => false,
        JsonValueKind.Number => e.TryGetInt32(out var i) ? i : e.GetSingle(),
        JsonValueKind.String => e.GetString(), _ => null,
    };

    // Loads the saved run if there is one: the run is started from the menu with the saved settings, then the body is restored.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TryLoadGame()
    {
        loadedRun = File.Exists(SavePath);
        if (!loadedRun) { Debug.Log("no save to load"); return; }
        var save = JsonSerializer.Deserialize<RunSave>(File.ReadAllText(SavePath), new JsonSerializerOptions { IncludeFields = true });
        var pre = PreRunScript.instance ?? new GameObject("PreRun").AddComponent<PreRunScript>();
        pre.runSettings.Clear();
        foreach (var kv in save.settings) pre.runSettings[kv.Key] = Value(kv.Value);
        pre.StartRun();
        var wg = WorldGeneration.world;
        wg.SetUnchipped(save.unchipped);
        wg.totalTraveled = save.totalTraveled;
        WoundView.specimenId = save.specimen;
        wg.biomeDepth = save.depth;   // the layer is generated on the next frame, at the saved depth
        for (int i = 0; i < save.recipes.Count && i < Recipes.recipes.Count; i++)
            (Recipes.recipes[i].INT, Recipes.recipes[i].hasMadeBefore) = (save.recipes[i].INT, save.recipes[i].hasMadeBefore);
        var body = PlayerCamera.main.body;
        body.happiness = save.happiness; body.traumaAmount = save.trauma; body.sicknessAmount = save.sickness; body.alive = save.alive;
        for (int i = 0; i < save.limbs.Count && i < body.limbs.Length; i++) save.limbs[i].Apply(body.limbs[i]);
        foreach (var s in save.items)
        {
            var go = Utils.Create(s.id, body.transform.position, 0f);
            var it = go != null ? go.GetComponent<Item>() : null;
            if (it == null) continue;
            it.condition = s.condition;
            body.PickUpItem(it, s.slot, true);
        }
        Debug.Log("game loaded from " + SavePath);
    }
}
