// Welding and repair: materials, wires, biochem, the welding minigame, the weld flash and the goggles, the LRD.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Every test starts from Game.NewRun, directly or through Fitted, so the limbs, items and minigame
/// state it reads belong only to the run it set up.
/// </summary>
public class WeldingTests
{
    /// <summary>
    /// Reads Game.Player at each call, so it always finds the limb on the current run's player.
    /// </summary>
    static Limb L(string name) => Game.Player.LimbByName(name);

    // A fresh run with every arm and leg replaced by prostheses of one kind, and the given items in hand.
    static void Fitted(string kind, params string[] items)
    {
        Game.NewRun();
        Game.Run("prosthetics " + kind);
        // Each item is spawned and then picked up, in that order, so it ends up in the player's
        // hands before any test uses it.
        foreach (string id in items) Game.Run("spawn " + id, "/pickup " + id);
    }

    [Fact]
    public void RepairItemsAreHookedOnceAndFallThroughForOtherLimbs()
    {
        Fitted("scrap", "lrd");
        foreach (string id in new[] { "scrapmetal", "scrapcube", "scrappanel", "scraptube", "titaniumsheet", "titaniumrod", "titaniumslab",
            "woodscraps", "woodcube", "stick", "woodpanel", "bundleofwires", "plasmacutter", "minilaserdrill" })
            Assert.True(Item.GetItem(id).usableOnLimb, id);
        // The LRD's own action still runs on a natural limb.
        L("Head").muscleHealth = 50f;
        // On a natural limb the LRD adds 10 muscle: 50 becomes 60.
        Game.Run("/use lrd Head");
        Assert.Equal(60f, L("Head").muscleHealth, 1);
    }

    [Fact]
    public void ScrapOnScrapLimbPlaysTheRepairMinigameAndMendsSkinToo()
    {
        Fitted("scrap", "scrapmetal");
        Game.Run("/hit ShinF 30");
        // Confirms the hit left damage, so the repair that follows has something to restore.
        Assert.True(L("ShinF").muscleHealth < 99f);
        Game.Run("/use scrapmetal ShinF");
        Assert.IsType<ProsthesisRepairMinigame>(MinigameBase.main.currentMinigame);
        // Sixteen presses play the minigame through to its end, which closes it and leaves both
        // muscle and skin at 100.
        Game.Run("/press 16");
        Assert.Null(MinigameBase.main.currentMinigame);
        Assert.Equal(100f, L("ShinF").muscleHealth, 1);
        Assert.Equal(100f, L("ShinF").skinHealth, 1);   // each frame's muscle gain mirrored into skin
    }

    [Fact]
    public void RepairMaterialChecks()
    {
        Fitted("scrap", "scrapmetal");
        Assert.Contains("Nothing to repair.", Game.Run("/use scrapmetal HandF"));
        // A 20-point hit on the hand dislocates it without breaking it, and a dislocated limb is
        // turned away before any minigame opens.
        Game.Run("/hit HandF 20");                                   // bent, not broken
        Assert.True(L("HandF").dislocated);
        Assert.Contains("It's bent. Straighten it with a hammer first.", Game.Run("/use scrapmetal HandF"));
        Assert.Null(MinigameBase.main.currentMinigame);
        // Muscle whole, skin torn: the skin is mended at once and the material pays a quarter.
        L("FootB").skinHealth = 50f;
        Game.Run("/wait 0.1", "/use scrapmetal FootB");
        Assert.Equal(100f, L("FootB").skinHealth, 1);
        // With the muscle whole, no minigame opens and the scrap metal pays only a quarter of its
        // condition, ending at 0.75.
        Assert.Equal(0.75f, Game.Player.GetAllItemsThorough().First(i => i.id == "scrapmetal").condition, 2);
    }

    [Fact]
    public void WiresRepairAScrapLimbAndHalfItsRowNeighbours()
    {
        Fitted("scrap", "bundleofwires");
        Game.Run("/hit UpArmF 40", "/hit DownArmF 40", "/hit ThighF 40");
        float up = L("UpArmF").muscleHealth, down = L("DownArmF").muscleHealth, thigh = L("ThighF").muscleHealth;
        Game.Run("/use bundleofwires UpArmF");
        // The wires add 35.5 muscle to the target and half of that, 17.75, to DownArmF in the same
        // row. There is no Mathf.Min here, so the 40-point hits must leave each limb at least 35.5
        // below 100.
        Assert.Equal(up + 35.5f, L("UpArmF").muscleHealth, 1);
        Assert.Equal(down + 17.75f, L("DownArmF").muscleHealth, 1);
        Assert.Equal(thigh, L("ThighF").muscleHealth, 1);           // another row
        // One use leaves the bundle at 0.66 condition.
        Assert.Equal(0.66f, Game.Player.GetAllItemsThorough().First(i => i.id == "bundleofwires").condition, 2);
        // A natural limb gets the item's own action (none): nothing changes.
        L("Head").muscleHealth = 50f;
        Game.Run("/use bundleofwires Head");
        Assert.Equal(50f, L("Head").muscleHealth, 1);
    }

    [Fact]
    public void BiochemHealsAWoodenLimbAndOtherItemsAreRefused()
    {
        Fitted("wood", "biochemvial", "rippeddressing");
        Game.Run("/hit ShinB 30", "/hit ThighB 30");
        float shin = L("ShinB").muscleHealth, thigh = L("ThighB").muscleHealth;
        Game.Run("/use biochemvial ShinB");
        // Biochem gives 35 to the target and 17.5 to its neighbour, each capped at 100.
        Assert.Equal(Mathf.Min(100f, shin + 35f), L("ShinB").muscleHealth, 1);
        Assert.Equal(Mathf.Min(100f, thigh + 17.5f), L("ThighB").muscleHealth, 1);
        // The vial gave 35 units, so 65 remain.
        Assert.Equal(65f, Game.Player.GetAllItemsThorough().First(i => i.id == "biochemvial").GetComponent<WaterContainerItem>().AmountOf("biochem"), 1);
        float skin = L("ThighB").skinHealth;
        // A dressing is refused on a wooden limb with a message, and the skin is left untouched.
        Assert.Contains("A wooden prosthetic: biochem heals it", Game.Run("/use rippeddressing ThighB"));
        Assert.Equal(skin, L("ThighB").skinHealth, 1);
        // On a natural limb the vial's biochem goes to the game, which gives the limb a dose of it.
        Game.Run("/hit UpTorso 30");
        float torso = L("UpTorso").muscleHealth;
        Game.Run("/use biochemvial UpTorso");
        Assert.Equal(Mathf.Min(100f, torso + 35f), L("UpTorso").muscleHealth, 1);
        // The natural torso got the same 35-point dose, which takes the vial from 65 down to 30.
        Assert.Equal(30f, Game.Player.GetAllItemsThorough().First(i => i.id == "biochemvial").GetComponent<WaterContainerItem>().AmountOf("biochem"), 1);
    }

    [Fact]
    public void RepairMinigameLooksWoodenOnWoodenLimbs()
    {
        Fitted("wood", "woodscraps");
        Game.Run("/hit FootF 30", "/use woodscraps FootF");
        Transform spawn = MinigameBase.main.spawnedMiniGame;
        // On a wooden limb the minigame's backdrop is tinted rather than left white.
        Assert.NotEqual(Color.white, spawn.GetChild(0).GetComponent<Image>().color);
        Game.Run("/press 1");
        // Passing true also collects inactive images, so hole images that are not yet shown are
        // searched as well.
        Image[] holes = spawn.GetChild(0).GetChild(1).GetComponentsInChildren<Image>(true);
        // Gray marks an unfilled hole. A placed wooden patch has red below 0.6 and above blue.
        Assert.Contains(holes, h => h.color != Color.gray && h.color.r < 0.6f && h.color.r > h.color.b);   // placed patch, dark wood
        // More presses after the colour checks play the rest of the minigame.
        Game.Run("/press 20");
    }

    [Fact]
    public void PlasmaCutterOnTitaniumWeldsAroundTheLimb()
    {
        Fitted("titanium", "plasmacutter");
        // Setting muscle and skin to 40 leaves room for the 55-point gain, so the Mathf.Min cap
        // stays below 100 unless the wait raised the muscle.
        L("DownArmB").muscleHealth = L("DownArmB").skinHealth = 40f;
        Game.Run("/wait 0.1");
        float m = L("DownArmB").muscleHealth;
        Game.Run("/use plasmacutter DownArmB");
        Assert.IsType<Prosthetics.WeldingMinigame>(MinigameBase.main.currentMinigame);
        // Six trace points make five segments, which add 10 muscle in all, 2 per segment.
        Game.Run("/trace 6");                                        // five segments welded
        Assert.Equal(m + 10f, L("DownArmB").muscleHealth, 1);
        Game.Run("/trace");                                          // round the whole line: completion bonus
        Assert.Null(MinigameBase.main.currentMinigame);
        // A full trace closes the minigame with a completion bonus: 55 in total over the starting
        // value, capped at 100.
        Assert.Equal(Mathf.Min(100f, m + 55f), L("DownArmB").muscleHealth, 1);
        Assert.True(Game.Player.GetAllItemsThorough().First(i => i.id == "plasmacutter").condition < 0.8f);
        // A weld costs the player something: either body heat above 37 or pain in some limb.
        Assert.True(Game.Player.temperature > 37f || Game.Player.limbs.Sum(l => l.pain) > 0f);
    }

    [Fact]
    public void WeldStartChecks()
    {
        Fitted("scrap", "plasmacutter");
        // A plasma cutter used on a scrap limb raises an alert, and no weld starts.
        Assert.Contains("[alert]", Game.Run("/use plasmacutter UpArmB"));   // not titanium: no weld
        Assert.Null(MinigameBase.main.currentMinigame);
        Fitted("titanium", "plasmacutter");
        Item cutter = Game.Player.GetAllItemsThorough().First(i => i.id == "plasmacutter");
        cutter.condition = 0.1f;
        // At 0.1 condition the cutter cannot start a weld. At 0.21 it can, but drawing off the
        // line with /saw drains it until the next weld cannot be paid for, and that closes the
        // minigame.
        Assert.Contains("Battery too low.", Game.Run("/use plasmacutter UpArmB"));
        Assert.Null(MinigameBase.main.currentMinigame);
        // Enough to start; drawing off the line drains it until it cannot pay for a weld.
        cutter.condition = 0.21f;
        Game.Run("/use plasmacutter UpArmB");
        Assert.NotNull(MinigameBase.main.currentMinigame);
        Assert.Contains("Battery too low.", Game.Run("/saw 6"));
        Assert.Null(MinigameBase.main.currentMinigame);
        // A vanilla steel prosthesis in good shape: nothing to weld.
        Game.NewRun();
        // A vanilla steel prosthesis is fitted by hand: the hand is dismembered, then the
        // prosthesis is used on it.
        Game.Run("spawn steelprosthesis", "/pickup steelprosthesis", "spawn plasmacutter", "/pickup plasmacutter");
        L("HandF").Dismember();
        Game.Run("/use steelprosthesis HandF");
        Assert.Contains("Nothing to repair.", Game.Run("/use plasmacutter HandF"));
    }

    [Fact]
    public void WeldingABrokenLimbMendsTheBreakInsteadOfHealing()
    {
        Fitted("titanium", "plasmacutter");
        L("ShinB").BreakBone();
        L("ShinB").muscleHealth = 60f;
        Game.Run("/wait 0.1");
        float m = L("ShinB").muscleHealth;
        Game.Run("/use plasmacutter ShinB", "/trace 6");
        Assert.True(L("ShinB").broken);
        // While a break is being welded, the segments mend the break and add no muscle.
        Assert.Equal(m, L("ShinB").muscleHealth, 1);                // no health while mending
        Assert.Contains("The break is welded shut.", Game.Run("/trace"));
        // Only the completed trace clears the broken flag, and it reports that the break is welded
        // shut.
        Assert.False(L("ShinB").broken);
    }

    [Fact]
    public void WeldFlashDazzlesUnprotectedEyesAndGogglesProtect()
    {
        // The goggles start in hand, not worn, so the first weld is made with bare eyes.
        Fitted("titanium", "plasmacutter", "welding_goggles");
        float pain = L("Head").pain, mood = Game.Player.happiness;
        Game.Run("/use plasmacutter ThighF");
        // Three trace points are enough to set off the weld flash, which /look shows at full
        // colour.
        Assert.Contains("[Look] flash: colour=1", Game.Run("/trace 3", "/look"));
        Game.Run("/wait 0.2");                                       // pain and mood are paid every 0.2 s
        Assert.True(L("Head").pain > pain + 5f);
        Assert.True(Game.Player.happiness < mood);
        // A wait of 6 s is longer than the 5 s fade, so the flash is gone before the goggles go
        // on.
        Game.Run("/trace", "/wait 6");                               // the flash fades over 5 s
        Assert.DoesNotContain("[Look] flash", Game.Run("/look"));
        // Using the goggles puts them on the head, which /look reports.
        Game.Run("/use welding_goggles");
        Assert.Contains("[Look] Head wears welding_goggles", Game.Run("/look"));
        mood = Game.Player.happiness;
        Game.Run("/use plasmacutter ThighB");
        Assert.DoesNotContain("[Look] flash", Game.Run("/trace 3", "/look", "/wait 0.2"));
        // With the goggles worn, the weld leaves no flash and no mood loss, checked to two
        // decimals.
        Assert.Equal(mood, Game.Player.happiness, 2);
        Game.Run("/trace");
    }

    [Fact]
    public void LrdLeavesProstheticLimbsAsTheyWere()
    {
        // LRD use on a prosthetic limb must leave its row neighbour unchanged, unlike the repair
        // items, which spread half their gain.
        Fitted("scrap", "lrd");
        Game.Run("/hit DownArmF 30");
        float m = L("DownArmF").muscleHealth, s = L("DownArmF").skinHealth;
        Game.Run("/use lrd UpArmF");
        Assert.Equal(m, L("DownArmF").muscleHealth, 1);
        Assert.Equal(s, L("DownArmF").skinHealth, 1);
    }
}

// In a multiplayer session the host applies a client's weld and both see the result.
public class WeldRelayTests : IClassFixture<MpSession>
{
    /// <summary>
    /// xUnit builds one MpSession for the whole class and hands the same instance to each test.
    /// </summary>
    readonly MpSession mp;
    public WeldRelayTests(MpSession s) { mp = s; }

    [Fact]
    public void AClientsWeldIsAppliedByTheHostAndShownOnBothSides()
    {
        // The two heavy hits come before the steel prosthesis is fitted and the two light ones
        // after it, so the damage lands on the prosthesis.
        string hurt = mp.Client.Run("[Look] HandF: muscle=", "spawn steelprosthesis", "/pickup steelprosthesis", "spawn plasmacutter", "/pickup plasmacutter",
            "/hit HandF 200", "/hit HandF 200", "/use steelprosthesis HandF", "/hit HandF 14", "/hit HandF 14", "/wait 2", "/look");
        // Confirms the prosthetic hand really is hurt before the weld.
        Assert.DoesNotContain("[Look] HandF: muscle=100", hurt);
        // A full trace, then a second's wait, before the client looks at the hand again.
        string welded = mp.Client.Run("[Look] HandF: muscle=100", "/use plasmacutter HandF", "/trace", "/wait 1", "/look");
        // The pattern allows other fields between skin and prosthetic.
        Assert.Matches(@"\[Look\] HandF: muscle=100 skin=100 .*prosthetic=steelprosthesis", welded);   // the game's prosthesis still bleeds from the hits
        // The host reads the same limb values on the client's player, which shows the weld reached
        // both sides.
        Assert.Contains("[LookAt] HandF: muscle=100 skin=100 prosthetic=steelprosthesis", mp.Server.Run("[LookAt] HandF", "/lookat bob"));
    }
}
