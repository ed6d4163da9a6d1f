// Brain chip and neuromods: installs by use, the console's set, the hotbar abilities and the panel's ejects,
// each run from its trigger (item use, console, hotbar key, panel click, frames).
using System.Linq;
using UnityEngine;
using Xunit;

public class BrainChipTests
{
    /// <summary>
    /// Null until a chip is added to the player's body; a plain new run has none, as the second
    /// test asserts.
    /// </summary>
    static BrainChip Chip => Game.Player.GetComponent<BrainChip>();
    /// <summary>
    /// Not only items on the ground: the Sandivistian test uses it after a load to count every
    /// copy, including the one riding with the body.
    /// </summary>
    static Item[] Lying(string id) => Object.FindObjectsOfType<Item>().Where(i => i.id == id).ToArray();
    /// <summary>
    /// The first item with that id that the thorough search finds on the player, or null when there
    /// is none; null entries are skipped.
    /// </summary>
    static Item Carried(string id) => Game.Player.GetAllItemsThorough().FirstOrDefault(i => i != null && i.id == id);

    // A fresh run whose body has a chip (the panel adds one when it is first shown) and the given neuromods installed.
    static void NewChippedRun(params string[] mods)
    {
        Game.NewRun();
        // The command is given twice: the first shows the panel, which adds the chip, and the
        // second closes it again.
        Game.Run("cybernetics", "cybernetics");
        // Each neuromod is spawned, picked up and used, then 0.1 s passes so its install completes
        // before the next one.
        foreach (string m in mods) Game.Run("spawn " + m, "/pickup " + m, "/use " + m, "/wait 0.1");
    }

    [Fact]
    public void UsingANeuromodInstallsItIntoTheChip()
    {
        NewChippedRun("neuromod_trapdetect");
        // The chip has two slots; an unused slot is the empty string, and the used neuromod has
        // left the inventory.
        Assert.Equal(new[] { "neuromod_trapdetect", "" }, Chip.modSlots);
        Assert.Null(Carried("neuromod_trapdetect"));
    }

    [Fact]
    public void NeuromodIsKeptWithoutAChipOrAFreeSlot()
    {
        Game.NewRun();
        // Using it while the body has no chip must leave the neuromod with the player.
        Game.Run("spawn neuromod_painblock", "/pickup neuromod_painblock", "/use neuromod_painblock");
        Assert.Null(Chip);
        Assert.NotNull(Carried("neuromod_painblock"));                       // no chip yet: kept
        // Painblock and lock-in now fill both slots, so a second painblock is a duplicate and trap
        // detect finds no free slot.
        NewChippedRun("neuromod_painblock", "neuromod_lockin");
        Game.Run("spawn neuromod_painblock", "/pickup neuromod_painblock", "/use neuromod_painblock");
        Game.Run("spawn neuromod_trapdetect", "/pickup neuromod_trapdetect", "/use neuromod_trapdetect");
        Assert.NotNull(Carried("neuromod_painblock"));                       // duplicate: kept
        Assert.NotNull(Carried("neuromod_trapdetect"));                      // both slots full: kept
    }

    [Fact]
    public void SandivistianChipRidesWithTheBody()
    {
        NewChippedRun("neuromod_sandivistian");
        // Single throws unless exactly one Item with that id is under the body, active or not,
        // which rules out a second copy.
        Item chip = Game.Player.GetComponentsInChildren<Item>(true).Single(i => i.id == "neuromod_sandivistian");
        Assert.Equal(Game.Player.transform, chip.transform.parent);
        // The chip is hidden, known to SandivistianWatcher and counted as installed, yet it is not
        // held in hand.
        Assert.False(chip.GetComponent<SpriteRenderer>().enabled);
        Assert.Same(chip, Game.Player.GetComponent<SandivistianWatcher>().Chip);
        Assert.True(Chip.HasMod("neuromod_sandivistian"));
        Assert.False(Game.Player.HoldingItem(chip));
        // Save and load, then wait 0.1 s before counting the chips in the scene.
        Game.Run("/save", "/load", "/wait 0.1");
        Assert.Single(Lying("neuromod_sandivistian"));                      // the load brings back one chip, not a held one too
    }

    [Fact]
    public void ConsoleNeuromodsGivesSixNeuromods()
    {
        Game.NewRun();
        Game.Run("neuromods");
        string[] ids = { "neuromod_painblock", "neuromod_trapdetect", "neuromod_sonicscreamer", "neuromod_crackedpainmod", "neuromod_adrenalinesurge", "neuromod_sandivistian" };
        Assert.All(ids, id => Assert.NotNull(Carried(id)));
    }

    [Fact]
    public void AdrenalineSurgeStandsADownedPlayerUpOncePerMinute()
    {
        NewChippedRun("neuromod_adrenalinesurge");
        // Pressing the hotbar key while standing must not use the ability, so its cooldown stays
        // ready.
        Game.Run("/key Alpha4");
        Assert.True(ChipCooldown.IsReady("neuromod_adrenalinesurge"));      // standing: nothing
        // A fall of 13 leaves the player down.
        Game.Run("/fall 13");
        Assert.False(Game.Player.standing);
        Game.Run("/key Alpha4");
        // Activation stands the body up, sets shock to 0 and leaves the second limb's pain between
        // 17 and 28.
        Assert.True(Game.Player.standing);
        Assert.Equal(0f, Game.Player.shock, 0);
        Assert.InRange(Game.Player.limbs[1].pain, 17f, 28f);
        // A second fall and press within the minute must leave the player down.
        Game.Run("/fall 13", "/key Alpha4");
        Assert.False(Game.Player.standing);                                  // cooling down
        // The eject is refused while the ability cools down: an alert names the balance neuromod
        // and the chip keeps it; the last command closes the panel.
        Game.Run("cybernetics", "/click EJECT");
        Assert.Contains("The balance neuromod is cooling down.", string.Join("|", PlayerCamera.main.alerts));
        Assert.True(Chip.HasMod("neuromod_adrenalinesurge"));
        Game.Run("cybernetics");
    }

    [Fact]
    public void LockinHoldsTheBodyAwakeEvenAsleep()
    {
        NewChippedRun("neuromod_lockin");
        Game.Run("cybernetics", "/click EJECT", "cybernetics");              // ejected before use: the item comes back
        Assert.NotNull(Carried("neuromod_lockin"));
        // It is reinstalled, then the flag is set directly so that the ability is used while
        // asleep.
        Game.Run("/use neuromod_lockin", "/wait 0.1");
        Game.Player.sleeping = true;
        // Right after activation, brain health reads 90 and the first limb's muscle health 85; one
        // second later the body is awake at full consciousness and still held.
        Game.Run("/wait 0.1", "/key Alpha4");
        Assert.Equal(90f, Game.Player.brainHealth, 0);
        Assert.Equal(85f, Game.Player.limbs[0].muscleHealth, 0);
        Game.Run("/wait 1");
        Assert.False(Game.Player.sleeping);
        Assert.Equal(100f, Game.Player.consciousness);
        Assert.True(LockinMod.IsHolding(Game.Player));
        // An eject during the hold is refused, and the cooldown text appears in what Game.Run
        // returns.
        Assert.Contains("lock-in neuromod is cooling down", Game.Run("cybernetics", "/click EJECT", "cybernetics"));
    }

    [Fact]
    public void SonicScreamerScaresSpidersAndSpendsACharge()
    {
        NewChippedRun("neuromod_sonicscreamer");
        Game.Run("/wait 3", "spawn shadecrawler");                           // another test's scream cools down (game time, across runs)
        // The spider nearest the player is the one tracked, in case other spiders exist.
        SpiderHandler spider = Object.FindObjectsOfType<SpiderHandler>().OrderBy(s => Vector2.Distance(s.transform.position, Game.Player.transform.position)).First();
        Game.Run("/key Alpha4", "/wait 0.1");
        // A scream sets retreatHealth to float.MaxValue, the scared state, and spends one of three
        // charges.
        Assert.Equal(float.MaxValue, spider.retreatHealth);
        Assert.Equal(2, SonicScreamerMod.GetUses(Game.Player));
        Game.Run("/key Alpha4");
        Assert.Equal(2, SonicScreamerMod.GetUses(Game.Player));             // 3 s cooldown
        Game.Run("/wait 2");
        Assert.NotEqual(float.MaxValue, spider.retreatHealth);                // flees for 2 s
        Game.Run("/wait 1.5", "cybernetics", "/click EJECT", "cybernetics");
        // Two of three charges left show as condition 2/3, about 0.667, which is checked to three
        // decimals.
        Assert.Equal(2f / 3f, Carried("neuromod_sonicscreamer").condition, 3);  // the charges travel with the chip
        Object.Destroy(spider.gameObject);                                   // leave no creature to later runs
    }

    [Fact]
    public void ScanningChipLearnsTheHeldItemsRecipeAtADiscount()
    {
        NewChippedRun("neuromod_scanningchip");
        // With nothing held, the key only reports that, and Game.Run returns the message.
        Assert.Contains("Nothing in hand to scan.", Game.Run("/key Alpha4"));
        // A non-liquid item with a known id whose recipe is not yet specially known; with INT
        // above 1, a quarter off still leaves at least 1 (INT 2 gives 1.5, so 1).
        Recipe recipe = Recipes.recipes.First(r => r.result != null && !r.result.isLiquid && !r.specialKnown && r.INT > 1
            && Item.GlobalItems.ContainsKey(r.result.id));
        int intBefore = recipe.INT;
        // The item is held, scanned with the hotbar key and given 3.2 s to finish.
        Game.Run("spawn " + recipe.result.id, "/pickup " + recipe.result.id, "/wait 0.1", "/key Alpha4", "/wait 3.2");
        Assert.True(recipe.specialKnown);
        // The range allows rounding either way: INT 5 gives 3.75, so either 3 or 4 passes.
        Assert.InRange(recipe.INT, (int)(intBefore * 0.75f), (int)(intBefore * 0.75f) + 1);
        Assert.Contains(recipe.result.id, ScannedRegistry.Ids);
        Game.Run("/menu");
        Assert.False(recipe.specialKnown);                                   // cleared when the menu starts a run
        // A new run also restores the original INT.
        Game.NewRun();
        Assert.Equal(intBefore, recipe.INT);
    }

    [Fact]
    public void SandivistianSlowsTimeThreeTimes()
    {
        NewChippedRun("neuromod_sandivistian");
        // The first press slows time to a quarter.
        Game.Run("/key Alpha4", "/wait 0.1");
        Assert.Equal(0.25f, Time.timeScale);
        // The eject is refused while the slowdown is active.
        Game.Run("cybernetics", "/click EJECT", "cybernetics");
        Assert.Contains("Deactivate the Sandivistian first.", string.Join("|", PlayerCamera.main.alerts));
        // The second press ends the slowdown, leaving two of three uses.
        Game.Run("/key Alpha4", "/wait 0.1");
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(2, Game.Player.GetComponent<SandivistianWatcher>().UsesRemaining);
        Game.Run("/key Alpha4", "/wait 0.1");
        Assert.Equal(1f, Time.timeScale);                                    // 3 s cooldown
        float hunger = Game.Player.hunger;
        // Each pass waits out the 3 s cooldown, then slows time and ends it again, spending the
        // second and third uses.
        for (int i = 0; i < 2; i++) Game.Run("/wait 3.5", "/key Alpha4", "/wait 0.1", "/key Alpha4");
        Assert.False(Chip.HasMod("neuromod_sandivistian"));                  // third use breaks the chip
        Assert.True(Game.Player.hunger < hunger);                            // and makes the body vomit
    }

    [Fact]
    public void TrapDetectLetsABlindPlayerSeeALittle()
    {
        NewChippedRun();
        // Two 60-point head hits take both eyes.
        Game.Run("/hit Head 60", "/hit Head 60", "/wait 0.1");
        Assert.True(Game.Player.bothEyesGone);
        // The eye-damage value while blind is read before trap detect is installed, which must
        // lower it to exactly 1.88.
        float blind = PlayerCamera.main.damagePass.GetFloat("_EyeDamage");
        Game.Run("spawn neuromod_trapdetect", "/pickup neuromod_trapdetect", "/use neuromod_trapdetect", "/wait 0.1");
        Assert.True(blind > 1.88f);
        Assert.Equal(1.88f, PlayerCamera.main.damagePass.GetFloat("_EyeDamage"));
    }

    [Fact]
    public void TrapsGetAGlowMarker()
    {
        Game.NewRun();
        // A trap must carry the glow marker within 0.1 s of spawning.
        Game.Run("spawn beartrap", "/wait 0.1");
        Assert.Contains(Object.FindObjectsOfType<BearTrap>(), t => t.GetComponent<TrapGlow>() != null);
        foreach (BearTrap t in Object.FindObjectsOfType<BearTrap>()) Object.Destroy(t.gameObject);   // nor a trap at the player's feet
    }

    [Fact]
    public void EjectingNeuromodsFromThePanel()
    {
        NewChippedRun("neuromod_crackedpainmod", "neuromod_painblock");
        // The values are read before the first eject, which takes the cracked painmod from the
        // first slot.
        float brain = Game.Player.brainHealth, pain = Game.Player.limbs[0].pain, hunger = Game.Player.hunger;
        Game.Run("cybernetics", "/click EJECT");
        Assert.Equal(brain - 5f, Game.Player.brainHealth, 0);                 // cracked painmod: brain damage and head pain
        Assert.True(Game.Player.limbs[0].pain >= pain + 14f);
        // The second eject, 0.1 s later, removes the painblock, and then the panel closes.
        Game.Run("/wait 0.1", "/click EJECT", "cybernetics");
        Assert.True(Game.Player.hunger < hunger);                            // painblock: vomit, item lost
        Assert.Equal(new[] { "", "" }, Chip.modSlots);
        Assert.Null(Carried("neuromod_painblock"));
    }
}
