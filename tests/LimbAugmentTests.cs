// Limb augments, bio slots and the implant tool: each job run from its trigger (console line, dragged item, hotbar key, wait).
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests for augment items on prosthetic limbs and on implanted bio slots, covering batteries,
/// hotbar activation and the effect of each augment.
/// </summary>
public class LimbAugmentTests
{
    /// <summary>
    /// P and Bio return null when the limb has no such component, which tests use to check that
    /// nothing was added or that a slot went away.
    /// </summary>
    static Limb L(string name) => Game.Player.LimbByName(name);
    static ProstheticLimb P(string name) => L(name).GetComponent<ProstheticLimb>();
    static BioAugmentSlot Bio(string name) => L(name).GetComponent<BioAugmentSlot>();
    static int Count(string id) => Object.FindObjectsOfType<Item>().Count(i => i.id == id);
    static string Use(string item, string limb) => Game.Run("spawn " + item, $"/use {item} {limb}");

    /// <summary>
    /// Runs the extra console lines after /study, so every setup line already runs with the high
    /// intelligence installs need.
    /// </summary>
    static Body Fresh(params string[] lines) { EyeJawTests.NewRun(); Game.Run("/study 2000"); Game.Run(lines); return Game.Player; }

    [Fact]
    public void AugmentItemsSpawnWithoutABattery()
    {
        Fresh();
        string log = Game.Run("spawn augment_hacking", "/wait 0.1");
        // The log carries a diagnostic line confirming the spawned augment's battery was cleared
        // when it woke up.
        Assert.Contains("[BatDiag] awake-dispatch cleared id=augment_hacking", log);
        Item it = Object.FindObjectsOfType<Item>().First(i => i.id == "augment_hacking");
        BatteryItem bat = it.GetComponent<BatteryItem>();
        // The item's battery data is empty: no type, zero capacity and zero condition.
        Assert.Equal(("", 0f, 0f), (bat.batteryType, bat.maxCharge, it.condition));
    }

    [Fact]
    public void AugmentOnANaturalLimbOnlyGivesAHint()
    {
        Fresh();
        Assert.Contains("Drag onto a prosthetic arm to install.", Use("augment_steadyhand", "UpArmF"));
        Assert.Contains("Drag onto a prosthetic leg to install.", Use("augment_powersteps", "ThighF"));
        Assert.Null(P("UpArmF"));
        Assert.Null(Bio("UpArmF"));
    }

    [Fact]
    public void AugmentsFitTheFreeSlotsOfAProsthesis()
    {
        Fresh("prosthetics titanium armf", "prosthetics wood armb");
        // Dropping the augment on the hand installs it into the arm's slot list on UpArmF, and the
        // message says a battery is still needed.
        Assert.Contains("Steady hand attached. It needs a battery.", Use("augment_steadyhand", "HandF"));
        // A second steady hand on the same arm is refused as a duplicate.
        Assert.Contains("Already installed on this limb.", Use("augment_steadyhand", "UpArmF"));
        Assert.Contains("Powergrip attached.", Use("augment_powergrip", "DownArmF"));   // titanium: two slots
        // Slots are filled in order: the first augment goes into slot 0, the second into slot 1.
        Assert.Equal(new[] { "augment_steadyhand", "augment_powergrip" }, P("UpArmF").modSlots);
        Assert.Contains("Arm mod slot already occupied.", Use("augment_hacking", "UpArmF"));
        // The count is taken before the wood-arm attempt, whose Use spawns one more hacking item.
        int kept = Count("augment_hacking");
        Assert.DoesNotContain("attached", Use("augment_hacking", "UpArmB"));   // wood: the use is eaten
        Assert.True(string.IsNullOrEmpty(P("UpArmB").modSlots[0]));
        // The failed install leaves the spawned augment in the world, so the count rises by one.
        Assert.Equal(kept + 1, Count("augment_hacking"));
    }

    [Fact]
    public void BatteryPowersAProsthesisAugmentWithinItsLimit()
    {
        Fresh("prosthetics scrap armf", "prosthetics scrap legf");
        Use("augment_hacking", "UpArmF");
        Use("augment_powersteps", "ThighF");
        Assert.DoesNotContain("Battery installed.", Use("largebattery", "UpArmF"));   // arms take 100 at most
        Assert.Equal("", P("UpArmF").GetModBatteryType(0));
        Assert.Contains("Battery installed.", Use("mediumbattery", "UpArmF"));
        // A battery dropped on the shin reaches the thigh's augment slot; the 250 large battery
        // fits under the leg's 300 limit.
        Assert.Contains("Battery installed.", Use("largebattery", "ShinF"));   // legs take up to 300
        Assert.Equal(("mediumbattery", 100f), (P("UpArmF").GetModBatteryType(0), P("UpArmF").GetModBatteryMax(0)));
        // The leg slot now holds a capacity of 250, and the arm slot holds the medium battery's
        // 100.
        Assert.Equal(250f, P("ThighF").GetModBatteryMax(0));
    }

    [Fact]
    public void ImplantToolAddsASlotToANaturalUpperArmOrThigh()
    {
        Fresh("prosthetics scrap armf");
        Assert.Contains("Apply directly to an upper arm or a thigh.", Use("augment_implant_tool", "HandB"));
        // UpArmF is a prosthetic from setup, so the tool is refused there and points to the
        // wrench.
        Assert.Contains("Use a wrench to take off the prosthetic.", Game.Run("/use augment_implant_tool UpArmF"));
        Assert.Contains("Augment slot implanted.", Game.Run("/use augment_implant_tool UpArmB"));
        // A new bio slot starts with an empty modId.
        Assert.Equal("", Bio("UpArmB").modId);
        // Rounded values after the implant: the arm's skin 80, muscle 90, bleed 5 and pain 65,
        // plus 10 pain on the back thigh, which is not touched.
        Assert.Equal(new[] { 80f, 90f, 5f, 65f, 10f }, new[] { L("UpArmB").skinHealth, L("UpArmB").muscleHealth, L("UpArmB").bleedAmount, L("UpArmB").pain, L("ThighB").pain }
            .Select(v => (float)System.Math.Round(v)));   // wounds; other limbs ache
        Assert.Contains("This limb already has an augment slot.", Use("augment_implant_tool", "UpArmB"));
        // A 300 hit dismembers the thigh, so the tool then reports the limb as missing.
        Game.Run("/hit ThighF 300");
        Assert.Contains("The limb is missing.", Game.Run("/use augment_implant_tool ThighF"));
    }

    [Fact]
    public void AugmentGoesIntoABioSlot()
    {
        Fresh("spawn augment_implant_tool", "/use augment_implant_tool UpArmB");
        Assert.Contains("A leg augment can't be installed on an arm.", Use("augment_treadmill", "UpArmB"));
        // An arm augment dropped on the hand reaches the implanted slot on UpArmB.
        Assert.Contains("attached. It needs a battery.", Use("augment_powergrip", "HandB"));
        Assert.Equal("augment_powergrip", Bio("UpArmB").modId);
        Assert.Contains("Augment slot already occupied.", Use("augment_hacking", "UpArmB"));
    }

    [Fact]
    public void BatteryPowersABioSlotAugment()
    {
        Fresh("spawn augment_implant_tool", "/use augment_implant_tool ThighF");
        // A battery is refused while the bio slot has no augment in it.
        Assert.Contains("Install an augment first.", Use("mediumbattery", "ThighF"));
        Use("augment_powersteps", "ThighF");
        // A battery dropped on the shin reaches the thigh's bio slot and starts full, with
        // condition 1.
        Assert.Contains("Battery installed.", Game.Run("/use mediumbattery ShinF"));
        Assert.Equal(("mediumbattery", 100f, 1f), (Bio("ThighF").batteryType, Bio("ThighF").batteryMax, Bio("ThighF").condition));
        Assert.Contains("The augment already has a battery.", Use("smallbattery", "ThighF"));
    }

    [Fact]
    public void LosingAnImplantedArmDropsItsAugment()
    {
        Fresh("spawn augment_implant_tool", "/use augment_implant_tool UpArmB");
        Use("augment_hacking", "UpArmB");
        // The count is taken after the install, so a dropped augment shows up as one more hacking
        // item.
        int before = Count("augment_hacking");
        Game.Run("/hit UpArmB 300", "/wait 0.1");
        Assert.True(L("UpArmB").dismembered);
        Assert.Null(Bio("UpArmB"));
        // Losing the limb removes the bio slot component and returns its augment as an item.
        Assert.Equal(before + 1, Count("augment_hacking"));
    }

    [Fact]
    public void HotbarKeySwitchesAPoweredGrip()
    {
        Fresh("prosthetics scrap armf");
        Use("augment_powergrip", "UpArmF");
        Game.Run("/key Alpha4");
        // Without a battery the hotbar key leaves the augment off.
        Assert.False(P("UpArmF").GetModActive(0));   // no battery: nothing
        Use("mediumbattery", "UpArmF");
        Game.Run("/key Alpha4");
        Assert.True(P("UpArmF").GetModActive(0));
        // The short wait comes before pressing the key again, which switches the grip off.
        Game.Run("/wait 0.1", "/key Alpha4");
        Assert.False(P("UpArmF").GetModActive(0));
    }

    [Fact]
    public void ActiveGripHalvesHeldWeightAndThrowsFaster()
    {
        Body b = Fresh("prosthetics scrap armf", "spawn hammer", "/pickup hammer");
        Use("augment_powergrip", "UpArmF");
        Use("mediumbattery", "UpArmF");
        // Encumbrance and throw speed are recorded with the grip powered but not yet switched on.
        float weight = b.GetTotalEncumberance(), thrown = b.ThrowVelocity().x;
        Game.Run("/key Alpha4");
        // Switching the grip on lowers total encumbrance by exactly 0.5, compared to two decimals.
        Assert.Equal(weight - 0.5f, b.GetTotalEncumberance(), 2);
        // The throw's horizontal velocity rises to 1.5 times the earlier value.
        Assert.Equal(thrown * 1.5f, b.ThrowVelocity().x, 1);
    }

    [Fact]
    public void ActiveGripKeepsItsItemWhileAsleep()
    {
        Body b = Fresh("prosthetics scrap armf", "spawn hammer", "/pickup hammer", "spawn rope", "/pickup rope");
        Use("augment_powergrip", "UpArmF");
        Use("mediumbattery", "UpArmF");
        Game.Run("/key Alpha4", "/sleep 1");
        // The hammer picked up first sits in slot 0, the gripping prosthetic hand, and is kept
        // through sleep; the rope in slot 1 is dropped.
        Assert.Equal("hammer", b.GetItem(0)?.id);   // the gripping hand keeps it
        Assert.Null(b.GetItem(1));
    }

    [Fact]
    public void ActiveGripHitsHarder()
    {
        Fresh("prosthetics scrap armf");
        Use("augment_powergrip", "UpArmF");
        Use("mediumbattery", "UpArmF");
        Game.Run("/goto scrapeater");
        // Targets the building entity nearest the player after the goto.
        BuildingEntity target = Object.FindObjectsOfType<BuildingEntity>().OrderBy(e => Vector2.Distance(e.transform.position, Game.Player.transform.position)).First();
        float h = target.health;
        Game.Run("/key Mouse0");
        // Damage from one punch with the grip off, used as the baseline.
        float plain = h - target.health;
        Game.Run("/key Alpha4", "/key Mouse0");
        // The second punch's damage is the total health lost minus the first punch; with the grip
        // on it is 1.8 times the baseline, so a baseline of 5 gives 9.
        Assert.Equal(plain * 1.8f, h - plain - target.health, 1);
    }

    [Fact]
    public void ActiveAugmentsDrainTheirBatteries()
    {
        Fresh("prosthetics scrap armf", "prosthetics scrap legf");
        Use("augment_powergrip", "UpArmF");
        Use("mediumbattery", "UpArmF");
        Use("augment_powersteps", "ThighF");
        Use("mediumbattery", "ThighF");
        Game.Run("/key Alpha4", "/key Alpha5", "/wait 40");
        // After 40 seconds: 40/600 is about 0.067, leaving a condition of about 0.933.
        Assert.Equal(1f - 40f / 600f, P("UpArmF").GetModCondition(0), 2);   // grip: 100 lasts 600 s
        // After 40 seconds: 40/400 is 0.1, leaving a condition of 0.9.
        Assert.Equal(1f - 40f / 400f, P("ThighF").GetModCondition(0), 2);   // steps: 100 lasts 400 s
    }

    [Fact]
    public void PowerstepsAddSpeedPerActiveLeg()
    {
        Body b = Fresh("prosthetics scrap legf", "prosthetics scrap legb");
        Use("augment_powersteps", "ThighF");
        Use("augment_powersteps", "ThighB");
        Use("mediumbattery", "ThighF");
        Use("mediumbattery", "ThighB");
        float speed = b.legSpeedMult;
        // One hotbar press switches on the powersteps in both legs together.
        Game.Run("/key Alpha4");
        Assert.True(P("ThighF").GetModActive(0) && P("ThighB").GetModActive(0));
        // Two active legs raise legSpeedMult to 1.25 times its previous value.
        Assert.Equal(speed * 1.25f, b.legSpeedMult, 3);
    }
    /// <summary>
    /// Hacker fits a scrap arm with a hacking augment and a medium battery; HackCharge reads that
    /// augment's remaining charge as a fraction of 1.
    /// </summary>
    static Body Hacker() { Body b = Fresh("prosthetics scrap armf"); Use("augment_hacking", "UpArmF"); Use("mediumbattery", "UpArmF"); return b; }
    static float HackCharge => P("UpArmF").GetModCondition(0);

    [Fact]
    public void HackingArmOpensAKeypadForCharge()
    {
        Hacker();
        Game.Run("spawn neuromod_box");
        // The nearest Openable is captured before the interaction, so its state can be read
        // afterwards.
        Openable box = Object.FindObjectsOfType<Openable>().OrderBy(o => Vector2.Distance(o.transform.position, Game.Player.transform.position)).First();
        Game.Run("/interact neuromod_box");
        Assert.Equal(0f, box.GetComponent<BuildingEntity>().health);   // marked unlocked and broken open
        Assert.Contains(box.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "CrateUnlockedMarker");
        // The charge cost depends on the box type: 0.15 for a keypad, leaving 0.85, and 0.1
        // otherwise, leaving 0.9.
        Assert.Equal(box.isKeypad ? 0.85f : 0.9f, HackCharge, 2);
    }

    [Fact]
    public void HackingArmOpensABioTerminal()
    {
        Hacker();
        Game.Run("/goto bioterminal", "/interact bioterminal");
        // The world dump shows the terminal switched to its background state after the hack.
        Assert.Matches(@"\[World\] bioterminal at .* background", Game.Run("/world"));
        // Opening the terminal leaves only 0.33 of the charge.
        Assert.Equal(0.33f, HackCharge, 2);
        // Too little charge left for a scrap eater: the game's own use runs instead.
        string log = Game.Run("/goto scrapeater", "/interact scrapeater");
        Assert.Contains("Not enough energy to hack the scrap eater.", log);
        Assert.Contains("needs scrap", log);
        // The refused hack costs no charge; the level stays at 0.33.
        Assert.Equal(0.33f, HackCharge, 2);
    }

    [Fact]
    public void HackingArmSatisfiesAScrapEater()
    {
        Hacker();
        Game.Run("/goto scrapeater", "/interact scrapeater");
        // The hack sets the eater's scrap amount straight to its target.
        Assert.Equal(ScrapEaterScript.target, Object.FindObjectsOfType<ScrapEaterScript>().First().scrapAmount);
        // Satisfying the eater uses half the charge.
        Assert.Equal(0.5f, HackCharge, 2);
    }
    // A treadmill leg whose battery is a little run down (taken from a prosthetic eye after its light ran).
    static Body TreadmillLeg()
    {
        // With the eye light on, 18 seconds at the doubled drain uses 1% of each 100 battery, so
        // the batteries taken out are at about 0.99 condition.
        Body b = Fresh("prosthetics eye", "/key F", "/wait 18", "spawn plasticfork");
        for (int i = 0; i < 4; i++) Game.Run("/use plasticfork Head");   // two batteries, then two sockets
        // The wait lets the fork removals settle before the scrap leg is fitted.
        Game.Run("/wait 0.1", "prosthetics scrap legf");
        Use("augment_treadmill", "ThighF");
        // No spawn: one of the medium batteries taken from the eye is used, so the treadmill
        // starts slightly discharged.
        Game.Run("/use mediumbattery ThighF");
        return b;
    }

    [Fact]
    public void TreadmillChargesFromJumpsAndSwitchesOffWhenFull()
    {
        TreadmillLeg();
        float c = P("ThighF").GetModCondition(0);
        // About 0.99 condition, matching the drain from the eye light.
        Assert.InRange(c, 0.98f, 0.995f);
        Game.Run("/key Alpha4");
        Assert.True(P("ThighF").GetModActive(0));
        // A single jump is enough to fill the small gap, and the treadmill reports that its
        // battery is full.
        Assert.Contains("The treadmill battery is full.", Game.Run("/key Space", "/wait 1"));
        // Once full, the treadmill switches itself off.
        Assert.False(P("ThighF").GetModActive(0));
        Assert.True(P("ThighF").GetModCondition(0) >= 0.999f);
        Game.Run("/key Alpha4");
        Assert.False(P("ThighF").GetModActive(0));   // a full battery can't be switched on
    }

    [Fact]
    public void ChargingTreadmillSlowsTheBody()
    {
        Body b = TreadmillLeg();
        float speed = b.legSpeedMult;
        Game.Run("/key Alpha4");
        // A charging treadmill lowers legSpeedMult to 0.75 times its previous value.
        Assert.Equal(speed * 0.75f, b.legSpeedMult, 3);
    }

    [Fact]
    public void HookArmFiresAndRetractsWithACooldown()
    {
        Body b = Fresh("prosthetics scrap armf");
        Assert.Contains("Grappling hook attached.", Use("grapplinghook", "UpArmF"));
        Assert.NotNull(L("HandF").transform.Find("GrapplingHookOverlay")?.GetComponent<SpriteRenderer>().sprite);   // the fitted hook is drawn
        // Hook state lives on a single component on the body, and tests query it per limb.
        GrapplingHookArm arm = b.GetComponent<GrapplingHookArm>();
        float c = P("UpArmF").GetModCondition(0);
        Game.Run("/key Alpha4", "/wait 0.1");   // hotbar fires
        Assert.True(arm.IsDeployedFor(L("UpArmF")));
        Assert.Equal(c - 0.02f, P("UpArmF").GetModCondition(0), 3);   // a 100 battery: 0.02 a launch
        Game.Run("/key G", "/wait 0.1");   // the hook key retracts
        Assert.False(arm.IsDeployedFor(L("UpArmF")));
        // Pressing G right after the retract is ignored because of the cooldown.
        Game.Run("/key G", "/wait 0.1");
        Assert.False(arm.IsDeployedFor(L("UpArmF")));   // cooldown
        // After a one-second wait the cooldown has passed, and the hook key fires again.
        Game.Run("/wait 1", "/key G", "/wait 0.1");
        Assert.True(arm.IsDeployedFor(L("UpArmF")));
    }
    [Fact]
    public void AugmentIsWorthItsBatteryToo()
    {
        // The augment goes into an implanted bio slot, so it drops with its battery when the arm
        // is lost below.
        Fresh("spawn augment_implant_tool", "/use augment_implant_tool UpArmB");
        // An arm augment the trader doesn't stock (a stocked one is worth the trader's own price).
        string id = new[] { "augment_hacking", "augment_steadyhand", "augment_powergrip" }
            .First(a => !Object.FindObjectsOfType<TraderScript>().Any(t => t.items.Any(x => x.id == a)));
        Use(id, "UpArmB");
        Use("mediumbattery", "UpArmB");
        // A 300 hit severs the arm and drops the augment with its battery still inside; the goto
        // brings the player to the trader.
        Game.Run("/hit UpArmB 300", "/wait 0.1", "/goto trader");
        // Picks up the dropped augment (the one still holding its battery), as /pickup does.
        Game.Player.AutoPickUpItem(Object.FindObjectsOfType<Item>().Single(i => i.id == id && i.GetComponent<BatteryItem>()?.batteryType == "mediumbattery"));
        // Given reads the number after the first "given" in a trade log; int.Parse throws if the
        // log has no such number.
        int Given(string log) => int.Parse(System.Text.RegularExpressions.Regex.Match(log, @"given (\d+)").Groups[1].Value);
        // Giving nothing sets the baseline, so the next difference is the worth of the augment
        // alone.
        int before = Given(Game.Run("/trade give nothing"));
        int withBattery = Given(Game.Run("/trade give " + id)) - before;
        // The trade value is the augment's value plus the medium battery's value.
        Assert.Equal(Item.GlobalItems[id].value + Item.GlobalItems["mediumbattery"].value, withBattery);
    }

    /// <summary>
    /// Gunner fits a powered steady hand and puts a pistol in slot 0.
    /// </summary>
    static Body Gunner() { Body b = Fresh("prosthetics scrap armf"); Use("augment_steadyhand", "UpArmF"); Use("mediumbattery", "UpArmF"); Game.Run("spawn pistol", "/pickup pistol", "/wait 0.1"); return b; }

    [Fact]
    public void SteadyHandHalvesRecoilAndUsesChargePerShot()
    {
        Body b = Gunner();
        GunScript gun = b.GetItem(0).GetComponent<GunScript>();
        Rigidbody2D rb = gun.GetComponent<Rigidbody2D>();
        // The gun's speed and knockback are recorded before the shot.
        float v = rb.velocity.magnitude, kick = gun.knockBack;
        Game.Run("/key Mouse0");
        // The speed the shot adds is half the knockback.
        Assert.Equal(kick * 0.5f, (rb.velocity.magnitude - v), 2);
        Assert.Equal(kick, gun.knockBack);   // restored after the shot
        // One shot uses 1/120 of the charge, leaving about 0.992.
        Assert.Equal(1f - 1f / 120f, P("UpArmF").GetModCondition(0), 3);
    }

    [Fact]
    public void AmmoCounterShowsWhileASteadyHandHoldsAGun()
    {
        Gunner();
        // Finds the visible text named Counter on the main canvas; inactive texts are skipped, so
        // a hidden counter reads as null.
        static string Counter() => PlayerCamera.main.mainCanvas.GetComponentsInChildren<TMPro.TMP_Text>(false).FirstOrDefault(t => t.name == "Counter")?.text;
        string full = Counter();
        Game.Run("/key Mouse0", "/wait 0.1");
        // Firing changes the counter text, which takes the form of two numbers separated by a
        // slash.
        Assert.NotEqual(full, Counter());
        Assert.Matches(@"^\d+/\d+$", Counter());
        Game.Run("/drop pistol", "/wait 0.1");
        Assert.Null(Counter());   // no gun: hidden
    }
    [Fact]
    public void PowerstepsStompAnAnimalWhenLanding()
    {
        Fresh("prosthetics scrap legf");
        Use("augment_powersteps", "ThighF");
        Use("mediumbattery", "ThighF");
        Game.Run("/key Alpha4", "spawn shadecrawler", "/goto shadecrawler");
        string log = Game.Run("/key Space", "/wait 2");
        // The stomp log names the target, reports one active leg, the health drop from 100 to a
        // value in the nineties, and a stun of 0.5.
        Assert.Matches(@"\[PowerstepsStomp\] STOMP target='shadecrawler' .*legs=1 .*health 100\.0 -> 9\d\.\d .*stun=0\.5", log);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "STOMP"));   // the cooldown holds
    }
    [Fact]
    public void HookBatteryComesOutOnThePanelAndGoesBackUpTo100()
    {
        Body b = Fresh("prosthetics scrap armf");
        Use("grapplinghook", "UpArmF");
        // K opens the panel and the click ejects the hook's battery; K then closes the panel
        // again.
        Game.Run("/key K", "/wait 0.1", "/click HookBatEjectBorder", "/key K", "/wait 0.1");
        Assert.Equal("", P("UpArmF").GetModBatteryType(0));
        Assert.Contains(b.GetAllItemsThorough(), i => i.id == "mediumbattery");   // the ejected cell
        Assert.DoesNotContain("Battery installed.", Use("largebattery", "UpArmF"));   // 250 is too large
        Assert.Contains("Battery installed.", Use("smallbattery", "UpArmF"));
        // The small battery refits with a capacity of 50 and full condition.
        Assert.Equal(("smallbattery", 50f, 1f), (P("UpArmF").GetModBatteryType(0), P("UpArmF").GetModBatteryMax(0), P("UpArmF").GetModCondition(0)));
    }
}
