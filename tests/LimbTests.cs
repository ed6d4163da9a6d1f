// Prosthetic limbs: each job run from its trigger (console line, player action, game frame).
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests for prosthetic limbs. Each test changes the body through console lines or direct field
/// writes and then checks the limb fields and log output.
/// </summary>
public class LimbTests
{
    // A fresh run whose player is skilled enough that installs never fail.
    static Body Fresh(int intel = 20)
    {
        // NewRun returns the player's body, and intelligence is then set directly; the default of
        // 20 is enough that installs do not fail.
        Body b = Game.NewRun();
        b.skills.INT = intel;
        return b;
    }

    static Limb L(string name) => Game.Player.LimbByName(name);
    /// <summary>
    /// Kind is null for a limb with no ProstheticLimb component.
    /// </summary>
    static string Kind(string name) => L(name).GetComponent<ProstheticLimb>()?.kindId;
    static Item[] Lying(string id) => Object.FindObjectsOfType<Item>().Where(i => i.id == id).ToArray();
    // Spawns an item by console and returns the new one (earlier runs may have left others of that id in the world).
    static Item Spawn(string id)
    {
        // Except(old).Single() throws unless exactly one new item of that id appeared after the
        // spawn.
        var old = Lying(id);
        Game.Run("spawn " + id);
        return Lying(id).Except(old).Single();
    }

    [Fact]
    public void ItemInstallFitsTheMissingChainAndUsesTheItem()
    {
        Fresh();
        // The bare prosthetics line amputates all four limbs, so the arm chain is missing.
        Game.Run("prosthetics");
        Item arm = Spawn("prosthetic_arm_wood");
        // Dropped on the upper torso, the arm item fits the whole missing arm chain down to the
        // hand.
        string log = Game.Run("/use prosthetic_arm_wood UpTorso");
        Assert.Equal("wood", Kind("UpArmF"));
        Assert.Equal("wood", Kind("HandF"));
        Assert.Equal("prosthetic_wood", L("HandF").prostheticInfo.itemId);
        // After the install the upper arm's skin health is 100.
        Assert.Equal(110f, L("UpArmF").skinHealth + 10f, 1);
        Assert.Contains("achievement unlocked: TRANSHUMANIST", log);
        // Unity's overloaded == makes a destroyed item compare equal to null.
        Assert.True(arm == null);   // used up
    }

    [Fact]
    public void ItemInstallRefusesWrongKindAndIntactLimb()
    {
        Fresh();
        // Everything is stripped, then the back arm is refitted with scrap, leaving the front arm
        // and both legs missing.
        Game.Run("prosthetics", "prosthetics scrap armb");
        Item arm = Spawn("prosthetic_arm_scrap");
        // Two refusals happen in one run: an arm item on a thigh, then on the head, which is not
        // missing.
        string log = Game.Run("/use prosthetic_arm_scrap ThighF", "/use prosthetic_arm_scrap Head");
        Assert.Contains("This prosthetic is for arms.", log);
        Assert.Contains("The limb is not missing.", log);
        Assert.True(L("ThighF").dismembered);
        // The refused item stays in the world at full condition.
        Assert.True(arm != null && arm.condition == 1f);   // kept
    }

    [Fact]
    public void LowIntelligenceInstallFailsAndHurtsThePatient()
    {
        // With INT 0 the install fails.
        Fresh(0);
        Game.Run("prosthetics");
        Item leg = Spawn("prosthetic_leg_titanium");
        float skin = L("DownTorso").skinHealth;
        string log = Game.Run("/use prosthetic_leg_titanium ThighF");
        Assert.True(L("ThighF").dismembered);
        Assert.Contains("[alert]", log);
        // The failed install costs the lower torso at least 7 skin.
        Assert.True(L("DownTorso").skinHealth <= skin - 7f);
        // The failed install leaves the leg item intact at full condition.
        Assert.True(leg != null && leg.condition == 1f);
    }

    [Fact]
    public void ConsoleFitsOneKindOnTheChosenLimbs()
    {
        Fresh();
        // Only the back leg chain gets titanium, and its muscle is restored to 100 by the heal
        // this line logs.
        string log = Game.Run("prosthetics titanium legb");
        Assert.Equal("titanium", Kind("FootB"));
        Assert.Null(Kind("ThighF"));
        Assert.Equal(100f, L("ShinB").muscleHealth);
        Assert.Contains("healed Player", log);
        // An unknown kind is reported by name, and an extra unknown word after a valid kind and
        // limb does not stop the copper arm fit.
        log = Game.Run("prosthetics bogus", "prosthetics copper armf nobody");
        Assert.Contains("unknown arg 'bogus'", log);
        Assert.Equal("copper", Kind("HandF"));
    }

    [Fact]
    public void ConsoleStripAmputatesAllFourAndTakesTheJaw()
    {
        Body b = Fresh();
        Game.Run("prosthetics jaw");
        Assert.Equal("copper", L("Head").GetComponent<ProstheticLimb>().kindId);
        string log = Game.Run("prosthetics armf");
        Assert.False(L("UpArmF").dismembered);   // a limb name alone is read as a kind
        // The bare line strips all four limbs and removes the jaw as well.
        Game.Run("prosthetics");
        Assert.Contains("unknown arg 'armf'", log);
        Assert.All(new[] { "UpArmF", "UpArmB", "ThighF", "ThighB" }, n => Assert.True(L(n).dismembered));
        Assert.Null(L("Head").GetComponent<ProstheticLimb>());
        Assert.True(b.disfigured);
    }

    [Fact]
    public void WrenchTakesOffAHealthyProstheticAndBreaksADamagedOne()
    {
        Fresh();
        // The wrench on the hand takes off the whole healthy scrap arm and gives the arm item back
        // to the player.
        string log = Game.Run("prosthetics scrap armf", "spawn makeshiftwrench", "/pickup makeshiftwrench", "/use makeshiftwrench HandF");
        Assert.Contains("Prosthetic removed.", log);
        Assert.True(L("UpArmF").dismembered);
        Assert.NotNull(Game.Player.GetAllItemsThorough().FirstOrDefault(i => i.id == "prosthetic_arm_scrap"));
        // Three 60 hits dislocate the titanium shin before the wrench is used.
        Game.Run("prosthetics titanium legf", "/hit ShinF 60", "/hit ShinF 60", "/hit ShinF 60", "/use makeshiftwrench ShinF");
        Assert.False(L("ShinF").dislocated);   // a dislocated metal limb gets the game's wrench fix first
        // The second wrench use is refused because the leg is too damaged.
        log = Game.Run("/use makeshiftwrench ShinF");
        Assert.Contains("Too damaged to remove safely. Fix it first.", log);
        Assert.Equal("titanium", Kind("ShinF"));
        // A damaged scrap arm comes off in pieces instead of being returned whole.
        log = Game.Run("prosthetics scrap armb", "/hit DownArmB 30", "/use makeshiftwrench DownArmB");
        Assert.Contains("The prosthetic was damaged and broke apart.", log);
        Assert.True(L("UpArmB").dismembered);
    }

    [Fact]
    public void WrenchTakesOffAGamePegLimb()
    {
        Fresh();
        Game.Run("prosthetics", "spawn peglimb", "/use peglimb ThighF");
        // The peg limb is recorded on the thigh with its game item id, and the wrench returns it
        // as a peglimb item.
        Assert.Equal("peglimb", L("ThighF").prostheticInfo.itemId);
        string log = Game.Run("spawn makeshiftwrench", "/use makeshiftwrench ThighF");
        Assert.Contains("Prosthetic removed.", log);
        Assert.True(L("ThighF").dismembered);
        Assert.NotNull(Game.Player.GetAllItemsThorough().FirstOrDefault(i => i.id == "peglimb"));
    }

    [Fact]
    public void BonesawTakesAProstheticOffAtOnceAndSawsANaturalArm()
    {
        Fresh();
        Game.Run("prosthetics wood legf");
        Item saw = Spawn("bonesaw");
        Game.Player.AutoPickUpItem(saw);
        // A prosthetic leg is taken off with no minigame.
        Game.Run("/use bonesaw ShinF");
        Assert.True(L("ShinF").dismembered);
        Assert.Null(MinigameBase.main.currentMinigame);
        // Using the saw on the head does nothing and starts no minigame.
        Game.Run("/use bonesaw Head");
        Assert.Null(MinigameBase.main.currentMinigame);
        // Only a natural arm starts the amputation minigame.
        Game.Run("/use bonesaw UpArmB");
        Assert.IsType<AmputationMinigame>(MinigameBase.main.currentMinigame);
        Game.Run("/saw 3");
        Assert.True(L("HandB").dismembered);
        Assert.True(saw.condition <= 1f - 0.125f);   // a finished cut wears the saw
    }

    [Fact]
    public void ProstheticAtZeroHealthFallsApartIntoLoot()
    {
        Fresh();
        // The scrap count is taken before the break, so new loot shows as a rise in the count.
        int scrap = Lying("scrapmetal").Length;
        Game.Run("prosthetics scrap armf", "/hit DownArmF 100", "/wait 0.1");
        Assert.True(L("UpArmF").dismembered);
        Assert.Null(L("UpArmF").GetComponent<ProstheticLimb>());
        Assert.True(Lying("scrapmetal").Length > scrap);
    }

    [Fact]
    public void GameDismemberOfAWoodProstheticBreaksItIntoWoodScraps()
    {
        Fresh();
        int scraps = Lying("woodscraps").Length;
        Game.Run("prosthetics wood armb", "spawn bonesaw", "/use bonesaw HandB");
        Assert.True(L("UpArmB").dismembered);
        Assert.Null(L("HandB").GetComponent<ProstheticLimb>());
        Assert.True(Lying("woodscraps").Length > scraps);
        Assert.Equal(3, L("UpTorso").shrapnel);   // wood splinters into the nearest natural limb
    }

    [Fact]
    public void ProstheticDamageScalesByKindAndNeverHeals()
    {
        Fresh();
        // Each limb takes the same 10 hit, and the muscle lost shows each kind's damage scale.
        Game.Run("prosthetics scrap armf", "prosthetics wood armb", "prosthetics titanium legf", "/hit DownArmF 10", "/hit DownArmB 10", "/hit ShinF 10");
        float scrap = 100f - L("DownArmF").muscleHealth, wood = 100f - L("DownArmB").muscleHealth, ti = 100f - L("ShinF").muscleHealth;
        Assert.Equal(scrap * 1.25f, wood, 1);
        // Worked example: if the scrap arm lost 8, the titanium leg loses 8 × 0.3 × 0.5 = 1.2.
        Assert.Equal(scrap * 0.3f * 0.5f, ti, 1);   // titanium keeps 30% of an impact, then x0.5
        Game.Run("/wait 2");
        // After two seconds the scrap arm still has exactly 100 minus its loss: prosthetics do not
        // heal.
        Assert.Equal(100f - scrap, L("DownArmF").muscleHealth, 2);
    }

    [Fact]
    public void ProstheticsDoNotBleedHurtOrFractureLikeFlesh()
    {
        Body b = Fresh();
        string look = Game.Run("prosthetics wood armf", "prosthetics scrap legf", "/hit DownArmF 30", "/hit ShinF 30", "/hit ShinB 30", "/look");
        // The wood arm shows no bleeding, no pain and no fracture from a 30 hit.
        Assert.Equal(0f, L("DownArmF").bleedAmount);
        Assert.Equal(0f, L("DownArmF").pain);
        Assert.False(L("DownArmF").broken);
        Assert.True(L("ShinF").broken);
        Assert.Contains("internalBleeding=2.60", look);   // the natural shin's alone
        Assert.Equal(100f, b.clawHealth);
    }

    [Fact]
    public void ProstheticsShrugOffRadiationAndWeight()
    {
        Body b = Fresh();
        Game.Run("prosthetics scrap armf", "/hit DownArmF 10");
        b.radiationSickness = 60f;   // badly irradiated
        b.weightOffset = 80f;        // and fattened
        Game.Run("/wait 2");
        // Radiation sickness does not wear down the prosthetic arm, which stays at 90 muscle after
        // its 10 hit.
        Assert.Equal(90f, L("DownArmF").muscleHealth, 2);
        Assert.Equal(0f, L("DownArmF").pain);
        // Weight gain leaves the prosthetic hand at scale 1, while the flesh hand grows.
        Assert.Equal(1f, L("HandF").transform.localScale.x);
        Assert.True(L("HandB").transform.localScale.x > 1f);
    }

    [Fact]
    public void SpiderVenomAndDefibrillationSpareProstheses()
    {
        Body b = Fresh();
        Game.Run("prosthetics titanium");
        // Collects the names of the limbs the spider bit from the log over 12 seconds.
        string[] bitten = System.Text.RegularExpressions.Regex.Matches(Game.Run("spawn shadecrawler", "/wait 12"), @"\[Spider\] \S+ bites (\w+)")
            .Select(m => m.Groups[1].Value).ToArray();
        int flesh = bitten.Count(n => L(n).GetComponent<ProstheticLimb>() == null);
        // At least one bite landed on a prosthesis; the failure message lists the bitten limbs.
        Assert.True(flesh < bitten.Length, string.Join(",", bitten));
        // Only flesh bites add venom, at 5 each, so three flesh bites give 15.
        Assert.Equal(5f * flesh, b.venomTotal);   // only bites on flesh leave venom

        // A second fresh run isolates the defibrillator part from the venom check above.
        Fresh();
        Game.Run("prosthetics scrap armf");
        Spawn("defibrillator").condition = 1f;   // fully charged
        Game.Run("/pickup defibrillator", "/aim HandF", "/use defibrillator", "/aim HandB", "/use defibrillator");
        Assert.Equal((100f, 0f), (L("HandF").skinHealth, L("HandF").pain));
        Assert.True(L("HandB").skinHealth < 100f && L("HandB").pain > 5f);   // the flesh hand is burnt
    }

    [Fact]
    public void PairedWearablesGoOnTheFleshLimbOrAreRefused()
    {
        Fresh();
        Game.Run("prosthetics wood armf", "spawn gloves", "/pickup gloves", "/use gloves");
        Item gloves = Lying("gloves").Single();
        // With a wood front arm, the gloves are parented to the natural back hand.
        Assert.Same(L("HandB").transform, gloves.transform.parent);   // worn on the other hand
        Assert.Same(gloves, Game.Player.GetWearable("gloves"));
        Assert.False(Game.Player.HoldingItem(gloves));                  // worn, no longer held
        Assert.Empty(L("HandF").GetComponentsInChildren<WearableExtension>(false));
        Game.Run("prosthetics wood legb", "spawn boots", "/pickup boots", "/use boots");
        // With a wood back leg, the boots are parented to the natural front foot.
        Assert.Same(L("FootF").transform, Lying("boots").Single().transform.parent);
        Assert.Empty(L("FootB").GetComponentsInChildren<WearableExtension>(false));   // no sprite on the prosthesis

        Fresh();
        // With both hands prosthetic, the gloves are refused and not worn.
        string log = Game.Run("prosthetics wood armf", "prosthetics wood armb", "spawn gloves", "/pickup gloves", "/use gloves");
        Assert.Contains("Can't wear gloves on two prosthetic hands.", log);
        Assert.False(Game.Player.HasWearable("gloves"));
    }

    [Fact]
    public void OnlyToolsAndRepairMaterialsWorkOnAProsthetic()
    {
        Fresh();
        string log = Game.Run("prosthetics wood armf", "prosthetics scrap armb", "spawn rippeddressing", "/pickup rippeddressing",
            "/use rippeddressing HandF", "/use rippeddressing HandB");
        // The dressing on the wood hand gets an explanatory message; on the scrap hand it gets the
        // wrench hint.
        Assert.Contains("A wooden prosthetic: biochem heals it, a wrench takes it off.", log);
        Assert.Contains("Use a wrench to take off the prosthetic.", log);
        // The dressing is not used up: its condition stays 1.
        Assert.Equal(1f, Game.Player.GetAllItemsThorough().First(i => i.id == "rippeddressing").condition);
    }

    [Fact]
    public void WoodLegsSlowAndTitaniumLegsSpeedWalking()
    {
        Body b = Fresh();
        Game.Run("prosthetics wood legf");
        Assert.Equal(0.85f, b.legSpeedMult, 2);
        // The inspect output shows the same 0.85 multiplier.
        Assert.Contains("legSpeed=0.850", Game.Run("/inspect"));
        Game.Run("prosthetics titanium legb");
        Assert.True(b.legSpeedMult > 0.85f);
    }

    [Fact]
    public void WoodFloatsAndMetalSinksInWater()
    {
        Fresh();
        // One flood lasting half a second pushes each hand and foot; the vertical speeds are
        // compared afterwards.
        Game.Run("prosthetics wood armf", "prosthetics titanium legf", "/flood 1", "/wait 0.5", "/flood 0");
        float wood = L("HandF").rb.velocity.y, flesh = L("HandB").rb.velocity.y, ti = L("FootF").rb.velocity.y;
        Assert.True(wood > flesh && flesh > 0f && ti < 0f, $"{wood} {flesh} {ti}");
    }

    [Fact]
    public void TwoTitaniumThighsTakeNoFallDamage()
    {
        Body b = Fresh();
        // A 20 fall with both thighs titanium leaves the back shin's muscle intact and the body
        // standing.
        Game.Run("prosthetics titanium legf", "prosthetics titanium legb", "/fall 20");
        Assert.Equal(100f, L("ShinB").muscleHealth);
        Assert.True(b.standing);
        // The back leg is swapped for scrap, leaving only one titanium thigh for the second fall.
        Game.Run("prosthetics scrap legb", "/fall 20");
        Assert.Equal(100f - 30f, L("ShinB").muscleHealth, 1);   // one titanium thigh: the legs take half of 60
        Assert.True(L("ShinF").muscleHealth > 90f);             // the titanium pieces keep 30% of that
    }

    [Fact]
    public void TitaniumArmsSoakPartOfTheTorsosLoss()
    {
        Body b = Fresh();
        Game.Run("prosthetics titanium armf", "/hit UpTorso 30");
        // Zero hunger makes the damaged torso lose muscle during its own updates.
        b.hunger = 0f;   // starving: the broken torso wastes away in its own update
        float torso = L("UpTorso").muscleHealth;
        Game.Run("/wait 10");
        float arms = new[] { "UpArmF", "DownArmF", "HandF" }.Sum(n => 100f - L(n).muscleHealth);
        Assert.True(arms > 0f);
        // Worked example: 0.1 per second over 10 seconds is 1.0, and a quarter refunded leaves
        // 0.75, inside the range.
        Assert.InRange(torso - L("UpTorso").muscleHealth, 0.7f, 0.8f);   // 0.1/s for 10 s, a quarter refunded
    }

    [Fact]
    public void TraderBitesOnScrapTakeHalf()
    {
        Fresh();
        Game.Run("/step trader");
        // The trader nearest the player after the step.
        TraderScript t = Object.FindObjectsOfType<TraderScript>().OrderBy(x => Vector2.Distance(x.transform.position, Game.Player.transform.position)).First();
        for (int i = 0; i < 40 && t.hostility < 100f; i++) Game.Run("/trade threaten");   // scrap limbs would scare a nervous trader: threaten first
        Game.Run("prosthetics scrap");
        Limb bitten = null;
        // Waits up to 30 seconds, one second at a time, until some prosthetic limb has lost
        // muscle.
        for (int i = 0; i < 30 && bitten == null; i++)
        {
            Game.Run("/wait 1");
            bitten = Game.Player.limbs.FirstOrDefault(l => l.GetComponent<ProstheticLimb>() != null && l.muscleHealth < 100f);
        }
        Assert.NotNull(bitten);
        Assert.Equal(80f, bitten.muscleHealth, 1);   // the bite's 40 halved
    }

    [Fact]
    public void WoodenHandsHoldOnlyContainers()
    {
        Fresh();
        Game.Run("prosthetics wood armf", "prosthetics wood armb", "spawn scrapmetal", "/pickup scrapmetal", "spawn waterbottle", "/pickup waterbottle");
        Body b = Game.Player;
        // The water bottle, a container, is held in hand slot 0 or 1.
        Assert.Equal("waterbottle", b.GetItem(0)?.id ?? b.GetItem(1)?.id);
        // The scrap metal could not go in a wooden hand and went into one of the slots from 2 up.
        Assert.Contains(Enumerable.Range(2, b.slots.Length - 2), i => b.GetItem(i)?.id == "scrapmetal");
        string log = "";
        // Picking up nails as many times as there are slots eventually reaches a wooden hand,
        // which refuses them.
        for (int i = 0; i < b.slots.Length; i++) log += Game.Run("spawn nails", "/pickup nails");
        Assert.Contains("You can't hold this with a prosthetic.", log);
    }

    [Fact]
    public void TitaniumHandHammersAnUpgradeThatKeepsTheScrapArmsCondition()
    {
        Fresh();
        Item scrap = Spawn("prosthetic_arm_scrap");
        string[] parts = { "circuitboard", "titaniumsheet", "titaniumsheet", "titaniumrod", "bundleofwires", "bundleofwires",
            "plasticchunk", "nails", "flimsyknife" };
        foreach (string id in parts) Game.Run("spawn " + id);
        // A worn 0.6 scrap arm is carried so its condition can carry over to the crafted result.
        scrap.condition = 0.6f;   // a worn scrap arm
        Game.Player.AutoPickUpItem(scrap);
        // Without a titanium arm fitted there is nothing to hammer with, so the craft fails.
        Assert.Contains("missing ingredients", Game.Run("/craft prosthetic_arm_titanium"));   // nothing to hammer with
        var old = Lying("prosthetic_arm_titanium");
        string log = Game.Run("prosthetics titanium armf", "/craft prosthetic_arm_titanium");
        Assert.Contains("crafted prosthetic_arm_titanium", log);
        // The new titanium arm keeps the scrap arm's 0.6 condition.
        Assert.Equal(0.6f, Lying("prosthetic_arm_titanium").Except(old).Single().condition, 2);
        foreach (string id in parts) Game.Run("spawn " + id);
        Spawn("prosthetic_arm_scrap");   // a fresh one, none carried: the craft takes it lying within reach
        old = Lying("prosthetic_arm_titanium");
        Assert.Contains("crafted prosthetic_arm_titanium", Game.Run("/craft prosthetic_arm_titanium"));
        // A full-condition scrap arm lying nearby gives a titanium arm at condition 1.
        Assert.Equal(1f, Lying("prosthetic_arm_titanium").Except(old).Single().condition, 2);
    }

    [Fact]
    public void WoodHitsSofterAndTitaniumHarder()
    {
        // What a punch takes off the buildings within reach (a trader here).
        static float Punch()
        {
            // Sums the health of building entities within 1.5 units before and after one punch.
            var near = Object.FindObjectsOfType<BuildingEntity>().Where(x => Vector2.Distance(x.transform.position, Game.Player.transform.position) <= 1.5f).ToArray();
            float before = near.Sum(x => x.health);
            Game.Run("/key Mouse0");
            return before - near.Sum(x => x.health);
        }
        Fresh();
        Game.Run("prosthetics wood armf", "/step trader");
        float muscle = L("HandF").muscleHealth;
        // The wood hand deals 4, which is 5 × 0.8.
        Assert.Equal(5f * 0.8f, Punch(), 2);
        // The wood hand also loses some of its own muscle from the punch.
        Assert.True(L("HandF").muscleHealth < muscle);
        Fresh();
        Game.Run("prosthetics titanium armf", "/step trader");
        // The titanium hand deals 9, which is 5 × 1.8.
        Assert.Equal(5f * 1.8f, Punch(), 2);
    }

    [Fact]
    public void WetDamagedProstheticArmsShowABadgeAndADressingDries()
    {
        Body b = Fresh();
        string log = Game.Run("prosthetics wood armf", "/hit DownArmF 20", "/flood 1", "/wait 1", "/flood 0");
        Assert.Contains("Wet Prosthetic Arms", log);
        Assert.Contains("Damaged Prosthetics", log);
        float wet = b.wetness;
        Game.Run("spawn rippeddressing", "/pickup rippeddressing", "/use rippeddressing");
        // One dressing use removes 25 wetness and costs the dressing 0.1 condition.
        Assert.Equal(wet - 25f, b.wetness, 0);
        Assert.Equal(0.9f, Game.Player.GetAllItemsThorough().First(i => i.id == "rippeddressing").condition, 2);
        // Soaked arms with no skin left strike at nothing; the attack's own values come back afterwards.
        b.wetness = 100f;
        foreach (string limb in new[] { "UpArmF", "DownArmF", "HandF" }) L(limb).skinHealth = 0f;
        var atk = new AttackInfo { damage = 5f, structuralDamage = 5f };
        // Calls Attack directly so that the AttackInfo fields can be checked afterwards.
        b.Attack(atk, b.handSlot);
        Assert.Equal(5f, atk.damage);
        Assert.Equal(5f, atk.structuralDamage);
    }

    [Fact]
    public void NeuralBoosterLeavesProstheticMuscleAlone()
    {
        Fresh();
        Game.Run("prosthetics scrap armf", "/hit DownArmF 20", "/hit DownArmB 20", "spawn neuralbooster", "/pickup neuralbooster");
        // Muscle is recorded on the damaged prosthetic arm and the damaged flesh arm before the
        // booster.
        float pro = L("DownArmF").muscleHealth, flesh = L("DownArmB").muscleHealth;
        Game.Run("/use neuralbooster");
        Assert.Equal(pro, L("DownArmF").muscleHealth, 2);
        // The booster raises the flesh arm by more than 10 but leaves the prosthetic arm
        // unchanged.
        Assert.True(L("DownArmB").muscleHealth > flesh + 10f);
    }

    [Fact]
    public void FittedLimbShowsItsKindsArtAndBloodUntilRemoved()
    {
        Fresh();
        // The stock hand and forearm sprites are kept to compare against after fitting and after
        // removal.
        Sprite hand = L("HandF").GetComponent<SpriteRenderer>().sprite, arm = L("DownArmF").GetComponent<SpriteRenderer>().sprite;
        string log = Game.Run("prosthetics wood armf", "/inspect");
        // The inspect line shows a 1x1 sprite and the wood blood colour on the hand.
        Assert.Contains("HandF: force=1.00 vy=0.00 scaleX=1.00 sprite=1x1 blood=0.35,0.20,0.08", log);
        Assert.NotSame(hand, L("HandF").GetComponent<SpriteRenderer>().sprite);
        Assert.Same(arm, L("DownArmF").GetComponent<SpriteRenderer>().sprite);   // no PNG for it: the stock sprite stays
        Game.Run("spawn makeshiftwrench", "/use makeshiftwrench HandF");
        // Taking the arm off with the wrench restores the stock hand sprite.
        Assert.Same(hand, L("HandF").GetComponent<SpriteRenderer>().sprite);
    }

    [Fact]
    public void MinigameHandUsesTheProstheticKindsArt()
    {
        Fresh();
        string log = Game.Run("prosthetics wood armf", "spawn bonesaw", "/pickup bonesaw", "/use bonesaw UpArmB");
        // The minigame log shows hand slot 0, limb index 5 and the wood kind.
        Assert.Contains("[HandSprite] minigame start: handSlot=0 limbIdx=5 pl=wood", log);
        Assert.NotNull(MinigameBase.main.handSprites[0]);
        Assert.Null(MinigameBase.main.handSprites[1]);   // no file for that key
        Fresh();
        log = Game.Run("prosthetics scrap armf", "spawn bonesaw", "/pickup bonesaw", "/use bonesaw UpArmB");
        // Scrap has no art file, so the log reports exists=False and slot 0's hand sprite is null.
        Assert.Contains("exists=False", log);
        Assert.Null(MinigameBase.main.handSprites[0]);
    }

    [Fact]
    public void WoundViewShowsTheProstheticLimb()
    {
        Fresh();
        Game.Run("prosthetics wood armf", "/key Tab", "/wait 0.1");
        // Wound view image 5, the limb index the minigame log gives for the wood hand, has a
        // sprite, while image 8 does not.
        Assert.NotNull(WoundView.view.limbImages[5].sprite);
        Assert.Null(WoundView.view.limbImages[8].sprite);
    }

    [Fact]
    public void MetalFeetCrushFloorGlass()
    {
        Fresh();
        int glass = Object.FindObjectsOfType<GroundGlass>().Length;
        Game.Run("prosthetics titanium legf", "prosthetics scrap legb", "/step groundglass");
        // One floor glass piece is crushed, and neither metal foot loses skin.
        Assert.Equal(glass - 1, Object.FindObjectsOfType<GroundGlass>().Length);
        Assert.Equal(100f, L("FootF").skinHealth);
        Assert.Equal(100f, L("FootB").skinHealth);
    }

    [Fact]
    public void SelfHarmPassesOverProstheticArms()
    {
        Body b = Fresh();
        Game.Run("prosthetics wood armf", "prosthetics wood armb");
        // Negative happiness and a zero cooldown make the self-harm routine act during the wait.
        b.happiness = -10f;
        b.GetComponent<SelfHarmer>().cooldownTime = 0f;
        string log = Game.Run("/wait 10");
        Assert.Contains("is hurting themself", log);
        // Neither the startup log nor the wait's log may contain the failed field lookup message.
        Assert.DoesNotContain("dismembered field not found", Game.StartupLog + log);
        // Every arm keeps 100 skin, since both arms are wooden.
        Assert.All(b.limbs.Where(l => l.isArm), l => Assert.Equal(100f, l.skinHealth));
    }
}
