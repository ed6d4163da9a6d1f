// Save and load: the prosthetic state inside the game save, the older sidecar files, and what a load gives back.
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

public class SaveLoadTests
{
    /// <summary>
    /// Every save and sidecar path below is under this folder, so the tests read and edit the same
    /// files the game writes.
    /// </summary>
    static string Dir => Application.persistentDataPath;
    static string SaveFile => Path.Combine(Dir, "save.json");
    static Limb L(string name) => Game.Player.LimbByName(name);

    // Rewrites the save file on disk as an older game would have left it.
    static void EditSave(System.Action<JsonObject> edit)
    {
        // The save must already exist, so each caller saves before editing; File.ReadAllText
        // throws if the file is missing.
        var j = JsonNode.Parse(File.ReadAllText(SaveFile)).AsObject();
        edit(j);
        File.WriteAllText(SaveFile, j.ToJsonString());
    }

    [Fact]
    public void SaveCarriesEachLimbsStateInTheGameSave()
    {
        // This startup line shows the save payload was switched on before any run; without it the
        // path lookups below would meet a missing node.
        Assert.Contains("[ModSave] save.sv payload: on", Game.StartupLog);
        Game.NewRun();
        Game.Run("prosthetics scrap", "/save");
        // The mod's state sits under cucorelib, then player, then the mod's own key and its data
        // node; indexing a missing key yields null and the next index throws, so a wrong path
        // fails right here.
        var data = JsonNode.Parse(File.ReadAllText(SaveFile))["cucorelib"]["player"]["valsarel.prosthetics.body"]["data"];
        var limbs = data["limbs"].AsArray().Select(n => (string)n).ToList();
        // There is one line per limb: 12 lines, each splitting on ':' into 13 fields, and
        // "prosthetics scrap" makes the first line's third field scrap.
        Assert.Equal(12, limbs.Count);
        Assert.All(limbs, l => Assert.Equal(13, l.Split(':').Length));
        Assert.StartsWith("3:3:scrap:", limbs[0]);
        Assert.Empty(data["chip"].AsArray());                       // no neuromod, no relic: no chip line
    }

    [Fact]
    public void SaveRemovesOldSidecarFiles()
    {
        Game.NewRun();
        string[] old = { "prosthetics.sv", "prosthetic_eyes.sv", "brainchip.sv", "scanned.sv" };
        // The file content doesn't matter, only that each file exists before the save.
        foreach (string f in old) File.WriteAllText(Path.Combine(Dir, f), "3:3:scrap");
        Game.Run("/save");
        // Passing the file name as the assertion message makes a failure name the sidecar that was
        // left behind.
        Assert.All(old, f => Assert.False(File.Exists(Path.Combine(Dir, f)), f));
    }

    [Fact]
    public void LoadGivesBackLimbsEyesAndTorsoSlots()
    {
        Game.NewRun();
        Game.Run("prosthetics titanium", "prosthetics eye", "prosthetics torso", "/save");
        // A second new run drops the fitted limbs, and the Null check proves ShinB is bare before
        // loading, so anything found afterwards came from the load.
        Game.NewRun();
        Assert.Null(L("ShinB").GetComponent<ProstheticLimb>());
        // The short wait lets the load's later apply steps finish and write their lines before the
        // log is read.
        string log = Game.Run("/load", "/wait 0.1");
        Assert.Contains("[ModSave] restored payload for Player: 14 limb / 1 eye / 0 chip lines", log);
        Assert.Contains("ProstheticsLoad: applied 12 limb entries", log);
        Assert.Contains("TorsoAugmentLoad: opened=3 filled=3", log);
        Assert.Equal("titanium", L("ShinB").GetComponent<ProstheticLimb>().kindId);
        Assert.Equal(2, L("Head").GetComponent<ProstheticEye>().SocketsInstalled);
        // Loaded again, nothing is applied twice.
        Assert.Single(L("ShinB").GetComponents<ProstheticLimb>());
    }

    [Fact]
    public void TheBrainChipComesBackWithItsUsesOrTheirDefaults()
    {
        Game.NewRun();
        Game.Run("/save");
        // An earlier save's chip: two neuromods, the relic, uses not recorded (-1) or unreadable.
        EditSave(j => j["cucorelib"]["player"]["valsarel.prosthetics.body"]["data"]["chip"] = new JsonArray("neuromod_sonicscreamer|neuromod_adrenalinesurge|-1|-1|x|1"));
        // Both slot ids and the relic flag, the last field 1, come back as written.
        Assert.Contains("BrainChipLoad: applied slots=[neuromod_sonicscreamer,neuromod_adrenalinesurge] relic=True", Game.Run("/load", "/wait 0.1"));
        Assert.NotNull(Game.Player.GetComponent<BrainChip>());
        Game.Run("/save");
        // Reading the chip line back after a second save shows how the unrecorded and unreadable
        // uses were filled in, not what the edited save held.
        string[] chip = ((string)JsonNode.Parse(File.ReadAllText(SaveFile))["cucorelib"]["player"]["valsarel.prosthetics.body"]["data"]["chip"][0]).Split('|');
        Assert.Equal(("3", "1", "1"), (chip[3], chip[4], chip[5]));   // screamer 3 uses, surge 1, relic
    }

    [Fact]
    public void ANewProcessLoadsTheSameFiles()
    {
        // Putting the process id in the folder name keeps test runs that happen at the same time
        // apart; the second call can only know about the wooden limbs through the files the first
        // one wrote.
        string dir = Path.Combine(Path.GetTempPath(), "prosthetics-saveload-" + System.Environment.ProcessId);
        HostRun.Run(dir, "", "prosthetics wood", "/save");
        string log = HostRun.Run(dir, "", "/load", "/wait 0.1", "/look");
        Assert.Contains("[ModSave] restored payload for Player: 12 limb", log);
        // FootB's look line naming prosthetic_wood shows that the limb was actually fitted from
        // the file, not just counted.
        Assert.Contains("[Look] FootB: muscle=100 skin=100 prosthetic=prosthetic_wood", log);
    }

    [Fact]
    public void LoadWithoutPayloadReadsAndDeletesTheOldSidecars()
    {
        Game.NewRun();
        Game.Run("/save");
        // Removing the whole cucorelib node leaves a save with no payload, and that is what sends
        // the loader to the sidecar files.
        EditSave(j => j.Remove("cucorelib"));
        string sidecar = Path.Combine(Dir, "prosthetics.sv");
        // Good lines, then the mistakes the loader skips: too few fields, bad or out-of-range index, a block end.
        File.WriteAllLines(sidecar, new[] { "9:9:wood", "10:9:wood", "11:11", "13", "x:3:wood", "99:3:wood", "--BIO--", "14:14:wood" });
        string log = Game.Run("/load", "/wait 0.1");
        // All eight lines count as read, yet only three are applied: the two wood lines and
        // "11:11", whose missing kind falls back to scrap; "14:14:wood" after the block end is not
        // applied.
        Assert.Contains("ProstheticsLoad: legacy sidecars 8 limb", log);
        Assert.Contains("ProstheticsLoad: applied 3 limb entries", log);
        // The sidecar is deleted once it has been read, so a later load can't apply it again.
        Assert.False(File.Exists(sidecar));
        Assert.Equal("wood", L("ShinF").GetComponent<ProstheticLimb>().kindId);
        Assert.Equal("scrap", L("FootF").GetComponent<ProstheticLimb>().kindId);   // empty kind
        Assert.Null(L("FootB").GetComponent<ProstheticLimb>());
        Assert.Null(L("ShinB").GetComponent<ProstheticLimb>());
    }

    [Fact]
    public void LimbsTheGameSavedAsOursAreRebuiltWithoutTheModsLines()
    {
        Game.NewRun();
        Game.Run("prosthetics wood", "/save");
        // Only the mod's own body key is dropped; the rest of the player's save stays, and the
        // wooden arm is rebuilt from that alone.
        EditSave(j => j["cucorelib"]["player"].AsObject().Remove("valsarel.prosthetics.body"));
        Game.NewRun();
        Game.Run("/load", "/wait 0.1");
        Assert.Equal("wood", L("UpArmB").GetComponent<ProstheticLimb>().kindId);
        // Head stays bare, so the rebuild fits only the limbs the save marks as the mod's, not
        // every limb.
        Assert.Null(L("Head").GetComponent<ProstheticLimb>());
    }

    [Fact]
    public void ScannedIdsComeBackFromTheSaveAndAreClearedAtTheMenu()
    {
        Game.NewRun();
        Game.Run("/save");
        // The array holds five entries: two real ids, a blank, a bare "*" and a repeat of
        // scrapmetal.
        EditSave(j => j["cucorelib"]["global"]["valsarel.prosthetics.scanned"]["data"] = new JsonArray("scrapmetal", "*stick", " ", "*", "scrapmetal"));
        string log = Game.Run("/load", "/wait 0.1");
        // Only two count as applied, because the blank and the bare "*" are dropped and the repeat
        // adds nothing.
        Assert.Contains("[ModSave] scans applied: 2", log);
        Game.Run("/save");
        var saved = JsonNode.Parse(File.ReadAllText(SaveFile))["cucorelib"]["global"]["valsarel.prosthetics.scanned"]["data"].AsArray().Select(n => (string)n);
        // The ids are sorted before comparing, so the test does not depend on the order in which
        // they are saved.
        Assert.Equal(new[] { "*stick", "scrapmetal" }, saved.OrderBy(s => s));
        Game.Run("/menu", "/wait 0.1");
        // Going to the main menu empties the registry, so scans from one save don't carry into the
        // next run.
        Assert.Equal(0, ScannedRegistry.Count);
    }
}
