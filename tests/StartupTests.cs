// Start-up: the plug-in starts as the loader starts it, every patch class applies, Awake runs to its end,
// and each part it sets up at start is in place in the game.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks that the plug-in starts cleanly and that everything it sets up at start is in place. Most
/// checks read Game.StartupLog, the log written once when the plug-in loaded, for exact marker
/// lines, then look the same parts up in the game's own registries. Some tests also drive a run
/// through Game.Run console commands and check its output. One test starts a separate host through
/// HostRun with optional mods enabled, so that its log can be compared with the default start. The
/// defensive-patch test swaps Console.Out for a while and restores it in a finally block, so later
/// tests still write to the shared console.
/// </summary>
public class StartupTests
{
    /// <summary>
    /// Gives a new, unused directory path for each call: the Guid in "N" format is 32 hex digits
    /// with no hyphens. A host started on it therefore never sees another test's saves.
    /// </summary>
    internal static string NewDataDir() => Path.Combine(Path.GetTempPath(), "prosthetics-host-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A start counts as clean only when none of these three markers appears. The bare "Exception"
    /// substring catches any logged exception, whatever its type.
    /// </summary>
    static void AssertCleanStart(string log)
    {
        Assert.DoesNotContain("FAILED and was SKIPPED", log);
        Assert.DoesNotContain("skipped — those features are inactive", log);
        Assert.DoesNotContain("Exception", log);
    }

    [Fact]
    public void PluginStartsWithEveryPatchClassAppliedAndAwakeRunsToItsEnd()
    {
        AssertCleanStart(Game.StartupLog);
        // Every kind must be in the registry: All with the ContainsKey method group fails if any
        // one of the four ids is missing.
        Assert.True(new[] { "scrap", "wood", "titanium", "copper" }.All(ProstheticKinds.Registry.ContainsKey));
        Assert.NotNull(ConsoleScript.SearchExact("prosthetics"));   // registered by Awake's last steps
        Game.NewRun();
        // The log checked is the one from the first commands of a new run, not the start-up log.
        AssertCleanStart(Game.Run("/wait 2", "/look"));               // the first frames of a run
    }

    [Fact]
    public void OptionalModsAreDetectedAndTheirBridgesStart()
    {
        Assert.Contains("GallanixMP state: NOT INSTALLED", Game.StartupLog);
        Assert.Contains("QoL Unknown: NOT INSTALLED", Game.StartupLog);
        Assert.Contains("NewFirearms: NOT INSTALLED", Game.StartupLog);
        Assert.DoesNotContain("[NewFirearmsBridge]", Game.StartupLog);
        // The port is 20000 plus the process id modulo 20000, so it is always between 20000 and
        // 39999 and differs between concurrent test processes. For example, process id 45123 gives
        // 5123 and port 25123.
        string log = HostRun.Run(NewDataDir(), "--mp server --port " + (20000 + Environment.ProcessId % 20000) + " --with qol,newfirearms,gunsaw", "/wait 1");
        AssertCleanStart(log);
        Assert.Contains("GallanixMP state: INSTALLED AND ACTIVE", log);
        Assert.Contains("GallanixMP detected  - prosthetic sync enabled", log);
        Assert.Contains("QoLSlotMirror: patched save=True load=True delete=True", log);
        Assert.Contains("NewFirearms: INSTALLED", log);
        Assert.Contains("Gunsaw Genetics: detected", log);
    }

    [Fact]
    public void RunSettingsAreOnTheRunSetupScreenOnce()
    {
        Assert.Contains("WoodenStart: injected woodenstart RunSettingBool", Game.StartupLog);
        // Collects the names of the settings behind every row on the run setup screen.
        var rows = PreRunScript.instance.runSettingObjects.Select(r => r.associated.name).ToList();
        foreach (string s in new[] { "disablestructs", "structsalways", "disablebrainmods", "woodenstart", "prostheticmodonly" })
            Assert.Single(rows, s);
        // Every preset turns prostheticmodonly on and leaves woodenstart off.
        Assert.All(RunSettings.presets, p => Assert.Equal(true, p.presetValues["prostheticmodonly"]));
        Assert.All(RunSettings.presets, p => Assert.Equal(false, p.presetValues["woodenstart"]));
        Assert.Equal("Disable Brain Mods", Locale.other["runsetdisablebrainmods"]);
    }

    [Fact]
    public void WoodenStartGivesFourWoodenLimbsAnEmptySocketAndAKnife()
    {
        // The setting is turned off in the finally block, so a failed assertion cannot leave later
        // runs starting wooden.
        Game.Run("/runsetting woodenstart");
        try
        {
            Body b = Game.NewRun();
            Assert.Equal("Pinocchio", b.name);
            // The ?. gives null for a limb with no ProstheticLimb, so a missing prosthetic fails
            // the Equal instead of throwing. Index 3 is the limb the surgery tests name UpArmF.
            foreach (int i in new[] { 3, 6, 9, 12 }) Assert.Equal("wood", b.limbs[i].GetComponent<ProstheticLimb>()?.kindId);
            Assert.True(b.eyeGone);
            Assert.Contains("slot 2: flimsyknife", Game.Run("/look"));
            // Loading a save must not apply the wooden start a second time.
            Assert.Contains("WoodenStart: skipped — this is a save load", Game.Run("/save", "/load"));
        }
        finally { Game.Run("/runsetting woodenstart off"); }
        // Once the setting is off, a new run has no prosthetic on limb 3.
        Assert.Null(Game.NewRun().limbs[3].GetComponent<ProstheticLimb>());
    }

    [Fact]
    public void ItemsBuildingsLiquidsAndStructuresAreRegistered()
    {
        // The whole log line must match, so both the count of Register calls and the 24/24 found
        // in GlobalItems are checked exactly.
        Assert.Contains("ProstheticsSetupPatch: Register calls=31, in GlobalItems=24/24", Game.StartupLog);
        foreach (string id in new[] { "prosthetic_arm_titanium", "prosthetic_jaw_copper", "prosthetic_eye", "augment_implant_tool",
                     "neuromod_lockin", "welding_goggles", "cerebral_extractor", "pandora_box", "relic_brainchip" })
            Assert.NotNull(Item.GetItem(id));
        foreach (string id in new[] { "augment_box", "neuromod_box", "pandora_capsule", "surgery_machine" })
            Assert.True(CUCoreLib.Registries.BuildingEntityRegistry.RegisteredBuildings.ContainsKey(id), id);
        Assert.Contains("spawned surgery_machine", Game.Run("spawn surgery_machine"));
        Assert.Contains("[Pandora] liquids registered: cerebralsoup", Game.StartupLog);
        Assert.True(Liquids.Registry.ContainsKey("cerebralsoup") && Liquids.Registry.ContainsKey("neuralconnectomes"));
        Assert.Contains("[Prion] braingrow wired as the cure", Game.StartupLog);
        Assert.Contains("[Structures] registered 'prosthetics_minilab' from mini-lab.ms2.json: True", Game.StartupLog);
        Assert.Contains("[Structures] registered 'prosthetics_augmentstorage' from AugmentStorage.ms2.json: True", Game.StartupLog);
    }

    [Fact]
    public void RecipesAreRegisteredWithTheirIntelligenceAndNeverLackAnIcon()
    {
        // Single also fails when two recipes give the same result id.
        Recipe Of(string id) => Recipes.recipes.Single(r => r.result.id == id);
        Assert.Equal(8, Of("prosthetic_arm_wood").INT);
        Assert.Equal(19, Of("prosthetic_eye").INT);
        Assert.True(Of("plasticfork").specialKnown);
        // Rebuilding the list must bring back the INT values and known flags.
        Recipes.SetUpRecipes();                 // the game rebuilds its recipe list: INT and known flags come back
        Assert.Equal(19, Of("prosthetic_eye").INT);
        Assert.True(Of("welding_goggles").specialKnown);
        Game.NewRun();
        Game.Run("spawn plasticchunk", "spawn flimsyknife", "/craft plasticfork", "/save");
        Assert.True(Of("plasticfork").hasMadeBefore);
        // The /newrun output must show the restore, and the made-before flag must then be cleared.
        // Loading the save afterwards must set it again.
        Assert.Contains("[RecipeReset] restored", Game.Run("/newrun"));   // each run sets the recipes up again, made-before undone
        Assert.False(Of("plasticfork").hasMadeBefore);
        Game.Run("/load");
        Assert.True(Of("plasticfork").hasMadeBefore);                      // the save keeps it
        Game.NewRun();
        // Only non-liquid recipes need a sprite. The check runs after a fresh run, so every recipe
        // has been set up again.
        Assert.All(Recipes.recipes.Where(r => !r.result.isLiquid), r => Assert.NotNull(r.resultSprite.Item1));
    }

    [Fact]
    public void MoodlesAssetsLocaleAndCommandsAreInPlace()
    {
        Assert.Contains("[Moodles] wetness-debuff moodle contributors registered", Game.StartupLog);
        Assert.Contains("[Moodles] icon sprites loaded:", Game.StartupLog);
        Assert.Contains("prosthetic sprites folder:", Game.StartupLog);
        Assert.Contains("[Deus] preloaded", Game.StartupLog);
        Assert.Equal("Scrap Prosthetic Arm", Locale.items["prosthetic_arm_scrap"]);
        // Each command must be registered under its exact name.
        foreach (string c in new[] { "prosthetics", "cybernetics", "neuromods", "prion", "deusestmachina", "dumpsprite" })
            Assert.NotNull(ConsoleScript.SearchExact(c));
        Assert.Contains("[Prion] wrapped the 'heal' command so it also cures prions", Game.StartupLog);
    }

    [Fact]
    public void DefensivePatchesDropABrokenUseAndTheBlockSpam()
    {
        Body b = Game.NewRun();
        var log = new StringWriter();
        TextWriter shared = Console.Out;
        Console.SetOut(log);
        try
        {
            // Passing no item must not throw and must not write anything to the console.
            b.UseItem(null);                                   // the game's use path given no item
            Debug.Log("Wrong block position! (3, 4)");
            Debug.Log("an ordinary line");
        }
        finally { Console.SetOut(shared); }
        // Only the ordinary line may reach the captured output. The block-position message and any
        // output from the null use must be dropped.
        Assert.Equal("an ordinary line", log.ToString().Trim());
    }
}
