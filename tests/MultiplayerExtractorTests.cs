// Multiplayer: the cerebral extractor, corpses and the host's world objects between a server "Alice" and a client "Bob".
using System.Text.RegularExpressions;
using Xunit;

// Bob drains Alice's body and then the host's trader; his extractor and his bonesaw wear are the host's.
public class MultiplayerExtractorTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    public MultiplayerExtractorTests(MpSession s) { server = s.Server; client = s.Client; }

    [Fact]
    public void ClientsExtractionFromADeadHostAndFromTheHostsTraderTakesEffectOnTheHost()
    {
        // Alice keeps one extractor and leaves a second by the scrap eater, which Bob takes before she probes her own head there
        // and dies (hers then lies there too).
        server.Run(null, "spawn cerebral_extractor", "/pickup cerebral_extractor", "/goto scrapeater", "spawn cerebral_extractor");
        client.Run(null, "/goto scrapeater", "/pickup cerebral_extractor");
        server.Run("Player died", "/use cerebral_extractor Head", "/use cerebral_extractor", "/wait 4");
        Assert.Contains("[LookAt] Alice: alive=False", client.Run("[LookAt] FootB", "/wait 1", "/lookat alice"));
        int mark = server.Mark;
        Assert.Contains("[Extractor] dead-player extraction started", client.Run("extraction started", "/approach alice", "/use cerebral_extractor"));   // reach from the held extractor
        Assert.Contains("[Extractor] dead player's head harvested and amputated", server.WaitFor("harvested", mark, 10));   // mp-corpse-extract
        Assert.Contains("[LookAt] Head: gone", client.Run("[LookAt] FootB", "/wait 0.5", "/lookat alice"));

        // Alice's body lies on; the trader she killed before dying is the host's, and so is its health on Bob's screen.
        server.Run("died", "/smash trader 350");
        Assert.Matches(@"\[World\] trader at .* health=50", client.Run("[World] trap", "/wait 2", "/world"));
        mark = server.Mark;
        Assert.Contains("extraction complete — corpse destroyed", client.Run("corpse destroyed", "/goto trader", "/use cerebral_extractor", "/wait 4"));
        Assert.Contains("[Extractor] soup refined into neural connectomes", server.WaitFor("soup refined", mark, 10));   // extractor-mp-relay: full on the host, refined there
        string host = server.Run("[World] trap", "/wait 0.5", "/items cerebral_extractor", "/world");
        Assert.Contains("[Items] cerebral_extractor: condition=1 holds=neuralconnectomes:100", host);
        Assert.Matches(@"\[World\] trader at .* health=0", host);   // mp-extractor-trader-soup
        // The host's contents are Bob's: his extractor holds the connectomes too, so he can inject them.
        Assert.Contains("[Items] cerebral_extractor: condition=1 holds=neuralconnectomes:100", client.Run("[Items]", "/wait 1.5", "/items cerebral_extractor"));
        // mp-client-item-use: Bob injects them and drops the extractor; the host's copy is emptied and lies where he dropped it.
        string mine = client.Run("[World] trap", "/use cerebral_extractor Head", "/saw 1.2", "/drop cerebral_extractor", "/items cerebral_extractor", "/world");
        string at = Regex.Match(mine, @"condition=0 holds=\n\[Items\] cerebral_extractor at (\S+) ").Groups[1].Value;
        Assert.Contains($"condition=0 holds=\n[Items] cerebral_extractor at {at} ", server.Run("[World] trap", "/wait 1", "/items cerebral_extractor", "/world"));

        // mp-item-drain: Bob's bonesaw cut wears the host's bonesaw (0.125 a cut), not only his own.
        server.Run(null, "spawn bonesaw");
        client.Run("UpArmB dismembered", "/pickup bonesaw", "/use bonesaw UpArmB", "/saw 3");
        Assert.Contains("[Items] bonesaw: condition=0.875", server.Run("[Items]", "/wait 0.5", "/items bonesaw"));
        // His drop right after his pick-up stays: the host doesn't send him his own pick-up back.
        client.Run(null, "/drop bonesaw");
        Assert.DoesNotContain("bonesaw", client.Run("[Look] eyes", "/pickup bonesaw", "/drop bonesaw", "/wait 2", "/look"));
    }
}

// Bob dies; his body stays on the host, where Alice harvests his brain and his head comes off on his own screen.
public class MultiplayerCorpseTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    public MultiplayerCorpseTests(MpSession s) { server = s.Server; client = s.Client; }

    [Fact]
    public void HostHarvestsADeadClientsHeadOnceAndOnlyWithinReach()
    {
        server.Run(null, "spawn cerebral_extractor");
        // mp-extractor-empty-usable: a new extractor is empty, so at condition 0, and Bob still probes his head with it.
        Assert.Contains("[Items] cerebral_extractor: condition=0 holds=\n", client.Run("[Items]", "/wait 0.5", "/items cerebral_extractor") + "\n");
        int mark = server.Mark;
        client.Run("[alert]", "/pickup cerebral_extractor", "/approach alice", "/useon alice cerebral_extractor Head");
        Assert.DoesNotContain("suicide pose entered", server.WaitFor("[alert]", mark, 10));   // Bob's probe of Alice's head is not Alice's own
        client.Run("suicide extraction complete", "/use cerebral_extractor Head", "/use cerebral_extractor", "/wait 4");
        Assert.Contains("[LookAt] Bob: alive=False", server.Run("[LookAt] FootB", "/wait 1", "/lookat bob"));
        server.Run(null, "/approach bob 8", "spawn cerebral_extractor", "/pickup cerebral_extractor");
        Assert.Contains("Too far to reach.", server.Run("[alert]", "/useon bob cerebral_extractor Head"));
        mark = client.Mark;
        string log = server.Run("harvested", "/approach bob 0", "/use cerebral_extractor", "/wait 4");
        Assert.Contains("[Extractor] dead-player extraction started (75 mL left in this one)", log);
        Assert.Contains("[Extractor] dead player's head harvested and amputated", log);
        Assert.Contains("[Items] cerebral_extractor: condition=0.75 holds=cerebralsoup:75", server.Run("[Items]", "/items cerebral_extractor"));
        Assert.Contains("Nothing here to extract from.", server.Run("[alert]", "/use cerebral_extractor"));   // the head is gone
        client.WaitFor("Head dismembered", mark, 5);
        Assert.Contains("[Look] Head: gone", client.Run("[Look] FootB", "/look"));
    }
}

// On the host: the MP mod's corpse mood penalty spares an absolved player, and a client's punch carries its prosthesis.
public class MultiplayerPenaltyTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    public MultiplayerPenaltyTests(MpSession s) { server = s.Server; client = s.Client; }

    [Fact]
    public void CorpseNearbyLowersOnlyTheUnabsolvedPlayersMood()
    {
        Assert.Contains("[Deus] absolution installed over the MP mod's corpse SlowUpdate", server.Log());
        string log = server.Run("[LookAt] Bob", "deusestmachina", "/corpse", "/wait 3", "/lookat alice", "/lookat bob");
        Assert.Matches(@"\[LookAt\] Alice: alive=True brain=\d+ mood=50 ", log);   // mp-deus-mood-absolution
        Assert.Matches(@"\[LookAt\] Bob: alive=True brain=\d+ mood=4\d ", log);
        Assert.Matches(@"\[Stats\] bob: .* mood=4\d", client.Run("[Stats]", "/stats bob"));   // on Bob's own screen too
        // The penalty takes sickness and trauma too, and a trader's death nearby is dealt the same way.
        string Stats(string who) => server.Run("[Stats] " + who, "/stats " + who);
        string alice = Stats("alice"), bob = Stats("bob");
        Assert.True(MpBody.Num(bob, "sick") > 0f && MpBody.Num(bob, "trauma") > 0f);
        server.Run("died", "spawn trader", "/wait 0.2", "/smash trader 300", "/wait 0.2");
        string alice2 = Stats("alice"), bob2 = Stats("bob");
        foreach (string k in new[] { "mood", "sick", "trauma" }) Assert.InRange(MpBody.Num(alice2, k) - MpBody.Num(alice, k), -1f, 1f);
        Assert.True(MpBody.Num(bob2, "mood") <= MpBody.Num(bob, "mood") - 20f && MpBody.Num(bob2, "trauma") >= MpBody.Num(bob, "trauma") + 15f);
        Assert.True(MpBody.Num(bob2, "sick") >= MpBody.Num(bob, "sick") + 9f);
        float own = MpBody.Num(client.Run("[Stats]", "/wait 1.5", "/stats bob"), "mood");
        Assert.InRange(own, MpBody.Num(bob2, "mood") - 5f, MpBody.Num(bob2, "mood") + 5f);   // on Bob's own screen once (the corpse still weighs a little)
    }

    [Fact]
    public void ClientsPunchIsDealtByTheHostWithItsTitaniumArm()
    {
        int mark = client.Mark;
        server.Run(null, "prosthetics titanium armf bob");
        client.WaitFor("RemoteApply done", mark);
        client.Run("[LookAt] FootB", "/approach alice", "/wait 0.5", "/key Mouse0", "/wait 0.5", "/lookat alice");
        Assert.Matches(@"\[Look\] \w+: muscle=9[1-3] ", server.Run("[Look] FootB", "/wait 0.5", "/look"));   // mp-remote-attack-power: 5 x 1.8
    }
}

// The host's own punch on a client is dealt on the host's copy of him and reaches his own screen.
public class MultiplayerHostPunchTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    public MultiplayerHostPunchTests(MpSession s) { server = s.Server; client = s.Client; }

    [Fact]
    public void HostsPunchWithItsTitaniumArmHurtsTheClientOnHisOwnScreen()
    {
        server.Run("healed Player", "prosthetics titanium armf");
        server.Run(null, "/approach bob 0", "/key Mouse0");
        Assert.Matches(@"\[Look\] \w+: muscle=9[1-3] ", client.Run("[Look] FootB", "/wait 1.5", "/look"));   // 5 x 1.8, not undone by Bob's own report
    }
}
