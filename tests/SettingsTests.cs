// The mod's settings tab, the main menu (update check, alternate background), the run settings and the challenges.
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using UnityEngine;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// Every test opens the tab through its button, the way a player would, so the rows are built
    /// before they are driven.
    /// </summary>
    static string OpenTab() => Game.Run("/click ValsarelsProstheticsTabButton");

    /// <summary>
    /// FindObjectsOfType returns only active objects, and the activeInHierarchy filter also drops
    /// any whose parent is hidden; null means nothing by that name is on screen.
    /// </summary>
    static GameObject Shown(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject)
        .FirstOrDefault(g => g.name == name && g.activeInHierarchy);

    [Fact]
    public void SettingsTabIsAddedOnceAndShowsItsRows()
    {
        OpenTab();
        var menu = UnityEngine.Object.FindObjectOfType<SettingsMenu>();
        // The settings menu's button list must hold exactly one button with the tab's name.
        Assert.Single(menu.buttons, b => b.name == "ValsarelsProstheticsTabButton");
        string[] shown = UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Select(t => t.text).ToArray();
        // Each expected row label, the version header included, must appear among the visible
        // texts.
        foreach (string row in new[] { "Prosthetics 1.1.5", "Hotbar position", "Use keypad keys for the hotbar", "Reset hotbar keys", "Grappling hook key",
            "Eye flashlight key", "Cybernetics panel key", "Gameplay sounds", "UI sounds", "Welding flash brightness", "Black welding flash",
            "Alternate menu background", "Credits" })
            Assert.Contains(row, shown);
        OpenTab();                                                   // opened again: rows rebuilt, not doubled
        // Destroyed rows linger until the end of the frame in Unity, so the short wait lets the
        // old set go before counting; two "Gameplay sounds" labels would mean the rows were
        // doubled.
        Game.Run("/wait 0.02");
        Assert.Single(UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>(), t => t.text == "Gameplay sounds");
    }

    [Fact]
    public void HotbarRowsAreKeptInPrefs()
    {
        OpenTab();
        Game.Run("/setting Hotbar position 3", "/setting Use keypad keys for the hotbar on");
        // The rows write straight to PlayerPrefs: the position as 3 and the keypad toggle as 1.
        Assert.Equal(3, PlayerPrefs.GetInt("ProstheticsMod_HotbarPos"));
        Assert.Equal(1, PlayerPrefs.GetInt("ProstheticsMod_HotbarKeypad"));
        // A bind is set directly, and Reset removes that key, so GetInt falls back to its default
        // of -1.
        PlayerPrefs.SetInt("ProstheticsMod_HotbarBind_augment_rtg", (int)KeyCode.Alpha5);
        Game.Run("/click Reset");
        Assert.Equal(-1, PlayerPrefs.GetInt("ProstheticsMod_HotbarBind_augment_rtg", -1));
        // The rows are put back so later tests start from the default hotbar layout.
        Game.Run("/setting Hotbar position 0", "/setting Use keypad keys for the hotbar off");
    }

    [Fact]
    public void KeyRowsRebindTheModsKeys()
    {
        OpenTab();
        // The row is clicked by its current key label, K, and then J is pressed, so the
        // cybernetics key is stored as J's KeyCode value.
        Game.Run("/click K", "/key J");
        Assert.Equal((int)KeyCode.J, PlayerPrefs.GetInt("ProstheticsMod_KeyBind_cybernetics"));
        Game.Run("/click J", "/key Escape");                         // Escape cancels: the key stays
        Assert.Contains("J", UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Select(t => t.text));
        Assert.Equal((int)KeyCode.J, PlayerPrefs.GetInt("ProstheticsMod_KeyBind_cybernetics"));
        // Binding back to K matters because the volume test presses K to open the panel.
        Game.Run("/click J", "/key K");
    }

    [Fact]
    public void VolumeSlidersAreKeptInPrefs()
    {
        OpenTab();
        Game.Run("/setting Gameplay sounds 0.3", "/setting UI sounds 0.6");
        // Both values are compared to three decimal places because the sliders store floats.
        Assert.Equal(0.3f, PlayerPrefs.GetFloat("prosthetics.modvol.gameplay", -1f), 3);
        Assert.Equal(0.6f, PlayerPrefs.GetFloat("prosthetics.modvol.ui", -1f), 3);
        // The gameplay slider's label shows 0.3 as "30%".
        Assert.Contains("30%", UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Select(t => t.text));
        Game.NewRun();
        // The inspect output names the clip with the volume it played at, 0.60, which is the UI
        // value and not the gameplay one.
        Assert.Contains("AugmentAudio/cybermenu@0.60", Game.Run("/key K", "/wait 0.1", "/inspect"));   // the panel's blip, at the UI volume
        Game.Run("cybernetics");
        OpenTab();
        // Both volumes go back to full so later tests hear the defaults.
        Game.Run("/setting Gameplay sounds 1", "/setting UI sounds 1");
    }

    [Fact]
    public void WeldFlashTakesItsBrightnessAndColourFromTheTab()
    {
        OpenTab();
        Game.Run("/setting Welding flash brightness 0.4", "/setting Black welding flash on");
        // The brightness and the black toggle are stored under their own PlayerPrefs keys.
        Assert.Equal(0.4f, PlayerPrefs.GetFloat("prosthetics.weldflash.brightness", -1f), 3);
        Assert.Equal(1, PlayerPrefs.GetInt("prosthetics.weldflash.black"));
        Game.NewRun();
        // Using the plasmacutter on a titanium arm is what produces the welding flash checked
        // next.
        Game.Run("prosthetics titanium", "spawn plasmacutter", "/pickup plasmacutter", "/use plasmacutter UpArmF");
        // With the black toggle on, the flash colour is 0 and its alpha equals the 0.4 brightness.
        Assert.Contains("[Look] flash: colour=0 alpha=0.40", Game.Run("/trace 2", "/look"));
        Game.Run("/trace");
        OpenTab();
        // Full brightness and the normal flash colour are restored for later tests.
        Game.Run("/setting Welding flash brightness 1", "/setting Black welding flash off");
    }

    [Fact]
    public void AltMenuBackgroundFollowsItsToggleAndEachMenuStart()
    {
        OpenTab();
        // Switching the toggle logs the change right away.
        Assert.Contains("[AltMenu] background alternate", Game.Run("/setting Alternate menu background on"));
        Assert.Equal(1, PlayerPrefs.GetInt("prosthetics.altmenu"));
        // A fresh main menu reads the pref and shows the alternate background.
        Game.Run("/menu", "/wait 0.02");
        Assert.NotNull(Shown("ProstheticsAltMenuBackground"));
        OpenTab();
        Assert.Contains("[AltMenu] background default", Game.Run("/setting Alternate menu background off"));
        // Turning the toggle off hides the background at once, without another menu start.
        Assert.Null(Shown("ProstheticsAltMenuBackground"));
    }

    [Fact]
    public void CreditsOpenFromTheCornerAndCloseWithEscape()
    {
        OpenTab();
        Game.Run("/click Credits");
        Assert.NotNull(Shown("ProstheticsCredits"));
        // Escape closes the credits, and the wait lets the panel go inactive before the check.
        Game.Run("/key Escape", "/wait 0.02");
        Assert.Null(Shown("ProstheticsCredits"));
    }

    [Fact]
    public void UpdateCheckAsksItsAddressAndTellsOfANewVersion()
    {
        Assert.Contains("[Update] Error", Game.StartupLog);          // no address set: no request, an error
        // Port 0 asks the system for a free port; the listener is stopped so HttpListener can take
        // that same port on the loopback address.
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // The server answers one request with the text 9.9.9 and a newline; it answers no later
        // request.
        server.BeginGetContext(r =>
        {
            var ctx = server.EndGetContext(r);
            byte[] body = System.Text.Encoding.UTF8.GetBytes("9.9.9\n");
            ctx.Response.OutputStream.Write(body);
            ctx.Response.Close();
        }, null);
        // The address is the updater's setting; the check runs once per process, so it is set back to not-yet-checked.
        PlayerPrefs.SetString("prosthetics.updateurl", $"http://127.0.0.1:{port}/version");
        Type updater = typeof(ProstheticsPlugin).Assembly.GetType("NexusUpdater");
        FieldInfo state = updater.GetField("_state", BindingFlags.Static | BindingFlags.NonPublic);
        // The updater's enum type is reached only through reflection here, so Enum.ToObject builds
        // its value 0 from the field's type.
        state.SetValue(null, Enum.ToObject(state.FieldType, 0));
        // Starting the main menu runs the check.
        string log = Game.Run("/menu");
        // The reply comes in on another thread, so the log is polled for up to 200 rounds, each a
        // 10 ms sleep plus a 0.02 wait, with every round's output added to the log.
        for (int i = 0; i < 200 && !log.Contains("[Update] Outdated"); i++) { System.Threading.Thread.Sleep(10); log += Game.Run("/wait 0.02"); }
        // The log names both the served version and the running 1.1.5, which matches the tab's
        // header.
        Assert.Contains("[Update] Outdated (latest 9.9.9, this 1.1.5)", log);
        // The menu's updater button opens a popup, and afterwards the settings tab shows the
        // new-version line and an update button.
        Game.Run("/click UpdaterButton");
        Assert.NotNull(Shown("UpdaterPopup"));
        OpenTab();
        Assert.Contains("New version available: 9.9.9", UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Select(t => t.text));
        Assert.NotNull(Shown("UpdateButton"));
    }

    [Fact]
    public void RunSettingRowsAreAddedOnceWithPresetDefaults()
    {
        // The startup log shows that the wooden start row was injected when the game loaded.
        Assert.Contains("WoodenStart: injected woodenstart RunSettingBool", Game.StartupLog);
        foreach (string name in new[] { "disablestructs", "structsalways", "disablebrainmods", "woodenstart", "prostheticmodonly" })
        {
            // Each of the mod's five settings appears exactly once in the game's list.
            Assert.Single(RunSettings.settingTypes, s => s.name == name);
            // In every preset, prostheticmodonly starts true and the other four start false.
            Assert.All(RunSettings.presets, p => Assert.Equal(name == "prostheticmodonly", p.presetValues[name]));
        }
        // The amputee preset still has its own amputee value set to true after the mod's settings
        // are added.
        Assert.Equal(true, RunSettings.presets.First(p => p.name == "amputee").presetValues["amputee"]);   // kept
        // Locale returning something other than the key shows that a text exists for the row.
        Assert.NotEqual("runsetdisablebrainmods", Locale.GetOther("runsetdisablebrainmods"));
    }

    [Fact]
    public void DisabledBrainModsPlaceNoNeuromodCrates()
    {
        // Brain mods are off and structures always on: the minilab proves the mod's structures
        // were placed, yet none of them brought a neuromod box.
        Game.Run("/menu", "/wait 0.02", "/runsetting disablebrainmods", "/runsetting structsalways", "/newrun");
        // Four layers give the spawner several chances to place a crate.
        string log = Game.Run("/layer", "/layer", "/layer", "/layer");
        Assert.DoesNotContain("neuromod_box: spawned", log);
        Assert.DoesNotContain("augment_box: spawned", log);
        Assert.Contains("structure prosthetics_minilab placed", log);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<BuildingEntity>(), b => b.id == "neuromod_box");   // nor by the mod's structures
        // Going back to the menu and starting a default run keeps later tests from inheriting
        // these settings.
        Game.Run("/menu", "/wait 0.02", "/newrun");
    }

    [Fact]
    public void StructureSettingsSpawnTheModsStructuresAlwaysOrNever()
    {
        Game.Run("/menu", "/wait 0.02", "/runsetting structsalways");
        string always = Game.Run("/newrun", "/layer", "/layer");
        Assert.Contains("structure prosthetics_minilab placed", always);
        Game.Run("/menu", "/wait 0.02", "/runsetting disablestructs");   // a new menu starts from the preset
        // Across four layers, no structure whose id begins with prosthetics_ is placed.
        Assert.DoesNotContain("structure prosthetics_", Game.Run("/newrun", "/layer", "/layer", "/layer", "/layer"));
        Game.Run("/menu", "/wait 0.02", "/newrun");
    }

    [Fact]
    public void ModdedOnlyHidesTheAmputeeRowAndTheGamesProstheses()
    {
        Game.Run("/menu", "/wait 0.02");
        RunSettingDisplay amputee() => PreRunScript.instance.runSettingObjects.First(d => d.associated.name == "amputee");
        Assert.False(amputee().gameObject.activeSelf);                // prostheticmodonly is on by default
        Assert.Equal(false, PreRunScript.instance.runSettings["amputee"]);
        // The game's own three prostheses get an INT of 999 on their recipes and are removed from
        // every loot pool.
        Assert.All(Recipes.recipes.Where(r => r.result.id is "peglimb" or "steelprosthesis" or "peo"), r => Assert.Equal(999, r.INT));
        Assert.DoesNotContain(ItemLootPool.pool.Values.SelectMany(v => v), id => id is "peglimb" or "steelprosthesis" or "peo");
        Game.Run("/newrun", "/wait 0.1");
        // Every item in the medcrate loot is in the medical category, and none is one of the three
        // prostheses.
        var loot = UnityEngine.Object.FindObjectsOfType<BuildingEntity>().Where(b => b.id == "medcrate").SelectMany(b => b.loot).ToList();
        Assert.NotEmpty(loot);                                                        // the layer's crate is filled from the medical loot
        Assert.All(loot, id => Assert.Equal("medical", Item.GetItem(id).category));
        Assert.DoesNotContain(loot, id => id is "peglimb" or "steelprosthesis" or "peo");
        Game.Run("/runsetting prostheticmodonly");                  // typed during the run: on a new main menu
        // The amputee row shows again on that new menu.
        Assert.True(amputee().gameObject.activeSelf);
        Game.Run("/newrun", "/study 500", "spawn stick", "spawn rope", "spawn flimsyknife");   // the new run sets the recipes up again
        Assert.Contains("crafted peglimb", Game.Run("/craft peglimb"));                          // the game's own peg limb is back
        Game.Run("/menu", "/wait 0.02", "/newrun");
    }

    [Fact]
    public void WoodenStartBeginsWithFourWoodenLimbsAndNoAchievement()
    {
        Game.Run("/menu", "/wait 0.02", "/runsetting woodenstart");
        string log = Game.Run("/newrun", "/wait 1");
        Body p = Game.Player;
        // The wooden start renames the player, fits wood to both upper arms and both thighs, gives
        // a flimsy knife and takes an eye.
        Assert.Equal("Pinocchio", p.name);
        foreach (string limb in new[] { "UpArmF", "UpArmB", "ThighF", "ThighB" })
            Assert.Equal("wood", p.LimbByName(limb).GetComponent<ProstheticLimb>().kindId);
        Assert.Contains(p.GetAllItemsThorough(), i => i.id == "flimsyknife");
        Assert.True(p.eyeGone);
        // TRANSHUMANIST is not unlocked by the run's start, and not by fitting scrap later in that
        // run.
        Assert.DoesNotContain("achievement unlocked: TRANSHUMANIST", log + Game.Run("prosthetics scrap"));
        // Loading the run's save logs that the wooden start was skipped, so it is not applied a
        // second time.
        Assert.Contains("WoodenStart: skipped", Game.Run("/save", "/load", "/wait 0.5"));
        Game.Run("/menu", "/wait 0.02", "/newrun");
        // In a run without the wooden start, the same command does unlock the achievement.
        Assert.Contains("achievement unlocked: TRANSHUMANIST", Game.Run("prosthetics scrap"));
    }
}
