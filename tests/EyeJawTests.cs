// Prosthetic eye and copper jaw: each job run from its trigger (console line, dragged item, key, hit, sleep).
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests for the prosthetic eye and the copper jaw. Each test drives the game only through Game.Run
/// console lines and then reads the resulting state from the player's head limb or the log text
/// those lines return.
/// </summary>
public class EyeJawTests
{
    /// <summary>
    /// Head is always limbs[0]. Eye and Jaw query the head's components again on every read, so
    /// after a removal or install the next read already reflects it, and they return null when the
    /// component is absent.
    /// </summary>
    static Limb Head => Game.Player.limbs[0];
    static ProstheticEye Eye => Head.GetComponent<ProstheticEye>();
    static ProstheticLimb Jaw => Head.GetComponent<ProstheticLimb>();

    // A fresh run whose player is clever enough for every install (INT 11+).
    static Body Fresh() { NewRun(); Game.Run("/study 2000"); return Game.Player; }

    // A fresh run with no loose items left lying from earlier tests, so each dragged item is the one just spawned.
    internal static void NewRun()
    {
        // Starts a new run before the cleanup, so the items destroyed below are the ones left
        // lying in the world when that run begins.
        Game.NewRun();
        // Only parentless, active items are destroyed; anything held, worn or inside another
        // object has a parent and is left alone.
        foreach (Item i in Object.FindObjectsOfType<Item>())
            if (i.transform.parent == null && i.gameObject.activeInHierarchy) Object.Destroy(i.gameObject);
        // Object.Destroy takes effect at the end of the frame, so this short wait lets the
        // removals finish before any test counts items.
        Game.Run("/wait 0.02");
    }

    /// <summary>
    /// Counts every active Item in the world with this id, loose or carried; tests compare two
    /// counts to see whether a use consumed an item or returned one.
    /// </summary>
    static int Count(string id) => Object.FindObjectsOfType<Item>().Count(i => i.id == id);

    /// <summary>
    /// Spawns a new item and immediately uses it on the named limb, returning the log of both
    /// lines, so assertions search the spawn output as well as the use output.
    /// </summary>
    static string Use(string item, string limb) => Game.Run("spawn " + item, $"/use {item} {limb}");

    [Fact]
    public void ForkTakesOutOneEyeThenTheOther()
    {
        Body b = Fresh();
        // The fork is first used on an arm to show that it acts only on the head; the eye flag
        // must stay false.
        Use("plasticfork", "UpArmF");
        Assert.False(b.eyeGone);   // not the head: nothing
        Assert.Contains("Eye removed.", Use("plasticfork", "Head"));
        Assert.True(b.eyeGone && !b.bothEyesGone);
        // After a single removal the head is at 85 skin and 9 bleed, both compared to one decimal
        // place.
        Assert.Equal(85f, Head.skinHealth, 1);
        Assert.Equal(9f, Head.bleedAmount, 1);
        Assert.Contains("Both eyes removed.", Use("plasticfork", "Head"));
        Assert.True(b.bothEyesGone);
        // With both eyes already gone, a third fork use removes nothing, so the log has no
        // "removed" at all.
        Assert.DoesNotContain("removed", Use("plasticfork", "Head"));   // no eyes left
    }

    [Fact]
    public void EyeItemInstallsIntoAMissingEyeSocket()
    {
        Body b = Fresh();
        // While both eyes are intact the install is refused, and Eye stays null: the component is
        // only added by a successful install.
        Assert.Contains("Not missing an eye.", Use("prosthetic_eye", "Head"));
        Assert.Null(Eye);
        Use("plasticfork", "Head");
        Assert.Contains("Apply on the head.", Use("prosthetic_eye", "UpArmF"));
        // The count includes the eye spawned for the refused arm use above, which is still lying
        // in the world and is the one installed next.
        int eyes = Count("prosthetic_eye");
        // This use spawns nothing new, so it consumes the eye counted above; the wait lets the
        // install settle before the sockets are read.
        Game.Run("/use prosthetic_eye Head", "/wait 0.1");
        Assert.True(Eye.sockets[0].installed && !Eye.sockets[0].HasBattery && !Eye.sockets[1].installed);
        Assert.True(b.eyeGone);   // unpowered socket gives no sight
        Assert.Equal(eyes - 1, Count("prosthetic_eye"));   // the item is used up
        // Only one eye was removed, so only one socket can be filled; the second eye item is
        // refused even though sockets[1] is empty.
        Assert.Contains("No empty eye sockets left.", Use("prosthetic_eye", "Head"));
    }

    [Fact]
    public void EyeInstallFailsBelowTheIntelligenceItNeeds()
    {
        // No /study here, so the player keeps the run's default intelligence, below what the
        // install needs.
        NewRun();
        Use("plasticfork", "Head");
        Game.Run("spawn prosthetic_eye");
        // Seeding Unity's random generator makes the install roll repeatable, so the failure
        // happens on every run.
        Random.InitState(7);   // the roll that could still let an INT 5 player through fails
        string log = Game.Run("/use prosthetic_eye Head");
        Assert.Contains("alertprosthesisfail", log);
        Assert.Null(Eye);
        Assert.NotNull(Object.FindObjectsOfType<Item>().FirstOrDefault(i => i.id == "prosthetic_eye"));   // the eye is kept
    }

    [Fact]
    public void ConsoleGivesTwoChargedEyes()
    {
        Body b = Fresh();
        Game.Run("/use plasticfork Head");
        Game.Run("prosthetics eye", "/wait 0.1");
        // Although only one eye was removed, the console line fills both sockets, each with a full
        // medium battery of capacity 100.
        Assert.All(Eye.sockets, s => Assert.True(s.installed && s.batteryType == "mediumbattery" && s.maxCharge == 100f && s.condition > 0.99f));
        Assert.False(b.eyeGone || b.bothEyesGone);
    }

    [Fact]
    public void EachPoweredSocketGivesBackOneEye()
    {
        Body b = Fresh();
        Use("plasticfork", "Head");
        Use("plasticfork", "Head");
        // Only one eye item goes in, unpowered, so both eye flags stay set until the battery below
        // powers that socket.
        Use("prosthetic_eye", "Head");
        Game.Run("/wait 0.1");
        Assert.True(b.bothEyesGone);
        Use("mediumbattery", "Head");
        Game.Run("/wait 0.1");
        Assert.True(b.eyeGone && !b.bothEyesGone);   // two missing, one powered socket
    }

    [Fact]
    public void BatteryGoesIntoTheFirstEmptySocketUpTo100()
    {
        Body b = Fresh();
        Use("plasticfork", "Head");
        Use("prosthetic_eye", "Head");
        Assert.DoesNotContain("Battery installed.", Use("largebattery", "Head"));   // 250 is too large
        Assert.False(Eye.sockets[0].HasBattery);
        Assert.Contains("Battery installed.", Use("smallbattery", "Head"));
        // The small battery goes into socket 0 with a capacity of 50, which is within the 100
        // limit, unlike the large one.
        Assert.Equal(("smallbattery", 50f), (Eye.sockets[0].batteryType, Eye.sockets[0].maxCharge));
        Game.Run("/wait 0.1");
        Assert.False(b.eyeGone);
        Assert.DoesNotContain("Battery installed.", Use("smallbattery", "Head"));   // no empty socket
    }

    [Fact]
    public void BatteriesDrainAnHourPerHundredAndTwiceAsFastWithTheLight()
    {
        Fresh();
        // Each console socket holds a 100 battery. At one hour per 100 charge, 36 seconds is 1% of
        // an hour, so condition falls from 1.00 to 0.99.
        Game.Run("prosthetics eye", "/wait 36");
        Assert.Equal(0.99f, Eye.sockets[0].condition, 3);
        // F turns the eye light on. The next 36 seconds drain twice as fast, 2%, taking condition
        // from 0.99 to 0.97 (checked to three decimals).
        Game.Run("/key F", "/wait 36");
        Assert.Equal(0.97f, Eye.sockets[0].condition, 3);
    }

    [Fact]
    public void FlashlightKeyTogglesALightOfRangePerPoweredSocket()
    {
        Fresh();
        // Pressing F with no eye component does nothing and adds no component.
        Game.Run("/key F");
        Assert.Null(Eye);   // no sockets: nothing
        Game.Run("prosthetics eye", "/key F", "/wait 0.1");
        // Single requires exactly one Light2D under the head, inactive ones included, so a
        // duplicate light would fail here.
        var light = Head.GetComponentsInChildren<UnityEngine.Rendering.Universal.Light2D>(true).Single();
        Assert.True(Eye.flashlightMode && light.gameObject.activeSelf);
        // With two powered sockets the light's outer radius is 50 and its intensity is 2.5.
        Assert.Equal((50f, 2.5f), (light.pointLightOuterRadius, light.intensity));
        Game.Run("/key F", "/wait 0.1");
        Assert.False(Eye.flashlightMode || light.gameObject.activeSelf);
        Game.Run("/key Tab", "/wait 0.1", "/key F", "/wait 0.1");   // the wound view is open: the key is ignored
        Assert.False(Eye.flashlightMode);
        // Tab toggles the wound view, so pressing it again closes the view opened above.
        Game.Run("/key Tab");
    }

    [Fact]
    public void ForkWrenchAndToolsTakeOutBatteriesAndSockets()
    {
        Body b = Fresh();
        Game.Run("prosthetics eye");
        // The item count is taken before any removal, so each socket the tools take out can be
        // seen coming back as a loose eye item.
        int eyes = Count("prosthetic_eye");
        Assert.Contains("Battery removed.", Use("plasticfork", "Head"));   // fork: a battery first
        // The fork emptied socket 1 first, so batteries come out from the last powered socket
        // backwards.
        Assert.False(Eye.sockets[1].HasBattery);
        // The removed battery ends up among the player's items, not destroyed.
        Assert.Contains(b.GetAllItemsThorough(), i => i.id == "mediumbattery");
        Assert.Contains("Battery removed.", Use("flimsyknife", "Head"));   // other tool: a battery
        Assert.Contains("can't use that here", Game.Run("/use flimsyknife Head"));   // none left: falls through
        // No spawn here: the fork left over from the earlier use is used again, and with no
        // batteries left it takes a socket.
        Assert.Contains("Prosthetic eye removed.", Game.Run("/use plasticfork Head"));   // fork: then a socket
        Assert.False(Eye.sockets[1].installed);
        Assert.Contains("Prosthetic eye removed.", Use("makeshiftwrench", "Head"));
        Game.Run("/wait 0.1");
        Assert.Null(Eye);   // the last socket takes the component with it
        // Both sockets came back as eye items, two more than before.
        Assert.Equal(eyes + 2, Count("prosthetic_eye"));   // each socket comes back as an eye
    }

    [Fact]
    public void EyeSocketTakesAnEyeRemovingBlowInsteadOfTheEye()
    {
        Body b = Fresh();
        // A 50 hit on the head, which would normally take an eye, lands on a powered socket
        // instead while both sockets are fitted.
        Game.Run("prosthetics eye", "/hit Head 50", "/wait 0.1");
        Assert.Equal(1, Eye.sockets.Count(s => s.HasBattery));   // a battery was destroyed, not an eye
        Assert.True(b.eyeGone && !b.bothEyesGone);   // both eyes were replaced: one now sees
        // Two more hits on the now unpowered socket destroy it outright, since it has no battery
        // left to lose.
        Game.Run("/hit Head 50", "/hit Head 50", "/wait 0.1");
        Assert.Equal(1, Eye.SocketsInstalled);   // then the unpowered socket goes
        NewRun();
        Game.Run("/hit Head 50");
        Assert.True(Game.Player.eyeGone);   // no sockets: the game takes the eye
    }

    [Fact]
    public void EyeOverlayShowsOnTheHead()
    {
        Fresh();
        Game.Run("prosthetics eye", "/wait 0.1");
        // Cast<Transform> enumerates only the head's direct children; Single fails if the overlay
        // child is missing or duplicated.
        var front = Head.transform.Cast<Transform>().Single(t => t.name == "prosthetic_eye_attached_front").GetComponent<SpriteRenderer>();
        var back = Head.transform.Cast<Transform>().Single(t => t.name == "prosthetic_eye_attached_back").GetComponent<SpriteRenderer>();
        Assert.True(front.enabled && front.sprite != null);
        Assert.False(back.enabled);   // facing right: the back socket is hidden
    }

    [Fact]
    public void PoweredEyesBringColourBackInAMindWipe()
    {
        Body b = Fresh();
        Game.Run("prosthetics eye");
        // Eleven rounds of a 45 hit followed by a heal pile up enough brain damage to trigger the
        // mind wipe.
        for (int i = 0; i < 11; i++) Game.Run("/hit Head 45", "heal");   // brain damage wipes the mind
        Game.Run("/wait 2");
        Assert.True(b.mindWipe.active);
        Material screen = PlayerCamera.main.mainScreenPass;
        // With both sockets powered the screen shader's _BloodAmount equals bloodVolume divided by
        // 100, the normal colour level.
        Assert.Equal(b.bloodVolume * 0.01f, screen.GetFloat("_BloodAmount"), 1);   // two sockets: full colour
        Assert.Equal(0.7f, screen.GetFloat("_Stamina"), 1);
    }

    [Fact]
    public void CopperJawFitsADisfiguredHead()
    {
        Body b = Fresh();
        // An intact jaw refuses the copper jaw item.
        Assert.Contains("Not missing a jaw.", Use("prosthetic_jaw_copper", "Head"));
        // A 35 hit on the head disfigures it, giving the jaw install something to replace.
        Game.Run("/hit Head 35");
        Assert.True(b.disfigured);
        Assert.Contains("Apply on the head.", Use("prosthetic_jaw_copper", "UpArmF"));
        int jaws = Count("prosthetic_jaw_copper");
        Game.Run("/use prosthetic_jaw_copper Head", "/wait 0.1");
        Assert.Equal("copper", Jaw.kindId);
        Assert.False(b.disfigured);
        // The install uses up exactly one copper jaw item.
        Assert.Equal(jaws - 1, Count("prosthetic_jaw_copper"));
    }

    [Fact]
    public void ConsoleFitsACopperJaw()
    {
        Body b = Fresh();
        Game.Run("prosthetics jaw", "/wait 0.1");
        Assert.Equal("copper", Jaw.kindId);
        Assert.False(b.disfigured);
        // Running the console line again on a fitted jaw replaces it instead of failing or
        // stacking a second one.
        Game.Run("prosthetics jaw", "/wait 0.1");   // again: the old jaw is replaced
        // The null-conditional turns a missing jaw into a failed equality check instead of a null
        // reference exception.
        Assert.Equal("copper", Jaw?.kindId);
    }

    [Fact]
    public void WrenchTakesTheCopperJawOffWhole()
    {
        Body b = Fresh();
        Game.Run("prosthetics jaw");
        // The wrench takes the jaw off in one piece and returns it as an item, and the head is
        // disfigured again.
        Assert.Contains("Prosthetic removed.", Use("makeshiftwrench", "Head"));
        Game.Run("/wait 0.1");
        Assert.Null(Jaw);
        Assert.True(b.disfigured);
        Assert.Contains(b.GetAllItemsThorough(), i => i.id == "prosthetic_jaw_copper");
    }

    [Fact]
    public void JawOverlayIsDrawnAndGoesWithTheJaw()
    {
        Fresh();
        Game.Run("prosthetics jaw", "/wait 0.1");
        var overlay = Head.transform.Cast<Transform>().Single(t => t.name == "prosthetic_copper_attached").GetComponent<SpriteRenderer>();
        Assert.NotNull(overlay.sprite);
        Use("makeshiftwrench", "Head");
        Game.Run("/wait 0.1");
        // The overlay child is destroyed with the jaw, not just hidden.
        Assert.DoesNotContain(Head.transform.Cast<Transform>(), t => t.name == "prosthetic_copper_attached");
    }

    [Fact]
    public void FoodCheersAJawWearerHalfAsMuch()
    {
        Body b = Fresh();
        float before = b.happiness;
        // Baseline happiness gain from one stonefruit, eaten with no jaw fitted.
        Game.Run("spawn stonefruitclosed", "/use stonefruitclosed");
        float plain = b.happiness - before;
        Game.Run("prosthetics jaw");
        before = b.happiness;
        Game.Run("spawn stonefruitclosed", "/use stonefruitclosed");
        // With the jaw fitted, the same food gives half the baseline; for example, a baseline of
        // 10 becomes 5.
        Assert.Equal(plain / 2f, b.happiness - before, 1);
        before = b.happiness;
        // Eating by left click goes through a different code path, and the gain must still be
        // halved exactly once, not twice.
        Game.Run("spawn stonefruitclosed", "/pickup stonefruitclosed", "/key Mouse0");   // eaten by left click: halved once too
        Assert.Equal(plain / 2f, b.happiness - before, 1);
    }

    [Fact]
    public void JawWearerKeepsTheMouthItemWhenAsleep()
    {
        Body b = Fresh();
        Game.Run("prosthetics jaw");
        // Three pickups fill slots in order, so the nails end up in slot 2.
        foreach (string id in new[] { "hammer", "rope", "nails" }) Game.Run("spawn " + id, "/pickup " + id);
        Assert.Equal("nails", b.GetItem(2).id);
        Game.Run("/sleep 1");
        // Sleep empties slot 0 while slot 2 keeps the nails.
        Assert.Null(b.GetItem(0));
        Assert.Equal("nails", b.GetItem(2).id);
    }

    [Fact]
    public void ProstheticHeadOpensAStonefruitForFree()
    {
        Body b = Fresh();
        Game.Run("prosthetics jaw", "/wait 0.1");
        // Stamina, energy and head pain are recorded before opening the fruit, to show the head
        // opens it at no cost.
        float stamina = b.stamina, energy = b.energy, pain = Head.pain;
        Game.Run("spawn stonefruitclosed", "/use stonefruitclosed");
        Assert.Null(Object.FindObjectsOfType<Item>().FirstOrDefault(i => i.id == "stonefruitclosed"));   // eaten
        Assert.Equal(energy, b.energy, 2);
        Assert.Equal(pain, Head.pain);
        // Stamina may drift by up to 1 over the action, but no more.
        Assert.True(b.stamina >= stamina - 1f);
    }

    [Fact]
    public void DisfiguringBlowKnocksTheJawOff()
    {
        Body b = Fresh();
        // The 35 hit that disfigures a natural head instead knocks a fitted jaw off, leaving the
        // jaw as a loose item.
        Game.Run("prosthetics jaw", "/wait 0.1", "/hit Head 35", "/wait 0.1");
        Assert.Null(Jaw);
        Assert.True(b.disfigured);
        Assert.NotNull(Object.FindObjectsOfType<Item>().FirstOrDefault(i => i.id == "prosthetic_jaw_copper"));
    }
}
