// Deus est machina and the prion disease, run as a player would: console lines, player actions and the game's own frames.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class DeusPrionTests
{
    /// <summary>
    /// Finds a component by its type name through reflection, returning the first match or null.
    /// The tests read these types without naming them.
    /// </summary>
    static MonoBehaviour Comp(Body b, string type) => b.GetComponents<MonoBehaviour>().FirstOrDefault(c => c != null && c.GetType().Name == type);
    /// <summary>
    /// Reads a public instance field by name through reflection, as an object the caller casts.
    /// </summary>
    static object Field(MonoBehaviour c, string name) => c.GetType().GetField(name).GetValue(c);
    /// <summary>
    /// A body with no PrionDisease component counts as stage 0.
    /// </summary>
    static int Stage(Body b) => Comp(b, "PrionDisease") is MonoBehaviour p ? (int)Field(p, "Stage") : 0;

    // A reached body whose charge a mind wipe has spent (a hollow).
    static Body Hollow()
    {
        Body b = Game.NewRun();
        Game.Run("deusestmachina", "/wait 2.1");   // past the shared absorb debounce
        b.brainHealth = 5f;                         // severe brain damage: the game starts a mind wipe
        // One frame lets the game start the wipe and lets the charge absorb it, which leaves the
        // body hollow and uncharged.
        Game.Run("/wait 0.1");
        return b;
    }

    [Fact]
    public void DeusPreloadsItsImagesAtStartup() =>
        Assert.Contains("[Deus] preloaded 1 images (text=True, audio=False)", Game.StartupLog);

    [Fact]
    public void ConsoleGrantsDeusAndShowsTheBadge()
    {
        Body b = Game.NewRun();
        Game.Run("deusestmachina", "/wait 2.1");
        b.brainHealth = 5f;
        // The absorbed wipe shows the Hollow moodle. The deusestmachina call below recharges it,
        // clears mindWipe and shows the Deus Est Machina moodle instead.
        Assert.Contains("moodles of Player: Hollow (0)", Game.Run("/wait 0.1"));
        string log = Game.Run("deusestmachina Bob");   // offline a name is ignored: the local player
        var d = Comp(b, "DeusEstMachina");
        Assert.True((bool)Field(d, "achieved") && (bool)Field(d, "charged"));
        Assert.Null(b.mindWipe);
        Assert.Contains("[Deus] granted/recharged on 'Bob'", log);
        Assert.Contains("moodles of Player: Deus Est Machina (8)", log);
    }

    [Fact]
    public void DeusHoldsHorrorAtZero()
    {
        Game.NewRun();
        // A run without Deus sets the baseline: seeing a corpse raises horror to 20.
        Assert.Contains("[Inspect] horror=20", Game.Run("/corpse", "/wait 0.2", "/inspect"));   // a corpse seen frightens
        Body b = Game.NewRun();
        Game.Run("deusestmachina");
        // Horror is preset to 40 so the reset to 0 is visible after the corpse.
        b.horrifiedLevel = 40f;
        Game.Run("/corpse", "/wait 0.2");
        Assert.Equal(0f, b.horrifiedLevel);
    }

    [Fact]
    public void CorpsesCostAReachedPlayerNothingAndSpeakMachineLines()
    {
        Body b = Game.NewRun();
        Game.Run("deusestmachina");
        float mood = b.happiness, trauma = b.traumaAmount;
        string log = Game.Run("/corpse", "/wait 0.2");
        Assert.Contains("Stranger died", log);
        // The game's own corpse line is replaced by a different line that the talker shows in the
        // machine colour.
        Assert.DoesNotContain("[Talker] Player: seecorpse", log);
        Assert.Contains("[Talker] Player: ", log);
        Assert.Contains("#07ded7", b.talker.text.text);   // the machine colour
        Game.Run("/corpse break", "/wait 0.1");
        // Breaking the corpse leaves mood unchanged. Trauma is only checked not to have dropped.
        Assert.Equal(mood, b.happiness);
        Assert.True(b.traumaAmount >= trauma);

        // An unreached player pays and says the game's own line.
        b = Game.NewRun();
        mood = b.happiness;
        log = Game.Run("/corpse", "/wait 0.2");
        Assert.Contains("[Talker] Player: seecorpse", log);
        Assert.True(b.happiness < mood);
    }

    [Fact]
    public void ChargedSelfHarmIsAnswered()
    {
        Body b = Game.NewRun();
        Game.Run("deusestmachina");
        // A mood of -60 held for 126 seconds is enough for the game to raise its self-harm event.
        b.happiness = -60f;
        string log = Game.Run("/wait 126");
        Assert.Contains("[Deus] low-mood event intercepted", log);
        Assert.DoesNotContain("is hurting themself", log);
        var harmer = b.GetComponent<SelfHarmer>();
        Assert.False(harmer.harming);
        // The intercepted event leaves the harmer idle with a cooldown above 290. The vitals log
        // shows the brain cost of -10.
        Assert.True(harmer.cooldownTime > 290f);
        Assert.Contains("[Vitals] brain=-10", log);

        // Uncharged: the game's own self-harm goes on.
        b = Hollow();
        b.happiness = -60f;
        Assert.Contains("is hurting themself", Game.Run("/wait 126"));
    }

    [Fact]
    public void ChargedBodyAbsorbsAMindWipe()
    {
        Body b = Game.NewRun();
        // The 2.1-second wait clears the absorb debounce, so this wipe is answered.
        Game.Run("deusestmachina", "/wait 2.1");
        int intLevel = b.skills.INT;
        b.brainHealth = 5f;
        string log = Game.Run("/wait 0.1");
        Assert.Contains("[Deus] mindwipe answered — healed, hollow, INT preserved", log);
        Assert.Contains("[Deus] mindwipe absorption paid — charge spent", log);
        Assert.Equal(intLevel, b.skills.INT);
        // The answered wipe heals the brain into the 74 to 90 band, keeps INT, spends the charge
        // and puts the overlay image on screen.
        Assert.InRange(b.brainHealth, 74f, 90f);
        Assert.False((bool)Field(Comp(b, "DeusEstMachina"), "charged"));
        Assert.NotNull(Object.FindObjectsOfType<UnityEngine.UI.Image>().FirstOrDefault(i => i.name == "DeusEstMachinaOverlay"));
    }

    [Fact]
    public void LastStandIsARebirthOnlyWhileCharged()
    {
        Body b = Game.NewRun();
        Game.Run("deusestmachina");
        int intLevel = b.skills.INT;
        // Brain health of 0 while charged leaves the player alive: healed into the same band, put
        // into a mind wipe, with INT kept.
        b.brainHealth = 0f;
        Game.Run("/wait 0.1");
        Assert.True(b.alive);
        Assert.InRange(b.brainHealth, 74f, 90f);
        Assert.NotNull(b.mindWipe);                  // reborn into a hollow
        Assert.Equal(intLevel, b.skills.INT);

        b.brainHealth = 0f;                          // reached, uncharged: no last stand
        Game.Run("/wait 0.1");
        Assert.False(b.alive);

        b = Game.NewRun();                           // unreached: the game's last stand
        b.brainHealth = 0f;
        Game.Run("/wait 0.1");
        // An unreached player gets the game's last stand, seen as adrenaline above 29.
        Assert.True(b.adrenaline > 29f);
    }

    [Fact]
    public void ThreeServitorSacrificesRestoreTheCharge()
    {
        Body b = Game.NewRun();
        // Smashing a servitor while still charged banks no sacrifice.
        Game.Run("deusestmachina", "spawn surgery_machine", "/smash surgery_machine 5000");
        Assert.Equal(0, (int)Field(Comp(b, "DeusEstMachina"), "sacrifices"));   // charged: not banked
        b = Hollow();
        string log = "";
        // Each pass spawns and smashes one more machine. The logs are joined so that all three
        // messages can be searched together.
        for (int i = 0; i < 3; i++) log += Game.Run("spawn surgery_machine", "/smash surgery_machine 5000");
        Assert.Contains("[Deus] sacrifice 1/3", log);
        Assert.Contains("[Deus] sacrifice 2/3", log);
        Assert.Contains("[Deus] recharged by ritual sacrifice", log);
        Assert.True((bool)Field(Comp(b, "DeusEstMachina"), "charged"));
    }

    [Fact]
    public void DeusAndPrionsAreSavedAndLoaded()
    {
        Game.NewRun();
        Game.Run("/save");
        // The save is read as raw JSON to check for the section markers.
        string save = File.ReadAllText(Path.Combine(Application.persistentDataPath, "save.json"));
        Assert.DoesNotContain("--DEUS--", save);      // unreached, healthy: nothing written
        Assert.DoesNotContain("--PRION--", save);

        Game.Run("deusestmachina", "prion 2", "/save");
        Body b = Game.NewRun();
        string log = Game.Run("/load", "/wait 0.5");
        // The body is re-read from Game.Player after the load rather than kept from NewRun.
        b = Game.Player;
        Assert.True((bool)Field(Comp(b, "DeusEstMachina"), "achieved"));
        Assert.Equal(2, Stage(b));
        Assert.Contains("[Prion] restored stage 2", log);
    }

    [Fact]
    public void PrionsAdvanceAndTick()
    {
        Body b = Game.NewRun();
        Game.Run("prion 1");
        // Waiting 421 seconds at stage 1 must both advance the disease to stage 2 and log a stage
        // 1 brain tick.
        string log = Game.Run("/wait 421");
        Assert.Contains("[Prion] advanced to stage 2", log);
        Assert.Contains("[Prion] stage 1 tick: -1 brain", log);
        Game.Run("spawn waterbottle", "/pickup waterbottle");
        Assert.Contains("[Prion] stage 2 tick", Game.Run("/wait 122"));
        // A stage 2 tick within 122 seconds must leave the picked-up bottle no longer carried.
        Assert.DoesNotContain(b.GetAllItemsThorough(), i => i.id == "waterbottle");   // stage 2 drops what is held

        Game.Run("prion 3");
        int intLevel = b.skills.INT;
        // The six waits add up to 305 seconds at stage 3. Over that time INT must drop by exactly
        // one and the brain must take damage.
        log = Game.Run("/wait 60", "/wait 60", "/wait 60", "/wait 60", "/wait 60", "/wait 5");
        Assert.Contains($"[Prion] INT demoted {intLevel} → {intLevel - 1}", log);
        Assert.True(b.brainHealth < 100f);
    }

    [Fact]
    public void PrionConsoleChecksItsArguments()
    {
        Body b = Game.NewRun();
        Assert.Contains("prion: expected a stage 0-3", Game.Run("prion x"));
        Assert.Contains("prion: expected a stage 0-3", Game.Run("prion"));
        string log = Game.Run("prion 7");
        Assert.Contains("[Prion] console set stage 3", log);
        Assert.Equal(3, Stage(b));
        // Stage 3 shows the severe moodle with its critical marker.
        Assert.Contains("moodles of Player: Prions (Severe) (3, critical)", log);
        Game.Run("prion -1", "/wait 0.1");
        Assert.Equal(0, Stage(b));
        // An unknown name falls back to the local player, which moves its stage from 0 to 2.
        Game.Run("prion 2 Nobody", "/wait 0.1");   // unknown name: the local player
        Assert.Equal(2, Stage(b));
    }

    [Fact]
    public void HealCommandCuresPrions()
    {
        Body b = Game.NewRun();
        Game.Run("prion 3");
        string log = Game.Run("heal");
        Assert.Contains("healed Player", log);
        Assert.Contains("[Prion] heal command cured", log);
        Assert.Equal(0, Stage(b));
        // Heal cures the prions because the heal command is wrapped at startup, as the startup log
        // confirms.
        Assert.Contains("[Prion] wrapped the 'heal' command", Game.StartupLog);
    }

    [Fact]
    public void BraingrowCuresAStagePerTenMl()
    {
        Body b = Game.NewRun();
        Game.Run("prion 3", "spawn braingrowvial", "/pickup braingrowvial");
        string log = Game.Run("/use braingrowvial", "/wait 0.1");
        // One vial takes stage 3 all the way to 0. The startup log must show braingrow wired in as
        // the cure.
        Assert.Contains("[Prion] cured 3 → 0", log);
        Assert.Equal(0, Stage(b));
        Assert.Contains("[Prion] braingrow wired as the cure", Game.StartupLog);
    }

    [Fact]
    public void MindWipeCuresPrions()
    {
        Body b = Game.NewRun();
        // The 2.1-second wait comes before the brain damage, as with the charged body. With no
        // Deus charge the wipe goes unanswered, curing the prions and dropping INT to 1.
        Game.Run("prion 2", "/wait 2.1");
        b.brainHealth = 5f;
        Assert.Contains("[Prion] cured by mindwipe", Game.Run("/wait 0.1"));
        Assert.Equal(0, Stage(b));
        Assert.Equal(1, b.skills.INT);   // an unanswered wipe
    }

    [Fact]
    public void InfectedBrainDoesNotRegrow()
    {
        Body b = Game.NewRun();
        // The brain starts at 50 so there is room to regrow. After 10 seconds infected, its value
        // must match the starting value to two decimals.
        b.brainHealth = 50f;
        Game.Run("prion 1");
        float brain = b.brainHealth;
        Game.Run("/wait 10");
        Assert.Equal(brain, b.brainHealth, 2);
    }
}
