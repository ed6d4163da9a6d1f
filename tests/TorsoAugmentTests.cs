// Torso augments: implant tool slots, installs, console fill, dismember drop, overlays, RTG, ballistic,
// regeneration and the temperature stabiliser, each run from its trigger (console, '/' action, frames).
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>
/// Covers the torso augments from each trigger: the implant tool, items used on a limb, the
/// prosthetics console command, number keys and waiting frames. The torso is limb 1. Its
/// TorsoAugmentSlots component is null until a slot is opened, and it holds parallel modId, energy
/// and active arrays with one entry per slot. Spawn finds a new item by comparing the items lying
/// in the world before and after the spawn, and UseOn uses that item on a named limb. The console
/// fill puts the RTG, regeneration and ballistic augments in slots 0, 1 and 2. Alpha4, Alpha6 and
/// Alpha5 toggle those slots, and the energy tests read them by index.
/// </summary>
public class TorsoAugmentTests
{
    static Limb Torso => Game.Player.limbs[1];
    static TorsoAugmentSlots Slots => Torso.GetComponent<TorsoAugmentSlots>();
    /// <summary>
    /// Every item in the world with that id, whether it lies on the ground or is carried.
    /// </summary>
    static Item[] Lying(string id) => Object.FindObjectsOfType<Item>().Where(i => i.id == id).ToArray();

    // Spawns an item with the given condition and drags it onto the limb.
    static string UseOn(string id, string limb, float condition = 1f) => UseOn(Spawn(id, condition), limb);
    static string UseOn(Item item, string limb) => Game.Run($"/use {item.id} {limb}");
    static Item Spawn(string id, float condition = 1f)
    {
        var before = Lying(id);
        Game.Run("spawn " + id);
        // Single fails if the spawn added no item with the id, or more than one.
        Item item = Lying(id).Except(before).Single();
        item.condition = condition;
        return item;
    }

    /// <summary>
    /// Each pass spawns a new tool, so n calls try to open n slots.
    /// </summary>
    static void OpenSlots(int n) { for (int i = 0; i < n; i++) UseOn("augment_implant_tool", "UpTorso"); }

    [Fact]
    public void ImplantToolOpensATorsoSlotAndWounds()
    {
        Game.NewRun();
        string log = UseOn("augment_implant_tool", "UpTorso");
        Assert.Contains("Torso augment slot opened.", log);
        Assert.Equal(1, Slots.opened);
        // Every value is rounded before the compare. The expected wound is 80 skin, 90 muscle, 5
        // bleeding and 65 pain on the torso, plus 10 pain on limb 0.
        Assert.Equal(new[] { 80f, 90f, 5f, 65f, 10f }, new[] { Torso.skinHealth, Torso.muscleHealth, Torso.bleedAmount, Torso.pain, Game.Player.limbs[0].pain }.Select(v => (float)System.Math.Round(v)));
    }

    [Fact]
    public void ImplantToolRefusesAFullTorsoAFailedIntCheckAndAMissingTorso()
    {
        Game.NewRun();
        OpenSlots(3);
        Item tool = Spawn("augment_implant_tool");
        // Three slots is the limit. The fourth try is refused and the tool keeps its full
        // condition.
        Assert.Contains("The torso is full: 3 augment slots.", UseOn(tool, "UpTorso"));
        Assert.Equal(3, Slots.opened);
        Assert.Equal(1f, tool.condition);                                      // tool kept

        Game.NewRun();
        // With INT at 0, the operation fails: no slot component is added, but the torso is still
        // wounded.
        Game.Player.skills.INT = 0;
        UseOn("augment_implant_tool", "UpTorso");
        Assert.Null(Slots);
        Assert.Equal(92f, Torso.skinHealth, 0);                                   // the failed operation's wound

        Game.NewRun();
        Torso.Dismember();
        Assert.Contains("The limb is missing.", UseOn("augment_implant_tool", "UpTorso"));
    }

    [Fact]
    public void TorsoAugmentDraggedOntoTheTorsoFillsAnOpenSlot()
    {
        Game.NewRun();
        OpenSlots(1);
        Item aug = Spawn("augment_ballistic", 0.4f);
        UseOn(aug, "UpTorso");
        Assert.Equal("augment_ballistic", Slots.modId[0]);
        // The slot's energy takes the item's condition, 0.4, and the augment starts switched off.
        Assert.Equal(0.4f, Slots.energy[0], 3);
        Assert.False(Slots.active[0]);
        Game.Run("/wait 0.1");
        // Unity's overloaded == is true once the object has been destroyed. Destroy takes effect
        // after the frame, hence the wait before the check.
        Assert.True(aug == null);                                              // the item is used up
    }

    [Fact]
    public void TorsoAugmentInstallChecks()
    {
        Game.NewRun();
        Assert.Contains("No torso augment slot. Open one with the implant tool.", UseOn("augment_rtg", "UpTorso"));
        Assert.Contains("Torso augments go on the torso.", Game.Run("/use augment_rtg UpArmF"));
        OpenSlots(1);
        Game.Run("/use augment_rtg UpTorso");
        // A second RTG is refused while one is installed, even though this spawns a new item.
        Assert.Contains("Already installed.", UseOn("augment_rtg", "UpTorso"));
        Item regen = Spawn("augment_regen");
        // The only open slot already holds the RTG, so the regeneration augment has nowhere to go.
        Assert.Contains("No open torso slot.", UseOn(regen, "UpTorso"));
        Game.Run("/wait 0.1");
        Assert.True(regen != null && regen.condition == 1f);                   // refused items are kept
    }

    [Fact]
    public void ConsoleTorsoFillsThreeSlots()
    {
        Game.NewRun();
        Game.Run("prosthetics torso");
        Assert.Equal(3, Slots.opened);
        // The fill always uses this order, which puts the RTG in slot 0, regeneration in slot 1
        // and ballistic in slot 2. The other tests rely on those indices.
        Assert.Equal(new[] { "augment_rtg", "augment_regen", "augment_ballistic" }, Slots.modId);
        Assert.Equal(new[] { 1f, 1f, 1f }, Slots.energy);
        Assert.Equal(new[] { false, false, false }, Slots.active);
        // An unknown player name must change nothing and must not throw.
        Game.Run("prosthetics torso nobody");                                   // an unknown player: nothing
    }

    [Fact]
    public void LosingTheTorsoDropsEveryAugment()
    {
        Game.NewRun();
        Game.Run("prosthetics torso");
        TorsoAugmentSlots slots = Slots;
        // A partly drained cell shows that a dropped augment keeps its energy as its condition.
        slots.energy[2] = 0.3f;
        var before = Object.FindObjectsOfType<Item>();
        Game.Run("/hit UpTorso 300");
        Assert.All(slots.modId, id => Assert.True(string.IsNullOrEmpty(id)));
        // ToDictionary throws on a repeated id, so each augment must drop exactly once.
        var dropped = Object.FindObjectsOfType<Item>().Except(before).ToDictionary(i => i.id, i => i.condition);
        Assert.Equal(0.3f, dropped["augment_ballistic"], 3);
        Assert.Equal(1f, dropped["augment_rtg"]);
        Assert.Equal(1f, dropped["augment_regen"]);
    }

    [Fact]
    public void TorsoArtIsDrawnOnTheBodyOnlyWithSlots()
    {
        Game.NewRun();
        Game.Run("/wait 0.1");
        Assert.Null(Torso.transform.Find("TorsoImplantOverlay"));
        Game.Run("prosthetics torso", "/wait 0.1");
        Assert.NotNull(Torso.transform.Find("TorsoImplantOverlay"));
        Assert.NotNull(Torso.transform.Find("TorsoRtgOverlay"));
    }

    [Fact]
    public void WoundViewShowsTheTorsoSlots()
    {
        Game.NewRun();
        Game.Run("prosthetics torso", "/key Tab", "/wait 0.1");
        Assert.NotNull(WoundView.view.limbImages[1].transform.Find("torso_augment_woundview"));
        Assert.NotNull(WoundView.view.limbImages[1].transform.Find("torso_rtg_woundview"));
        Game.Run("/key Tab");
    }

    [Fact]
    public void RunningRtgChargesCellsHeatsAndIrradiates()
    {
        Game.NewRun();
        Game.Run("prosthetics torso");
        // With every cell full, the RTG refuses to start and stays off.
        Assert.Contains("Nothing to charge.", Game.Run("/key Alpha4"));
        Assert.False(Slots.active[0]);
        Slots.energy[1] = 0.5f;
        Game.Run("/wait 0.1", "/key Alpha4", "/wait 5");
        Assert.True(Slots.active[0]);
        // Running adds ten times the idle rate of 1/7200 per second. Over about five seconds that
        // is 50/7200, roughly 0.0069, so 0.5 rises to about 0.507.
        Assert.True(Slots.energy[1] > 0.505f);                                   // ten times the idle trickle
        // Five seconds at 0.125 per second is 0.625. The threshold of 0.3 leaves room for the
        // body's own decay.
        Assert.True(Game.Player.radiationSickness > 0.3f);                     // 0.125/s less the body's own decay
        Assert.NotNull(Torso.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "RtgLight"));
        Slots.energy[1] = 0.9999f;
        // A cell at 0.9999 fills within the second, and the RTG then switches itself off.
        Assert.Contains("Everything is charged.", Game.Run("/wait 1"));
        Assert.False(Slots.active[0]);
    }

    [Fact]
    public void IdleRtgTrickleChargesTorsoCells()
    {
        Game.NewRun();
        Game.Run("prosthetics torso");
        Slots.energy[2] = 0.5f;
        Game.Run("/wait 10");
        // The idle trickle is 1/7200 per second, so ten seconds give about 0.5014, compared to
        // three decimals.
        Assert.Equal(0.5f + 10f / 7200f, Slots.energy[2], 3);
    }

    [Fact]
    public void BallisticToggleAndMitigation()
    {
        Game.NewRun();
        Game.Run("prosthetics torso");
        Game.Run("/key Alpha5", "/wait 0.1");
        Assert.True(Slots.active[2]);
        Game.Run("/hit UpArmF 30", "/wait 0.1");
        Limb arm = Game.Player.limbs[3];
        // The hit takes muscle from 100 to 70, and half of the 30 is refunded, which gives 85.
        Assert.Equal(85f, arm.muscleHealth, 0);                              // half the 30 refunded
        Assert.True(Slots.energy[2] < 1f);
        Assert.NotNull(arm.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "BallisticSheen"));
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), a => a.name == "BallisticLoopSound" && a.isPlaying);
        Game.Run("/key Alpha5", "/wait 0.1");
        Assert.False(Slots.active[2]);
        Slots.energy[2] = 0f;
        // An empty cell refuses to switch ballistic on.
        Assert.Contains("Ballistic charge too low.", Game.Run("/key Alpha5"));
    }

    [Fact]
    public void RegenerationHealsAndDrains()
    {
        Game.NewRun();
        Game.Run("prosthetics torso", "/key Alpha6", "/hit UpArmF 20", "/wait 1");
        Assert.True(Slots.active[1]);
        // The start-up log must show both heal-rate call sites swapped. Without that, regeneration
        // would not reach both rates.
        Assert.DoesNotContain("expected 2 heal-rate call sites", Game.StartupLog);   // both heal rates were swapped
        Limb arm = Game.Player.limbs[3];
        Assert.True(arm.skinHealth > 95f);
        Assert.True(Slots.energy[1] < 1f);
        Assert.NotNull(arm.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "RegenGrayscale"));
        Game.Run("/key Alpha6", "/wait 0.1");
        Slots.energy[1] = 0f;
        Assert.Contains("Regeneration charge too low.", Game.Run("/key Alpha6"));
    }

    [Fact]
    public void IdleDrainedRegenerationStopsNaturalHealing()
    {
        Game.NewRun();
        Game.Run("prosthetics torso");
        Slots.energy[1] = 0.1f;
        // Emptying slot 0 removes the RTG, so nothing tops up the regeneration cell during the
        // test.
        Slots.energy[0] = 0f; Slots.modId[0] = "";                              // no RTG trickle
        string log = Game.Run("/hit UpArmF 10", "/wait 2");
        Limb arm = Game.Player.limbs[3];
        // With the cell at 0.1, below 20%, healing stops. After two seconds the arm stays at 90
        // muscle and 94 skin, rounded.
        Assert.Equal((90f, 94f), ((float)System.Math.Round(arm.muscleHealth), (float)System.Math.Round(arm.skinHealth)));
        Assert.Contains("Dead Flesh", log);
        Slots.energy[1] = 0.5f;
        Game.Run("/wait 2");
        // Raising the cell to 0.5 lets natural healing start again within two seconds.
        Assert.True(arm.skinHealth > 94.5f);                                   // above 20% it heals again
    }

    [Fact]
    public void RegenerationMarksHealedLimbsInTheWoundView()
    {
        Game.NewRun();
        Game.Run("prosthetics torso", "/key Alpha6", "/hit UpArmF 20", "/key Tab", "/wait 0.2");
        Assert.NotNull(WoundView.view.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "RegenStatusWound"));
        Game.Run("/key Tab");
    }

    [Fact]
    public void TemperatureStabiliserPullsTowardBodyHeat()
    {
        Game.NewRun();
        OpenSlots(1);
        UseOn("augment_ts", "UpTorso");
        Game.Player.temperature = 33f;
        // Alpha4 toggles slot 0, which holds the stabiliser in this test.
        Game.Run("/key Alpha4", "/wait 2");
        Assert.True(Slots.active[0]);
        // Two seconds at 0.3 °C/s add 0.6, so the stabiliser alone reaches 33.6.
        Assert.True(Game.Player.temperature > 33.6f);                          // 0.3 °C/s besides the body's own
        // The stabiliser drains 0.025 per second plus 0.3/120 per second. Over two seconds, 1 − 2
        // × (0.025 + 0.0025) = 0.945, checked to two decimals.
        Assert.Equal(1f - 2f * (0.025f + 0.3f / 120f), Slots.energy[0], 2);
        Assert.NotNull(Torso.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "TsLight"));
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), a => a.name == "TsLoopSound" && a.isPlaying);
        Slots.energy[0] = 0f;
        // An empty cell stops the stabiliser within a frame and logs that it is depleted.
        // Switching it on again is then refused.
        Assert.Contains("Temperature stabiliser depleted.", Game.Run("/wait 0.1"));
        Assert.Contains("Temperature stabiliser charge too low.", Game.Run("/key Alpha4"));
    }

    [Fact]
    public void DrainedStabiliserLetsTemperatureDrift()
    {
        Game.NewRun();
        OpenSlots(1);
        Game.Player.temperature = 37f;
        string log = UseOn("augment_ts", "UpTorso", 0.1f) + Game.Run("/wait 10");
        // Installed at 0.1 condition, the stabiliser does not hold the temperature. Ten seconds at
        // 0.03 °C/s toward 27 take 37 down to 36.7.
        Assert.Equal(36.7f, Game.Player.temperature, 1);                       // toward 27 at 0.03 °C/s
        Assert.Contains("Unstable Temperature", log);
    }

    [Fact]
    public void SmashedSpentFuelCaskDropsADamagedRtgOnce()
    {
        Game.NewRun();
        var before = Lying("rtg_damaged");
        // The first smash leaves the cask standing and the second destroys it. Across both,
        // exactly one damaged RTG must be salvaged.
        string log = Game.Run("spawn spentfuel", "/smash spentfuel 99.7", "/smash spentfuel 1000");
        Assert.Single(Regex.Matches(log, "salvaged a Damaged RTG"));
        Assert.Single(Lying("rtg_damaged").Except(before));
    }

    [Fact]
    public void AugmentLoopsStopAtTheMainMenu()
    {
        Game.NewRun();
        Game.Run("prosthetics torso", "/key Alpha5", "/key Alpha6", "/wait 0.1");
        // Sorting the names makes the compare independent of the order in which the sources are
        // found.
        string[] Playing() => Object.FindObjectsOfType<AudioSource>().Where(a => a.name.EndsWith("LoopSound") && a.isPlaying).Select(a => a.name).OrderBy(n => n).ToArray();
        Assert.Equal(new[] { "BallisticLoopSound", "RegenLoopSound" }, Playing());
        Game.Run("/menu");                                                      // the menu's Start stops every loop
        Assert.Empty(Playing());
    }
}
