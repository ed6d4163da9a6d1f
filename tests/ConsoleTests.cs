// Console commands: each typed into the game's console as a player types it; the result read from the game's objects or the log.
using System;
using System.IO;
using System.Linq;
using Xunit;

public class ConsoleTests
{
    /// <summary>
    /// Returns the ProstheticLimb on the limb at that index, or null when none is fitted. Unity's
    /// GetComponent gives null for a missing component, so callers can compare to null or use ?. on
    /// the result.
    /// </summary>
    static ProstheticLimb Fitted(Body b, int limb) => b.limbs[limb].GetComponent<ProstheticLimb>();

    [Fact]
    public void ProstheticsKindReplacesTheChosenLimbAndHeals()
    {
        Body b = Game.NewRun();
        string log = Game.Run("prosthetics TITANIUM armF");
        Assert.Equal("titanium", Fitted(b, 3).kindId);
        Assert.False(b.limbs[3].dismembered);
        Assert.Null(Fitted(b, 6));
        Assert.Contains("healed Player", log);
        Game.Run("/wait 0.2", "prosthetics wood armf", "/wait 0.5");   // a refit replaces the fitted arm
        Assert.All(new[] { 3, 4, 5 }, i => Assert.Equal("wood", Fitted(b, i)?.kindId));
        Game.Run("prosthetics copper legb");                 // copper is a kind too
        Assert.Equal("copper", Fitted(b, 12)?.kindId);
        // A bare "prosthetics" strips every limb first, so the scrap fitting after it finds all
        // four already severed and logs no new cut.
        Game.Run("prosthetics");
        log = Game.Run("prosthetics scrap");                  // all four, already severed: not cut again
        Assert.DoesNotContain("dismembered", log);
        Assert.All(new[] { 3, 6, 9, 12 }, i => Assert.Equal("scrap", Fitted(b, i)?.kindId));
    }

    [Fact]
    public void ProstheticsAloneStripsLimbsEyesAndJaw()
    {
        Body b = Game.NewRun();
        Game.Run("prosthetics wood", "prosthetics eye", "prosthetics jaw");
        Game.Run("prosthetics");
        Assert.All(new[] { 3, 6, 9, 12 }, i => Assert.True(b.limbs[i].dismembered && Fitted(b, i) == null));
        // The ?. and ?? 0 let this pass whether the eye component is gone or still present with no
        // sockets installed.
        Assert.Equal(0, b.limbs[0].GetComponent<ProstheticEye>()?.SocketsInstalled ?? 0);
        Assert.Null(Fitted(b, 0));
        // The strip is expected to leave the body disfigured, since the jaw is removed along with
        // the limbs.
        Assert.True(b.disfigured);
    }

    [Fact]
    public void ProstheticsEyeJawAndTorsoFitTheHeadAndTorso()
    {
        Body b = Game.NewRun();
        Game.Run("prosthetics eye");
        var eye = b.limbs[0].GetComponent<ProstheticEye>();
        Assert.Equal(2, eye.biologicalMissing);
        Assert.All(eye.sockets, s => Assert.True(s.IsPowered && s.batteryType == "mediumbattery" && s.maxCharge == 100f));
        Assert.False(b.eyeGone || b.bothEyesGone);           // both natural eyes gone, both sockets see
        Game.Run("prosthetics jaw", "prosthetics jaw");       // a second fitting replaces the first
        // The limb at index 0 carries the jaw. The second jaw fitting must leave exactly one
        // ProstheticLimb there, and its kind is copper.
        Assert.Single(b.limbs[0].GetComponents<ProstheticLimb>());
        Assert.Equal("copper", Fitted(b, 0).kindId);
        Game.Run("prosthetics torso");
        // Single throws unless exactly one limb holds TorsoAugmentSlots, so the torso fitting must
        // add the slots once and on one limb only.
        var torso = b.limbs.Select(l => l.GetComponent<TorsoAugmentSlots>()).Single(t => t != null);
        Assert.Equal(3, torso.opened);
        // All three opened slots are filled in this order, and all of them start switched off.
        Assert.Equal(new[] { "augment_rtg", "augment_regen", "augment_ballistic" }, torso.modId);
        Assert.DoesNotContain(true, torso.active);
    }

    [Fact]
    public void ProstheticsRejectsAnUnknownKind()
    {
        Body b = Game.NewRun();
        // The error lists the valid kinds. It echoes "armF" as 'armf', so the argument is
        // lowercased before lookup, and a limb name alone is not accepted as a kind.
        Assert.Contains("prosthetics: unknown arg 'bogus' (valid: scrap, wood, titanium, eye, jaw, torso)", Game.Run("prosthetics bogus"));
        Assert.Contains("unknown arg 'armf'", Game.Run("prosthetics armF"));   // a limb is not a kind
        // A rejected argument must leave every limb intact.
        Assert.All(b.limbs, l => Assert.False(l.dismembered));
    }

    [Fact]
    public void CyberneticsTogglesThePanel()
    {
        Game.NewRun();
        Game.Run("cybernetics");
        Assert.True(CyberneticsUIController.IsOpen);
        Game.Run("cybernetics");
        Assert.False(CyberneticsUIController.IsOpen);
    }

    [Fact]
    public void NeuromodsPutsSixChipsInTheInventory()
    {
        Body b = Game.NewRun();
        Game.Run("neuromods");
        // Reads every inventory slot in order and drops the empty ones. The Equal below therefore
        // checks both the order of the six chips and that nothing else is held.
        var held = Enumerable.Range(0, b.slots.Length).Select(b.GetItem).Where(i => i != null).Select(i => i.id).ToList();
        Assert.Equal(new[] { "neuromod_painblock", "neuromod_trapdetect", "neuromod_sonicscreamer", "neuromod_crackedpainmod",
            "neuromod_adrenalinesurge", "neuromod_sandivistian" }, held);
    }

    [Fact]
    public void PrionSetsClampsAndRejectsAStage()
    {
        Game.NewRun();
        // A stage in range is echoed in both the log line and the player alert.
        string log = Game.Run("prion 2");
        Assert.Contains("[Prion] console set stage 2 on the local player", log);
        Assert.Contains("[alert] Prion stage set to 2.", log);
        // Out-of-range stages are clamped: 7 becomes 3, and -1 becomes 0, which reports the prions
        // as cleared.
        Assert.Contains("console set stage 3", Game.Run("prion 7"));
        log = Game.Run("prion -1");
        Assert.Contains("console set stage 0", log);
        Assert.Contains("[alert] Prions cleared.", log);
        // A missing or non-numeric stage gives both the console error and the usage alert.
        foreach (string bad in new[] { "prion", "prion x" })
        {
            log = Game.Run(bad);
            Assert.Contains("prion: expected a stage 0-3", log);
            Assert.Contains("[alert] Usage: prion", log);
        }
    }

    [Fact]
    public void HealAlsoCuresPrions()
    {
        Game.NewRun();
        Game.Run("prion 2");
        string log = Game.Run("heal");
        // Exactly one "healed Player" line must appear. Curing the prions alongside the heal must
        // not heal the player a second time.
        Assert.Single(log.Split('\n'), l => l.Contains("healed Player"));
        Assert.Contains("[Prion] heal command cured the infection", log);
        Assert.DoesNotContain("cured the infection", Game.Run("heal"));   // nothing left to cure
        Game.Run("prion 1");
        // The @a form cures every infected player and reports how many it cured.
        Assert.Contains("[Prion] heal @a cured 1 infection(s)", Game.Run("heal @a"));
    }

    [Fact]
    public void DeusEstMachinaGrantsThenRecharges()
    {
        Game.NewRun();
        // Granting and recharging share one log line, so a second call on an already granted
        // player logs the same message.
        string log = Game.Run("deusestmachina");
        Assert.Contains("[Deus] granted/recharged on the local player", log);
        Assert.Contains("Deus Est Machina", log);
        Assert.Contains("[Deus] granted/recharged on the local player", Game.Run("deusestmachina"));
    }

    [Fact]
    public void DumpspriteWritesThePrefabsSprites()
    {
        // The dump folder is deleted first, so the count of one sprite and the plain file name
        // come from this run alone.
        string dir = Path.Combine(ProstheticLimb.SpritesFolder, "dumps", "dropcapsule");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        // With no argument the command dumps the dropcapsule prefab. info.txt names the PNG that
        // was written.
        Assert.Contains("[dumpsprite] 'dropcapsule': wrote 1 sprite(s) -> " + dir, Game.Run("dumpsprite"));
        Assert.Contains("png: dropcapsule.png", File.ReadAllText(Path.Combine(dir, "info.txt")));
        // Dumping again into a folder that already holds a dump adds the _2 suffix rather than
        // overwriting the first file.
        Game.Run("dumpsprite dropcapsule");
        Assert.True(File.Exists(Path.Combine(dir, "dropcapsule_2.png")));
        Assert.Contains("[dumpsprite] no Resources prefab named 'nosuchthing'", Game.Run("dumpsprite nosuchthing"));
    }

    [Fact]
    public void SpawnCompletesTheModsBuildingsOnce()
    {
        Game.NewRun();
        foreach (string id in new[] { "augment_box", "neuromod_box", "pandora_capsule", "surgery_machine" })
        {
            // Types each id minus its last letter, followed by a tab. For example "augment_box"
            // becomes "augment_bo\t", and the completed "spawn augment_box" must show up in the
            // log.
            Assert.Contains("spawn " + id, Game.Run("spawn " + id.Substring(0, id.Length - 1) + "\t"));
            // The spawn command's first-argument autofill must hold each building id exactly once.
            Assert.Single(ConsoleScript.SearchExact("spawn").argAutofill[0], id);
        }
    }

    [Fact]
    public void MultiplayerClientIsRefusedHostOnlyCommands()
    {
        // The port is derived from the process id to keep parallel runs apart. It always falls in
        // 40000 to 59999; for example, pid 12345 gives 52345.
        string log = HostRun.Run(StartupTests.NewDataDir(), "--mp client --port " + (40000 + Environment.ProcessId % 20000),
            "prosthetics titanium", "neuromods", "prion 2 Bob", "prion 1", "deusestmachina Bob", "/wait 0.2");
        Assert.Contains("prosthetics: This command is host-only in multiplayer.", log);
        Assert.Contains("neuromods: This command is host-only in multiplayer.", log);
        // Exactly two bare host-only alert lines are expected across the five commands.
        Assert.Equal(2, log.Split('\n').Count(l => l == "[alert] This command is host-only in multiplayer."));
        Assert.Contains("[Prion] console set stage 1 on the local player", log);   // no name: a client sets its own stage
        Assert.DoesNotContain("dismembered", log);
        Assert.DoesNotContain("[Deus] granted", log);
    }
}
