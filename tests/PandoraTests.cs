// Pandora (capsule, box, vision, promise), the cerebral extractor and its liquids: each job from its trigger.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit builds a new instance of this class for each test and calls Dispose after it, so Clear
/// runs once after every test here, whether it passed or failed.
/// </summary>
public class PandoraTests : System.IDisposable
{
    /// <summary>
    /// Searches the player's whole inventory, skipping empty slots. It returns null when nothing
    /// matches, which lets tests assert that an item was used up or opened.
    /// </summary>
    static Item Held(string id) => Game.Player.GetAllItemsThorough().FirstOrDefault(i => i != null && i.id == id);
    /// <summary>
    /// Every active Item in the scene with this id, as an array. The keypad test then keeps only
    /// those lying within 3 units of where the capsule stood.
    /// </summary>
    static Item[] Lying(string id) => Object.FindObjectsOfType<Item>().Where(i => i.id == id).ToArray();
    /// <summary>
    /// The first capsule building in the scene, or null once it has been opened or destroyed.
    /// </summary>
    static BuildingEntity Capsule() => Object.FindObjectsOfType<BuildingEntity>().FirstOrDefault(b => b.id == "pandora_capsule");

    // What a test leaves in the world (the Servitor's screen, Servitors, capsules, pods, creatures) goes with it.
    public void Dispose() => Clear();
    /// <summary>
    /// Internal and static so SurgeryTests can share it. It closes the Servitor screen only if it
    /// is open, then destroys the listed buildings. The final 0.1 s wait matters because Unity's
    /// Object.Destroy takes effect at the end of the frame, so the next test would otherwise still
    /// find them.
    /// </summary>
    internal static void Clear()
    {
        if (Object.FindObjectsOfType<UnityEngine.UI.Image>().Any(i => i.name == "SurgeryPanel")) Game.Run("/click CLOSE");
        // The `is ... or ...` pattern binds tighter than `||`. A building goes if its id is one of
        // the three, or if it is flagged animal whatever its id.
        foreach (var b in Object.FindObjectsOfType<BuildingEntity>().Where(b => b.id is "pandora_capsule" or "surgery_machine" or "drillpod" || b.animal)) Object.Destroy(b.gameObject);
        Game.Run("/wait 0.1");
    }

    /// <summary>
    /// Order matters: leftovers are cleared first, then the return to the main menu resets run
    /// state before a new run begins.
    /// </summary>
    static void Fresh()
    {
        Clear();
        Game.Run("/menu");   // back to the main menu: run state starts anew
        Game.NewRun();
    }

    // Kills the layer's trader and drains its brain with the held extractor.
    const string Drain = "/smash trader 350|/goto trader|/use cerebral_extractor|/wait 4";
    /// <summary>
    /// Splits every argument on '|' and sends the pieces in order. For example, Run("a", "b|c")
    /// sends a, b, c as three commands.
    /// </summary>
    static string Run(params string[] lines) => Game.Run(lines.SelectMany(l => l.Split('|')).ToArray());
    /// <summary>
    /// Drains three traders on three successive layers, waiting after each descent. The returned
    /// log is what the refining test reads for the soup-refined line, and it leaves the extractor
    /// holding 100 mL of connectomes.
    /// </summary>
    static string RefinedExtractor() => Run("spawn cerebral_extractor", "/pickup cerebral_extractor", Drain, "/layer", "/wait 0.5", Drain, "/layer", "/wait 0.5", Drain, "/wait 1.5");

    [Fact]
    public void PandoraAndExtractorPartsAreRegistered()
    {
        Assert.Contains("PandoraBox: registered 'pandora_box' in category 'pandora'", Game.StartupLog);
        Assert.Contains("CerebralExtractor: registered 'cerebral_extractor'", Game.StartupLog);
        Assert.Equal(20f, Item.GetItem("pandora_box").value);
        Assert.Equal(35f, Item.GetItem("cerebral_extractor").value);
        Assert.True(Liquids.Registry.ContainsKey("cerebralsoup") && Liquids.Registry.ContainsKey("neuralconnectomes"));
        // The spawn command's first-argument autofill list must offer the capsule id.
        Assert.Contains("pandora_capsule", ConsoleScript.SearchExact("spawn").argAutofill[0]);
        // A fresh run only now, because the checks above read registration done at startup, not
        // run state.
        Fresh();
        Game.Run("spawn pandora_capsule");
        // A spawned capsule starts at 2000 health; the cook-off test's 1600 damage is measured
        // against this.
        Assert.Equal(2000f, Capsule().health);
    }

    [Fact]
    public void CapsuleKeypadTakesTheSpecimenNumberAndRaisesTheAlarm()
    {
        Fresh();
        // Both start equal so the loop below runs. It tries up to three new runs in case a new run
        // happens to draw the same number.
        int saved = WoundView.specimenId, other = saved;
        Game.Run("/save");
        for (int i = 0; i < 3 && other == saved; i++) { Fresh(); other = WoundView.specimenId; }
        Assert.NotEqual(saved, other);                                   // each new run is a new specimen
        // Loading the save made before the loop must bring back the first run's number.
        Game.Run("/load", "/wait 0.1");
        Assert.Equal(saved, WoundView.specimenId);                       // kept in the save
        string log = Game.Run("spawn pandora_capsule", "/interact pandora_capsule");
        // Taken before the keypad opens the capsule, since Capsule() returns null afterwards.
        Vector2 at = Capsule().transform.position;
        Assert.Contains("[Pandora] keypad armed (specimen id), display blanked", log);
        log = Game.Run("/keypad " + WoundView.specimenId, "/wait 1");
        Assert.Contains("[Pandora] alarm (full): pack 5/5", log);
        Assert.Null(Capsule());
        Assert.Contains(Lying("pandora_box"), b => Vector2.Distance(b.transform.position, at) < 3f);   // the box drops from the opened capsule
        // The five shadecrawlers are the pack counted as 5/5 in the alarm line.
        Assert.Equal(5, Object.FindObjectsOfType<SpiderHandler>().Count(s => s.name.StartsWith("shadecrawler")));
    }

    [Fact]
    public void DamagedCapsuleBeepsAndCooksOff()
    {
        Fresh();
        // 1600 damage out of 2000 leaves 400 health, damaged but not destroyed, so it has to cook
        // off on its own within the four seconds waited below.
        Game.Run("spawn pandora_capsule", "/smash pandora_capsule 1600");
        Assert.Contains("[Pandora] capsule cooked off", Game.Run("/wait 4"));
    }

    [Fact]
    public void BoxGivesAVisionThenNeedsTime()
    {
        Fresh();
        // Eight descents before the box is picked up; the vision line below depends on this count.
        Game.Run("/layer", "/layer", "/layer", "/layer", "/layer", "/layer", "/layer", "/layer", "spawn pandora_box", "/pickup pandora_box");
        string hover = Game.Run("/hover pandora_box");
        Assert.Contains("It is humming.", hover);
        Assert.Contains("The markings on it make no sense to you.", hover);   // unrecognised: INT 5 is short of the box's 999
        // Baselines taken before the first use, so the costs below are measured as differences.
        float sick = Game.Player.sicknessAmount, brain = Game.Player.brainHealth;
        string log = Game.Run("/use pandora_box", "/wait 7");
        Assert.Contains("[Pandora] vision 1/2 on Player (loop 1)", log);   // eight layers travelled are eight peaks: the first loop has nine
        Assert.Contains("I saw something.", log);
        // The vision costs between 4 and 5 sickness and at least 2 brain health.
        Assert.InRange(Game.Player.sicknessAmount, sick + 4f, sick + 5f);
        Assert.True(Game.Player.brainHealth <= brain - 2f);
        brain = Game.Player.brainHealth;
        // Having a vision also sets the Servitor promise flag, stored in PlayerPrefs and not in
        // the run.
        Assert.Equal(1, PlayerPrefs.GetInt("prosthetics.servitor.promise", 0));
        log = Game.Run("/use pandora_box", "/wait 0.5");   // uncharged: a line, no cost
        Assert.DoesNotContain("[Pandora] vision", log);
        Assert.Contains("It needs time.", log);
        Assert.Contains("Visions left: 1/2. Dormant for 2 more loops.", Game.Run("/hover pandora_box"));   // LoopsUntilCharged counts loops
        Assert.True(Game.Player.brainHealth > brain - 1f);
        log = Game.Run("/layer", "/hover pandora_box");   // past the end lab's depth 8 the layers loop, and the loop count with them
        Assert.Contains("[Pandora] loop wrapped (8 → 1)", log);
        Assert.Contains("Dormant for 1 more loop.", log);
        Game.Run("/save");
        // The save file in Unity's persistent data folder must hold the box's section marker, and
        // loading must report that the state came back.
        Assert.Contains("--PANDORA--", File.ReadAllText(Path.Combine(Application.persistentDataPath, "save.json")));
        Assert.Contains("[Pandora] vision state restored", Game.Run("/load", "/wait 1"));
    }

    [Fact]
    public void BoxTakesOnlyConnectomesAndOpensIntoTheRelic()
    {
        Fresh();
        Game.Run("spawn pandora_box", "/pickup pandora_box", "spawn waterbottle", "/pickup waterbottle");
        // Water is refused; only connectomes go into the box.
        Assert.Contains("Nothing else will go into it.", Game.Run("/pour waterbottle pandora_box"));
        Assert.Contains("Nothing here to extract from.", Run("spawn cerebral_extractor", "/pickup cerebral_extractor", "/use cerebral_extractor"));
        // The empty reservoir's sprite is kept so it can be compared with the refined one later.
        Sprite empty = Held("cerebral_extractor").GetComponent<SpriteRenderer>().sprite;
        string log = RefinedExtractor();
        Assert.Contains("mL cerebral soup", log);
        Assert.Contains("[Extractor] extraction complete — corpse destroyed", log);
        Assert.Contains("[Extractor] soup refined into neural connectomes", log);
        Assert.Contains("already refined", Game.Run("/use cerebral_extractor"));
        Sprite ready = Held("cerebral_extractor").GetComponent<SpriteRenderer>().sprite;
        Assert.True(empty != null && ready != null && ready != empty);      // a refined reservoir shows the ready sprite
        // Pouring the refined connectomes into the held box consumes the box and leaves the relic
        // chip in the inventory.
        log = Game.Run("/pour cerebral_extractor pandora_box", "/wait 0.1");
        Assert.Contains("[Pandora] box opened — relic chip revealed", log);
        Assert.NotNull(Held("relic_brainchip"));
        Assert.Null(Held("pandora_box"));
    }

    [Fact]
    public void GreetingPromisesACapsuleForDepthTwo()
    {
        Fresh();
        // PlayerPrefs outlives runs, so the key is removed to make the greeting the only thing
        // that sets it.
        PlayerPrefs.DeleteKey("prosthetics.pandora.promise");
        string log = Game.Run("spawn surgery_machine", "/wait 3");
        Assert.Contains("[Pandora] capsule promised via servitor greeting", log);
        Assert.Equal(1, PlayerPrefs.GetInt("prosthetics.pandora.promise", 0));
        Assert.DoesNotContain("PandoraCapsule:", Game.Run("/layer", "/wait 0.5"));   // depth 1 never rolls
        // From depth 2 each layer tries; a layer whose crate leaves no floor 120 units clear keeps the promise.
        for (int i = 0; i < 12 && !log.Contains("PandoraCapsule: spawned"); i++)
        {
            // Up to twelve descents, stopping once a capsule spawns.
            log = Game.Run("/layer", "/wait 0.5");
            Assert.Contains("PandoraCapsule:", log);
            // The flag drops to 0 only on the layer whose log credits the servitor promise; on
            // every other layer from depth 2 it stays 1.
            Assert.Equal(log.Contains("servitor promise") ? 0 : 1, PlayerPrefs.GetInt("prosthetics.pandora.promise", 0));
        }
        Assert.Contains("servitor promise)", log);
        Assert.NotNull(Capsule());
        Assert.DoesNotContain("PandoraCapsule:", Game.Run("/layer", "/wait 0.5"));   // once per loop
        bool both = false;   // a layer is wide enough for a crate and the capsule 120 units apart
        // Up to twenty fresh runs, since a single depth-2 layer need not place both a crate and
        // the capsule.
        for (int i = 0; i < 20 && !both; i++)
        {
            Fresh();
            // Sets the promise directly, skipping the greeting, so depth 2 is the first layer that
            // can spend it.
            PlayerPrefs.SetInt("prosthetics.pandora.promise", 1);
            Game.Run("/layer", "/wait 0.1");
            log = Game.Run("/layer", "/wait 0.5");   // depth 2: the promised capsule, and maybe a crate
            both = log.Contains("_box: spawned") && log.Contains("PandoraCapsule: spawned");
        }
        Assert.True(both);
    }

    [Fact]
    public void DrinkingCerebralSoupInfectsWithPrions()
    {
        Fresh();
        // Removing the trailing wait cuts this drain off right after the extractor is used, before
        // the four-second extraction runs.
        Run("spawn cerebral_extractor", "/pickup cerebral_extractor", Drain.Replace("|/wait 4", ""));
        Fresh();   // the drain's body goes with the old run; the next run drains anew
        Run("spawn cerebral_extractor", "/pickup cerebral_extractor", "spawn waterbottle", "/pickup waterbottle", Drain);
        // The soup is moved from the extractor into the bottle, then drunk from the bottle.
        string log = Game.Run("/pour cerebral_extractor waterbottle", "/use waterbottle");
        // Any whole number of mL is accepted; only the drinking itself is checked.
        Assert.Matches(@"\[Soup\] drank \d+ mL", log);
        Assert.Contains("[Prion] infection established", log);
    }

    [Fact]
    public void RefinedExtractorInjectsConnectomesIntoTheHeadOnly()
    {
        Fresh();
        RefinedExtractor();
        Item x = Held("cerebral_extractor");
        Assert.Equal(35 + 40, x.Stats.GetValue(x));   // worth its base value plus its 100 mL of connectomes
        // The arm is refused; the reply names the part it must go into.
        Assert.Contains("It has to go into the", Game.Run("/use cerebral_extractor UpArmF"));
        Game.Player.skills.INT = 15;   // the overdose teaches a random recipe beyond INT 18, so not the connectome recipe that later tests read
        string log = Game.Run("/use cerebral_extractor Head", "/saw 1.2", "/wait 0.1");
        Assert.Contains("[Connectomes] +", log);
        Assert.Contains("[Connectomes] OVERDOSE #1", log);
        Assert.Matches(@"Insight: you know how to make \w", log);   // named by the recipe's result
        // After the injection the extractor is worth only its base 35, so its reservoir is empty.
        Assert.Equal(35, x.Stats.GetValue(x));
    }

    [Fact]
    public void ProbingOnesOwnHeadIsFatal()
    {
        Fresh();
        Game.Run("spawn cerebral_extractor", "/pickup cerebral_extractor");
        // The first use on one's own head only asks for confirmation.
        Assert.Contains("Click to go through with it.", Game.Run("/use cerebral_extractor Head"));
        // The second use, with no target given, carries it out.
        Assert.Contains("You put the probe in yourself.", Game.Run("/use cerebral_extractor"));
        // limbs[0] is the head, as the eye-socket check in SurgeryTests also relies on.
        Assert.True(Game.Player.limbs[0].bleedAmount > 0f);
        Game.Run("/wait 4");
        // Within four seconds the bleeding has killed the player.
        Assert.False(Game.Player.alive);
    }

    [Fact]
    public void ExtractorIsAimedWithoutBeingAFirearm()
    {
        Assert.DoesNotContain("[GunStandIn] HandleVisuals", Game.StartupLog);
        Fresh();
        Game.Run("spawn cerebral_extractor", "/pickup cerebral_extractor", "/wait 0.1");
        // Reads Body's private aimingGun field by reflection. If the field is renamed, GetField
        // returns null and the casts below throw.
        var aiming = typeof(Body).GetField("aimingGun", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Assert.True((bool)aiming.GetValue(Game.Player));
        Game.Run("/drop cerebral_extractor", "spawn hammer", "/pickup hammer", "/wait 0.1");
        Assert.False((bool)aiming.GetValue(Game.Player));   // any other held item is not aimed
        // No held item other than the extractor may carry a GunScript.
        Assert.DoesNotContain(Game.Player.GetAllItemsThorough(), i => i != null && i.GetComponent<GunScript>() != null && i.id != "cerebral_extractor");
    }

    [Fact]
    public void OnAMultiplayerHostTheAlarmIsLite()
    {
        // The `using` declaration disposes the host process when the test ends.
        using var server = new HostProcess("server", HostProcess.FreePort(), "Alice");
        server.WaitFor("server listening");
        string code = System.Text.RegularExpressions.Regex.Match(server.Run("specimen=", "/inspect"), @"specimen=(\d+)").Groups[1].Value;
        string log = server.Run("[Pandora] alarm", "spawn pandora_capsule", "/interact pandora_capsule", "/wait 0.5", "/keypad " + code);
        // On a multiplayer host the same keypad gives the lite alarm, where the single-player
        // keypad test gets full.
        Assert.Contains("[Pandora] alarm (lite): pack 5/5", log);
    }
}
