// The cybernetics panel and the hotbar: opening, contents, ejects, the unchipped lock, drop installs, the servitor
// view, hotbar keys, auto-off and rebinding, each from its trigger (keys, console, clicks, drags, frames).
using System.Linq;
using UnityEngine;
using Xunit;

public class CyberneticsPanelTests
{
    /// <summary>
    /// Searches everything the player carries, returning the first item with that id or null.
    /// </summary>
    static Item Carried(string id) => Game.Player.GetAllItemsThorough().FirstOrDefault(i => i != null && i.id == id);
    /// <summary>
    /// Appends the /ui dump to a command log, so text can be found in either one with a single
    /// Contains.
    /// </summary>
    static string Shown(string log) => log + Game.Run("/ui");
    /// <summary>
    /// The torso augment slots are read from limbs[1]. Every test here fits the torso there first.
    /// </summary>
    static TorsoAugmentSlots Slots => Game.Player.limbs[1].GetComponent<TorsoAugmentSlots>();
    /// <summary>
    /// The panel's open state is read through the class, so it outlives a run. Toggling it shut
    /// before the new run keeps one test's panel from leaking into the next.
    /// </summary>
    static void Fresh() { if (CyberneticsUIController.IsOpen) Game.Run("cybernetics"); Game.NewRun(); }

    [Fact]
    public void PanelOpensByKeyOrConsoleAndClosesForOtherMenus()
    {
        Fresh();
        string ui = Shown(Game.Run("/key K", "/wait 0.2"));
        Assert.True(CyberneticsUIController.IsOpen);
        Assert.Contains("AUGMENT INTERFACE", ui);
        Game.Run("/key Escape");
        Assert.False(CyberneticsUIController.IsOpen);
        Game.Run("cybernetics");
        Assert.True(CyberneticsUIController.IsOpen);
        Game.Run("/key Tab", "/wait 0.1");                                     // the wound view shuts it
        Assert.False(CyberneticsUIController.IsOpen);
        // The second Tab closes the wound view again before the head is dismembered.
        Game.Run("/key Tab", "/wait 0.1");
        Game.Player.limbs[0].Dismember();
        Game.Run("/wait 0.1", "/key K");
        Assert.False(CyberneticsUIController.IsOpen);                       // dead: the key does nothing
    }

    [Fact]
    public void PanelListsAugmentsWithLiveCharge()
    {
        Fresh();
        Assert.Null(Game.Player.GetComponent<BrainChip>());
        string ui = Shown(Game.Run("prosthetics torso", "cybernetics", "/wait 0.1"));
        Assert.NotNull(Game.Player.GetComponent<BrainChip>());               // the panel gives the body a chip
        Assert.Contains("Brain chip", ui);
        Assert.Contains("Ballistic Augment", ui);
        Assert.Contains("LOCKED", ui);                                      // torso augments have no eject or battery
        // Energy is a fraction from 0 to 1. Setting 0.42 on the third slot must show as 42% on the
        // next refresh.
        Slots.energy[2] = 0.42f;
        Assert.Contains("42%", Shown(Game.Run("/wait 0.1")));
        // Closes the panel this test opened.
        Game.Run("cybernetics");
    }

    [Fact]
    public void EjectGivesALimbAugmentBack()
    {
        Fresh();
        // The implant tool is used on UpArmF first, and the powergrip is then used on the same
        // limb. Once fitted, it is no longer carried.
        Game.Run("spawn augment_implant_tool", "/use augment_implant_tool UpArmF", "spawn augment_powergrip", "/use augment_powergrip UpArmF");
        Assert.Null(Carried("augment_powergrip"));
        Game.Run("cybernetics", "/wait 0.1", "/click EJECT", "/wait 0.1");
        Assert.NotNull(Carried("augment_powergrip"));
        // After the eject, the panel no longer lists the powergrip.
        Assert.DoesNotContain("Powergrip", Shown(""));
        Game.Run("cybernetics");
    }

    [Fact]
    public void UnchippedWorldKeepsThePanelShutUntilARelicIsSeated()
    {
        Fresh();
        // The setting takes effect on the new run started right after it.
        Game.Run("/runsetting unchipped", "/newrun");
        Assert.True(WorldGeneration.unchipped);
        Game.Run("/key K", "/wait 0.1");
        Assert.False(CyberneticsUIController.IsOpen);
        Game.Run("cybernetics", "/wait 0.1");
        Assert.False(CyberneticsUIController.IsOpen);                       // forced shut again
        // Seating the brain chip relic in the head through the surgery machine clears the
        // unchipped flag. The two-second wait comes after spawning the machine and before it is
        // used.
        Game.Run("spawn surgery_machine", "/wait 2", "spawn relic_brainchip", "/pickup relic_brainchip",
            "/interact surgery_machine", "/click INSTALL", "/click Head", "/click OPERATE", "/click CLOSE", "/wait 0.1");
        Assert.False(WorldGeneration.unchipped);
        Game.Run("/key K", "/wait 0.1");
        Assert.True(CyberneticsUIController.IsOpen);
        // Turns the setting off and starts a new run, so later tests get a chipped world.
        Game.Run("/key Escape", "/runsetting unchipped off", "/newrun");
    }

    [Fact]
    public void ItemsDroppedOnPanelRowsAreInstalled()
    {
        Fresh();
        // The torso is opened with the implant tool so the torso mod row has a free slot for the
        // rtg.
        Game.Run("spawn augment_implant_tool", "/use augment_implant_tool UpTorso", "spawn augment_rtg", "/pickup augment_rtg",
            "spawn neuromod_lockin", "/pickup neuromod_lockin", "/key K", "/wait 0.2");
        Game.Run("/point TorsoModRow", "/drag augment_rtg", "/point SlotRow1", "/drag neuromod_lockin", "/wait 0.1");
        Assert.Equal("augment_rtg", Slots.modId[0]);
        // A drop on SlotRow1 fills chip slot index 1 and leaves index 0 as an empty string.
        Assert.Equal(new[] { "", "neuromod_lockin" }, Game.Player.GetComponent<BrainChip>().modSlots);
        Assert.Null(Carried("augment_rtg"));
        Game.Run("spawn augment_regen", "/pickup augment_regen", "/point SlotRow0", "/drag augment_regen", "/wait 0.1");
        Assert.NotNull(Carried("augment_regen"));                             // off a torso row: left to the game
        // Key 6 triggers the screamer because the rtg and the lock-in were installed earlier. Its
        // three charges minus one use leave 2.
        Game.Run("neuromods", "/point SlotRow0", "/drag neuromod_sonicscreamer", "/key Escape", "/wait 3", "/key Alpha6", "/wait 0.1");
        Assert.True(Game.Player.GetComponent<BrainChip>().HasMod("neuromod_sonicscreamer"));   // installed as a use: 3 charges, 1 spent (key 6: the rtg and the lock-in came first)
        Assert.Equal(2, SonicScreamerMod.GetUses(Game.Player));
    }

    [Fact]
    public void ServitorShowsTheRechargeView()
    {
        Fresh();
        // The surgery machine is given two seconds after spawning, as elsewhere, before it is
        // used.
        Game.Run("prosthetics torso", "spawn surgery_machine", "/wait 2");
        Slots.energy[2] = 0.42f;
        string ui = Shown(Game.Run("/interact surgery_machine", "/click AUGMENTS", "/wait 0.2"));
        // The servitor view shows the charge before and after a recharge: 0.42 shows as 42% ->
        // 100%.
        Assert.Contains("42% -> 100%", ui);
        Assert.False(CyberneticsUIController.IsOpen);                       // not the player's view
        // Leaves the augments view and closes the machine.
        Game.Run("/click AUGMENTS", "/click CLOSE");
    }

    [Fact]
    public void HotbarKeysFireSlotsAndAreBlockedWhileAsleepOrUnderMenus()
    {
        Fresh();
        Game.Run("prosthetics torso", "/wait 0.1");
        Assert.Contains("HotbarSlot2/Num: 6", Shown(""));
        // Key 5 is pressed while the wound view is open, and the slot must stay off.
        Game.Run("/key Tab", "/key Alpha5", "/key Tab", "/wait 0.1");        // hidden under the wound view
        Assert.False(Slots.active[2]);
        Game.Player.sleeping = true;
        Game.Run("/key Alpha5", "/wait 0.1");
        Assert.False(Slots.active[2]);                                      // asleep: blocked
        Game.Player.sleeping = false;
        // Once awake, key 5 switches the third torso slot on, and the hotbar shows it lit.
        Assert.Contains("HotbarSlot1:  lit", Shown(Game.Run("/wait 0.1", "/key Alpha5", "/wait 0.1")));
        Assert.True(Slots.active[2]);
    }

    [Fact]
    public void ActiveSlotsSwitchOffWhenThePlayerSleeps()
    {
        Fresh();
        // Key 4 switches the eye's flashlight on and key 6 the third torso slot. Both are checked
        // on before sleep.
        Game.Run("prosthetics eye", "prosthetics torso", "/wait 0.1", "/key Alpha4", "/key Alpha6", "/wait 0.1");
        ProstheticEye eye = Game.Player.limbs[0].GetComponent<ProstheticEye>();
        Assert.True(eye.flashlightMode && Slots.active[2]);
        Game.Player.sleeping = true;
        Game.Run("/wait 0.5");
        Assert.False(eye.flashlightMode);                                   // toggled once, not back on
        Assert.True(Slots.active[2]);                                       // torso augments are kept on
        Game.Player.sleeping = false;
    }

    [Fact]
    public void ClickingASlotRebindsItsKey()
    {
        Fresh();
        // Tapping a hotbar slot starts a rebind and pauses the game until a key is pressed or the
        // rebind is cancelled.
        Game.Run("prosthetics torso", "/wait 0.1", "/tap HotbarSlot0", "/wait 0.1");
        Assert.Contains("Press a key to bind. Escape cancels.", Shown(""));
        Assert.True(PauseHandler.main.isPaused);
        Game.Run("/key Mouse0", "/key J", "/wait 0.1");                      // mouse buttons are ignored
        // The binding is stored in PlayerPrefs under a key built from the augment id, as the key
        // code's integer value.
        Assert.Equal((int)KeyCode.J, PlayerPrefs.GetInt("ProstheticsMod_HotbarBind_augment_rtg"));
        Assert.False(PauseHandler.main.isPaused);
        Assert.Contains("HotbarSlot0/Num: J", Shown(""));
        // Escape cancels a second rebind without changing the stored key.
        Game.Run("/tap HotbarSlot0", "/wait 0.1", "/key Escape", "/wait 0.1");
        Assert.Equal((int)KeyCode.J, PlayerPrefs.GetInt("ProstheticsMod_HotbarBind_augment_rtg"));   // cancelled
        Game.Run("/click ValsarelsProstheticsTabButton", "/click Reset", "/wait 0.1");   // the settings tab's reset
        // Reset deletes the preference, so GetInt falls back to its default of -1, and the slot
        // shows its default key 4 again.
        Assert.Equal(-1, PlayerPrefs.GetInt("ProstheticsMod_HotbarBind_augment_rtg", -1));
        Assert.Contains("HotbarSlot0/Num: 4", Shown(""));
    }
}
