// Multiplayer jobs for limbs, body state, welding and run settings: a server "Alice" and a client "Bob" per class.
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

static class MpBody
{
    public static float Num(string log, string key) =>
        float.Parse(Regex.Matches(log, Regex.Escape(key) + @"[=:] ?(-?[\d.]+)")[^1].Groups[1].Value, CultureInfo.InvariantCulture);
}

// A client's weld on its own titanium arm: the host repairs it, shows its sparks and takes the flash's pain and mood.
public class MultiplayerWeldBodyTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    public MultiplayerWeldBodyTests(MpSession s) { server = s.Server; client = s.Client; }

    [Fact]
    public void AClientsWeldIsRepairedSparkedAndFeltOnTheHost()
    {
        int mark = client.Mark;
        server.Run(null, "prosthetics titanium armf bob");
        client.WaitFor("kind='titanium'", mark);
        client.Run("[Look] FootB", "spawn plasmacutter", "/pickup plasmacutter", "/hit DownArmF 14", "/hit DownArmF 14", "/wait 1", "/look");
        string before = server.Run("[Stats]", "/stats bob");
        client.Run("[Look] FootB", "/use plasmacutter DownArmF", "/trace 6", "/look");
        string during = server.Run("[Stats]", "/wait 0.2", "/stats bob");
        Assert.True(MpBody.Num(during, "weldLights") > 0);                                // mp-weld-fx: sparks on Bob's limb here
        Assert.True(MpBody.Num(during, "headPain") > MpBody.Num(before, "headPain"));     // mp-body-stats
        Assert.True(MpBody.Num(during, "mood") < MpBody.Num(before, "mood"));
        Assert.True(MpBody.Num(client.Run("[Stats]", "/stats bob"), "headPain") > MpBody.Num(before, "headPain"));   // and on Bob's own head
        // mp-weld-repair-patch: the host repairs; mp-limb-health-baseline: its health snapshot holds on Bob's own arm.
        Assert.Contains("[Look] DownArmF: muscle=100 skin=100 prosthetic=prosthetic_titanium", client.Run("[Look] FootB", "/trace", "/wait 1", "/look"));
        Assert.Contains("[LookAt] DownArmF: muscle=100 skin=100 prosthetic=prosthetic_titanium", server.Run("[LookAt] FootB", "/lookat bob"));
    }

    [Fact]
    public void SettingADislocatedProsthesisAimsLowerAndDampsTheBone()
    {
        int mark = client.Mark;
        server.Run(null, "prosthetics scrap legb bob");
        client.WaitFor("kind='scrap'", mark);
        // mp-prosthetic-dislocation: the MP joint-setting minigame on Bob's own leg, first the natural shin, then the scrap one.
        float Moved(string limb, string finish)
        {
            string log = client.Run("[Stats] setting", "/hit " + limb + " 20", "/aim " + limb, "/wait 0.1", "/stats bob");
            Assert.Contains($"[Stats] setting {limb}: finish=({finish})", log);
            float from = MpBody.Num(log, "timer");
            return from - MpBody.Num(client.Run("[Stats] setting", "/wait 0.4", "/stats bob"), "timer");
        }
        float natural = Moved("ShinF", "375.0, 54.6"), prosthetic = Moved("ShinB", "375.0, 3.0");
        Assert.True(prosthetic > 0f && prosthetic < natural / 3f);   // the bone is damped harder on a prosthesis
    }
}

// The host checks a client's titanium-hand craft and replays its Servitor install of a game prosthesis.
public class MultiplayerCraftInstallTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    readonly MpSession mp;
    public MultiplayerCraftInstallTests(MpSession s) { mp = s; server = s.Server; client = s.Client; }

    [Fact]
    public void ClientsTitaniumHandHammersAnUpgradeMadeByTheHost()
    {
        int mark = client.Mark;
        server.Run(null, "prosthetics titanium armb bob");
        client.WaitFor("kind='titanium'", mark);
        server.Run(null, "spawn prosthetic_arm_scrap", "spawn circuitboard", "spawn titaniumsheet", "spawn titaniumsheet", "spawn titaniumrod",
            "spawn bundleofwires", "spawn bundleofwires", "spawn plasticchunk", "spawn nails", "spawn flimsyknife");
        float Count(HostProcess h, string id) => MpBody.Num(h.Run("[Count] " + id, "/wait 0.3", "/count " + id), id);
        float scrap = Count(server, "prosthetic_arm_scrap"), titanium = Count(server, "prosthetic_arm_titanium"), mine = Count(client, "prosthetic_arm_titanium");
        // mp-titanium-hammer-craft: no hammer but the hand; the host re-checks, spends its items and makes the upgrade.
        Assert.DoesNotContain("missing ingredients", client.Run("[Count]", "/study 20000", "/craft prosthetic_arm_titanium", "/wait 1", "/count prosthetic_arm_titanium"));
        Assert.Equal((scrap - 1, titanium + 1), (Count(server, "prosthetic_arm_scrap"), Count(server, "prosthetic_arm_titanium")));
        Assert.Equal(mine + 1, Count(client, "prosthetic_arm_titanium"));
    }

    [Fact]
    public void ClientsBatteryOnTheHostsProstheticEyeFillsItsEmptySocket()
    {
        server.Run("[Look] eye", "prosthetics eye", "spawn plasticfork", "/pickup plasticfork", "/use plasticfork Head", "spawn mediumbattery", "/pickup mediumbattery",
            "spawn neuralbooster", "/wait 0.3", "/look");
        Assert.Contains("socket1=nobattery", server.Run("[Look] eye", "/look"));
        // Her battery leaves the ground on Bob's screen too (into her hand). Carol, joining late, finds it in Alice's hand, and the
        // booster Alice picks up while Carol still loads her world too: Carol takes and uses neither; the socket stays empty, the booster whole.
        Assert.DoesNotContain("mediumbattery", client.Run("[Look] eyes", "/wait 0.3", "/approach alice", "/pickup mediumbattery", "/look"));
        using (var carol = new HostProcess("client", mp.Port, "Carol"))
        {
            carol.WaitFor("joined as client");
            server.Run(null, "/pickup neuralbooster");
            carol.WaitFor("world is loaded");
            Assert.DoesNotContain("[Look] slot", carol.Run("[Look] eyes", "/approach alice", "/pickup mediumbattery", "/pickup neuralbooster",
                "/useon alice mediumbattery Head", "/use neuralbooster", "/wait 0.5", "/look"));
        }
        string alice = server.Run("[Look] eye", "/drop mediumbattery", "/look");
        Assert.Contains("socket1=nobattery", alice);
        Assert.Contains(": neuralbooster", alice);
        // mp-wound-item-gate: Bob's battery on Alice's head is put in her first empty socket; she sees with both eyes again.
        client.Run("[LookAt] Head", "/wait 0.3", "/pickup mediumbattery", "/useon alice mediumbattery Head", "/wait 0.5", "/lookat alice");
        string look = server.Run("[Look] eye", "/wait 0.3", "/look");
        Assert.Matches(@"socket0=mediumbattery\S* socket1=mediumbattery", look);
        Assert.Contains("[Look] eyes: eyeGone=False", look);
    }

    [Fact]
    public void ClientsWrenchTakesHisOwnScrapLegOff()
    {
        int mark = client.Mark;
        server.Run(null, "prosthetics scrap legf bob", "spawn makeshiftwrench");
        client.WaitFor("kind='scrap'", mark);
        // The plug-in's wrench prefix runs before the MP mod's wound-item check, which refuses any item on a prosthesis.
        Assert.Contains("[Look] ThighF: gone", client.Run("[Look] FootB", "/wait 0.3", "/pickup makeshiftwrench", "/use makeshiftwrench ThighF", "/wait 0.5", "/look"));
        Assert.Contains("[LookAt] ThighF: gone", server.Run("[LookAt] FootB", "/wait 0.5", "/lookat bob"));
        client.Run(null, "/drop makeshiftwrench");   // the Servitor install wants Bob's hands free
    }

    [Fact]
    public void ClientsServitorInstallOfAGameProsthesisIsReplayedOnTheHost()
    {
        int mark = client.Mark;
        server.Run(null, "prosthetics scrap armf bob", "spawn surgery_machine");
        client.WaitFor("[Surgery] client: applied", mark);
        client.Run("[Surgery] installed", "spawn steelprosthesis", "/pickup steelprosthesis", "/goto surgery_machine", "/interact surgery_machine",
            "/click INSTALL", "/click HandF", "/click OPERATE");
        // mp-native-install-sync: the scrap arm comes off Bob on the host too, the steel one goes on at the shoulder.
        Assert.Contains("[Surgery] native install replayed: body=Player Bob root=3 id=steelprosthesis", server.WaitFor("native install replayed"));
        string look = server.Run("[LookAt] FootB", "/lookat bob");
        Assert.Contains("[LookAt] UpArmF: muscle=100 skin=100 prosthetic=steelprosthesis", look);
        Assert.DoesNotContain("kind=scrap", look);
    }
}

// The host's new run with run settings chosen on its menu takes the client along; vitals and screen effects by owner.
public class MultiplayerRunVitalsTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    readonly MpSession mp;
    public MultiplayerRunVitalsTests(MpSession s) { mp = s; server = s.Server; client = s.Client; }

    [Fact]
    public void HostsNewRunWithWoodenStartAndNoBrainModsHoldsOnTheClient()
    {
        int mark = client.Mark;
        server.Run("run started", "/menu", "/wait 0.02", "/runsetting woodenstart on", "/runsetting disablebrainmods on", "/newrun");
        Assert.Contains("[Together] the host started a new run", client.WaitFor("run started", mark));
        // mp-wooden-challenge-sync: Bob's new body gets four wooden limbs and the knife comes through the host.
        Assert.Contains("client routed spawn itemId=flimsyknife", client.WaitFor("itemId=flimsyknife", mark));
        string look = client.Run("[Look] FootB", "/wait 1", "/look");
        string alice = client.Run("[LookAt] FootB", "/lookat alice");   // and Alice's own wooden limbs show here
        foreach (string l in new[] { "UpArmF", "UpArmB", "ThighF", "ThighB" })
        {
            Assert.Matches(@"\[Look\] " + l + @": .*prosthetic=prosthetic_wood", look);
            Assert.Matches(@"\[LookAt\] " + l + @": .*kind=wood root=True", alice);
        }
        // The host sends its challenge again every 2 s; Bob applies it once.
        Assert.Single(Regex.Matches(client.Log(mark), "client routed spawn itemId=flimsyknife"));
        // A late joiner gets the challenge too; back again with a snapshot of its body, it is not sent it twice.
        int from = server.Mark;
        using (var carol = new HostProcess("client", mp.Port, "Carol"))
        {
            Assert.Contains("[Challenge] sent challenge to late joiner", server.WaitFor("[Challenge]", from));
            Assert.Contains("client routed spawn itemId=flimsyknife", carol.WaitFor("itemId=flimsyknife"));
        }
        server.WaitFor("[Rejoin] captured pid=Carol");
        from = server.Mark;
        using (var carol = new HostProcess("client", mp.Port, "Carol"))
        {
            Assert.Contains("[Rejoin] restored pid=Carol", server.WaitFor("[Rejoin] restored", from));
            Assert.DoesNotContain("[Challenge]", server.Log(from));
        }
        // mp-disable-brainmods-sync: Bob's own menu left brain mods on, yet none of the host's 15 new traders, stocked here, offers a neuromod.
        server.Run(null, "spawn trader 15");
        string world = client.Run("trap markers", "/wait 1", "/world");
        var stocks = Regex.Matches(world, @"stock=(\S+)").Select(m => m.Groups[1].Value.Split(',')).ToList();
        Assert.True(stocks.Count >= 15);
        Assert.All(stocks, s => Assert.Equal(5 + s.Count(e => e.EndsWith(":50")), s.Length));   // the game's five, and an augment at most
        mark = client.Mark;
        server.Run(null, "/newrun");   // a new run takes the traders, who have met Alice, away
        client.WaitFor("run started", mark);
    }

    [Fact]
    public void ClientsVitalsLandOnTheHostAndTheCureFlashPlaysOnlyForItsOwner()
    {
        // mp-body-fx-route: the host cures Bob's prions; the cure's alert shows on Bob's screen, not on Alice's.
        int mark = client.Mark;
        string log = server.Run("cured the infection", "prion 2 bob", "heal bob", "/wait 0.5");
        Assert.Contains("[alert] The prions are cured.", client.WaitFor("prions are cured", mark, 5));
        Assert.DoesNotContain("prions are cured", log);
        // mp-vitals: Bob threatens a trader; the trauma and mood it costs him are applied on the host's copy of him.
        string before = server.Run("[Stats]", "/stats bob");
        mark = server.Mark;
        int cmark = client.Mark;
        client.Run("[Trader]", "/goto trader", "/wait 0.1", "/trade threaten");
        Assert.Contains("[Vitals] client relaying to host, netId=2", client.WaitFor("client relaying", cmark, 5));
        Assert.Contains("[Vitals] host applied relayed change for netId=2", server.WaitFor("[Vitals] host applied", mark));
        string after = server.Run("[Stats]", "/stats bob");
        Assert.Equal(MpBody.Num(before, "trauma") + 5f, MpBody.Num(after, "trauma"), 1);
        Assert.True(MpBody.Num(after, "mood") < MpBody.Num(before, "mood"));
        // Bob's own screen: the host's copy's state reaches his own body.
        string own = client.Run("[Stats]", "/wait 0.3", "/stats bob");
        Assert.Equal(MpBody.Num(after, "trauma"), MpBody.Num(own, "trauma"), 1);
        Assert.Equal(MpBody.Num(after, "mood"), MpBody.Num(own, "mood"), 1);
    }
}
