// Stand-in for the game's main menu / run setup (PreRunScript) and its run settings: only the members this plug-in uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RunSetting
{
    public string name;
    public string divider;
    public object defaultValue;
    public RunSetting(string name, object defaultValue) { this.name = name; this.defaultValue = defaultValue; }
}

public class RunSettingBool : RunSetting
{
    public RunSettingBool(string name) : base(name, false) { }
}

public class RunSettingsPreset
{
    public string name;
    public Dictionary<string, object> presetValues = new Dictionary<string, object>();
    public RunSettingsPreset(string name) { this.name = name; }
}

public static class RunSettings
{
    public static List<RunSetting> settingTypes = new List<RunSetting>
    {
        new RunSettingBool("amputee") { divider = "challenges" },
        new RunSettingBool("unchipped"),
    };
    public static List<RunSettingsPreset> presets = new List<RunSettingsPreset>
    {
        new RunSettingsPreset("normal") { presetValues = { { "amputee", false } } },
        new RunSettingsPreset("amputee") { presetValues = { { "amputee", true } } },
    };
}

// One row of the run-settings screen.
public class RunSettingDisplay : MonoBehaviour
{
    public RunSetting associated;
    public object shownValue;

    public void UpdateSettingDisplay(Dictionary<string, object> settings)
    {
        if (associated != null && settings != null && settings.TryGetValue(associated.name, out var v)) shownValue = v;
    }

    // The player toggles the row: the menu's setting flips.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSetting()
    {
        var pre = PreRunScript.instance;
        if (pre == null || associated == null) return;
        pre.runSettings.TryGetValue(associated.name, out var v);
        pre.runSettings[associated.name] = !(v is bool b && b);
        UpdateSettingDisplay(pre.runSettings);
    }
}

public class PreRunScript : MonoBehaviour
{
    public static PreRunScript instance;
    public Dictionary<string, object> runSettings = new Dictionary<string, object>();
    public List<RunSettingDisplay> runSettingObjects = new List<RunSettingDisplay>();
    public RectTransform customSettingContent;
    public GameObject runSettingsScreen;
    public int selectedPreset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        SaveSystem.loadedRun = false;   // a fresh menu: no run loaded yet
        // The menu (with its screens) and the game's console, coroutine helper and settings menu are kept through scene loads:
        // the host and tests start later runs from this menu.
        DontDestroyOnLoad(gameObject);
        runSettingsScreen = new GameObject("RunSettingsScreen");
        runSettingsScreen.transform.SetParent(transform, false);
        runSettingsScreen.SetActive(false);
        var content = new GameObject("CustomSettingContent");
        content.transform.SetParent(transform, false);
        customSettingContent = content.AddComponent<RectTransform>();
        if (ConsoleScript.instance == null) DontDestroyOnLoad(new GameObject("Console").AddComponent<ConsoleScript>());
        if (CoUtils.instance == null) DontDestroyOnLoad(new GameObject("CoUtils").AddComponent<CoUtils>());
        if (FindObjectOfType<SettingsMenu>() == null) DontDestroyOnLoad(new GameObject("SettingsMenu").AddComponent<SettingsMenu>());
        // The game's item and recipe tables are built when the menu first loads.
        if (Item.GlobalItems.Count == 0) { Item.SetupItems(); Recipes.SetUpRecipes(); }
    }

    // Builds the rows from the setting types and loads the first preset.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        foreach (var d in runSettingObjects) if (d != null) Destroy(d.gameObject);
        runSettingObjects.Clear();
        foreach (var s in RunSettings.settingTypes)
        {
            var go = new GameObject("RunSetting_" + s.name);
            go.transform.SetParent(customSettingContent.transform, false);
            var d = go.AddComponent<RunSettingDisplay>();
            d.associated = s;
            runSettingObjects.Add(d);
        }
        ApplyPreset(selectedPreset);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }

    public void ApplyPreset(int index)
    {
        selectedPreset = index;
        runSettings.Clear();
        foreach (var s in RunSettings.settingTypes) runSettings[s.name] = s.defaultValue;
        if (index >= 0 && index < RunSettings.presets.Count)
            foreach (var kv in RunSettings.presets[index].presetValues) runSettings[kv.Key] = kv.Value;
        UpdateAllSettingDisplays();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAllSettingDisplays()
    {
        foreach (var d in runSettingObjects) if (d != null) d.UpdateSettingDisplay(runSettings);
    }

    // The menu's new-run button: the run-settings screen opens, and its start button starts the run.
    public void OpenRunSettings() => runSettingsScreen.SetActive(true);

    // Starts a new run: the world with the menu's settings, its first layer, the player's body and camera.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRun()
    {
        WorldGeneration.runSettings = new Dictionary<string, object>(runSettings);
        Recipes.SetUpRecipes();   // each run (and each load, which starts one) sets the recipes up anew
        // Loading the game scene ends the previous run: its world, bodies, items and machines go with the old scene.
        UnityEngine.SceneManagement.SceneManager.LoadScene("Game");
        var wg = new GameObject("World").AddComponent<WorldGeneration>();
        wg.SetUnchipped(runSettings.TryGetValue("unchipped", out var u) && u is bool ub && ub);
        wg.GenerateWorld();
        WoundView.specimenId = Random.Range(1, 1000);   // each run's player is a new specimen
        var body = Body.CreateCharacter(new Vector3(0f, 1f, 0f), true);
        var cam = new GameObject("Main Camera").AddComponent<PlayerCamera>();
        cam.body = body;
        // The amputee challenge starts the player without one arm or leg.
        if (runSettings.TryGetValue("amputee", out var a) && a is bool ab && ab && body.limbs.Length > 3)
            body.limbs[Random.Range(3, body.limbs.Length)].Dismember();
        Debug.Log("run started");
    }
}
