// The other mods' bridges: a second process of the host started with the other mods installed (`--with ...`), fed
// lines on its standard input; the shared fixture runs without them, as a player without those mods.
using System.Diagnostics;
using System.IO;
using Xunit;

public static class HostRun
{
    /// <summary>Runs the host on a data folder with extra options, types the lines, and returns everything it printed.</summary>
    public static string Run(string dataDir, string options, params string[] lines)
    {
        string host = Path.Combine(Path.GetDirectoryName(typeof(GameHost).Assembly.Location), "Host.dll");
        using var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{host}\" --data \"{dataDir}\" {options}")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
        var output = p.StandardOutput.ReadToEndAsync();
        var err = p.StandardError.ReadToEndAsync();
        foreach (string l in lines) p.StandardInput.WriteLine(l);
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(90000), "host did not end");
        return output.Result + err.Result;
    }
}

public class BridgeTests
{
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "prosthetics-bridges-" + System.Environment.ProcessId);

    // One run with every other mod installed serves all the bridge tests.
    static readonly string Log = HostRun.Run(Dir, "--with qol,newfirearms,gunsaw",
        "prosthetics scrap", "/hit HandB 20", "/hit Head 20", "/look",
        "prosthetics", "/wait 0.1", "prosthetics titanium", "spawn scrapmetal", "/pickup scrapmetal", "spawn scrapmetal", "/pickup scrapmetal", "spawn nails", "/pickup nails", "/key C",
        "/save", "slot save 2", "/wait 0.1", "slot load 2", "/wait 0.1", "/look", "slot delete 2",
        "prosthetics", "/wait 0.1", "/drop scrapmetal", "/drop scrapmetal", "/drop nails", "prosthetics scrap armf", "spawn nf_pistol", "/pickup nf_pistol", "/key Mouse0", "/wait 0.1",
        "spawn augment_steadyhand", "/pickup augment_steadyhand", "/use augment_steadyhand UpArmF", "spawn mediumbattery", "/pickup mediumbattery",
        "/use mediumbattery UpArmF", "/wait 0.1", "/key Mouse0", "/wait 0.1", "/key Mouse0", "/wait 0.1");

    static string Shown(string log, string limb) => System.Text.RegularExpressions.Regex.Match(log, @"\[Look\] " + limb + @": muscle=\d+").Value;

    [Fact]
    public void WithoutTheOtherModsEachBridgeStaysOff()
    {
        foreach (string m in new[] { "QoL Unknown", "NewFirearms", "Gunsaw Genetics" })
        {
            Assert.Contains($"{m}: NOT INSTALLED", Game.StartupLog);
            Assert.Contains($"{m}: ", Log);
            Assert.DoesNotContain($"{m}: NOT INSTALLED", Log);
        }
    }

    [Fact]
    public void QoLSlotsFollowTheSaveAndTheLoad()
    {
        Assert.Contains("QoLSlotMirror: patched save=True load=True delete=True", Log);
        Assert.Contains("loaded slot 2", Log);
        Assert.Contains("[ModSave] restored payload for Player: 12 limb", Log);
        Assert.Contains("[Look] ShinF: muscle=100 skin=100 prosthetic=prosthetic_titanium", Log);
        Assert.Contains("deleted slot 2", Log);
        Assert.False(File.Exists(Path.Combine(Dir, "prosthetics_slot_2.sv")));
    }

    [Fact]
    public void QoLPlannerCountsATitaniumHandAsAHammer()
    {
        Assert.Contains("QoL crafting bridge: titanium-hand hammering phantom wired into CraftingPlanService", Log);
        Assert.Contains("steelprosthesis x1", Log);                 // two scrap metal and nails, no hammer but the hand
    }

    [Fact]
    public void SteadyHandDriverAttachesWithNewFirearms()
    {
        Assert.Contains("[NewFirearmsBridge] Steady Hand polling driver attached", Log);
        Assert.Contains("fired 9mm: knockback 4, muzzle rise 6", Log);  // no steady hand
        // A powered steady hand on the arm holding the gun halves each shot's kick, and the halving never compounds.
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(Log, "fired 9mm: knockback 2, muzzle rise 3").Count);
    }

    [Fact]
    public void GunsawPaperdollIsGuardedAndProstheticsGetNoSpeciesArmour()
    {
        Assert.Contains("Gunsaw Genetics: detected — species toughness will be excluded from prosthetic armour", Log);
        Assert.Contains("[GG] paperdoll rebuild guarded", Log);
        // The same hits without the mod: the natural head is tougher with it, the scrap hand is not.
        Game.NewRun();
        string plain = Game.Run("prosthetics scrap", "/hit HandB 20", "/hit Head 20", "/look");
        Assert.Equal(Shown(plain, "HandB"), Shown(Log, "HandB"));
        Assert.NotEqual(Shown(plain, "Head"), Shown(Log, "Head"));
    }

    [Fact]
    public void WrongBlockPositionSpamIsDropped()
    {
        // Another mod logs through the engine; what reaches the output is read here.
        var shown = new StringWriter();
        var output = System.Console.Out;
        System.Console.SetOut(shown);
        try { UnityEngine.Debug.Log("Wrong block position! (3, 4)"); UnityEngine.Debug.Log("Right block position"); }
        finally { System.Console.SetOut(output); }
        Assert.DoesNotContain("Wrong block position!", shown.ToString());
        Assert.Contains("Right block position", shown.ToString());
    }
}
