// Multiplayer: two host processes (--mp server / --mp client) on 127.0.0.1; lines are typed into each and each log is read.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>One example/Host process (Host.dll beside the tests) with its standard input and output.</summary>
public sealed class HostProcess : IDisposable
{
    readonly Process p;
    readonly StringBuilder log = new StringBuilder();
    readonly string data;

    public HostProcess(string mode, int port, string name)
    {
        data = Path.Combine(Path.GetTempPath(), $"prosthetics-mp-{Environment.ProcessId}-{port}-{name}-{Guid.NewGuid():N}");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string s in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--mp", mode, "--port", port.ToString(), "--name", name, "--data", data })
            psi.ArgumentList.Add(s);
        p = Process.Start(psi);
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
        p.BeginOutputReadLine();
    }

    public static int FreePort() { using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)); return ((IPEndPoint)u.Client.LocalEndPoint).Port; }

    public int Mark { get { lock (log) return log.Length; } }
    public string Log(int from = 0) { lock (log) return log.ToString(from, log.Length - from); }

    /// <summary>Types the lines, then waits until the log since then holds `until` (null: half a second); returns that log.</summary>
    public string Run(string until, params string[] lines)
    {
        int mark = Mark;
        foreach (string l in lines) p.StandardInput.WriteLine(l);
        p.StandardInput.Flush();
        return WaitFor(until, mark);
    }

    public string WaitFor(string text, int from = 0, int seconds = 20)
    {
        var sw = Stopwatch.StartNew();
        if (text == null) { Thread.Sleep(500); return Log(from); }
        while (!Log(from).Contains(text) && sw.Elapsed.TotalSeconds < seconds && !p.HasExited) Thread.Sleep(50);
        return Log(from);
    }

    public void Dispose()
    {
        try { if (!p.HasExited) { p.StandardInput.WriteLine("/quit"); p.StandardInput.Flush(); if (!p.WaitForExit(3000)) p.Kill(); } }
        catch (Exception) { }
        p.Dispose();
        try { Directory.Delete(data, true); } catch (Exception) { }
    }
}

/// <summary>A server "Alice" and a client "Bob", started once for the test class.</summary>
public sealed class MpSession : IDisposable
{
    public readonly int Port = HostProcess.FreePort();
    public readonly HostProcess Server, Client;

    public MpSession()
    {
        Server = new HostProcess("server", Port, "Alice");
        Server.WaitFor("server listening");
        Client = new HostProcess("client", Port, "Bob");
        Client.WaitFor("world is loaded");
        Server.WaitFor("Bob joined");
    }

    public void Dispose() { Client.Dispose(); Server.Dispose(); }
}

public class MultiplayerTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    readonly MpSession mp;
    public MultiplayerTests(MpSession s) { mp = s; server = s.Server; client = s.Client; }

    [Fact]
    public void BridgeBindsOnBothSidesAndEachPlayerSeesTheOther()
    {
        foreach (HostProcess h in new[] { server, client })
        {
            string log = h.Log();
            Assert.Contains("GallanixMP state: INSTALLED AND ACTIVE", log);
            Assert.Contains("[MP] Together bindings: msgs=107/107", log);
            Assert.Contains("AmputateItems=ok", log);   // bonesaws join the MP mod's amputation tools
            Assert.DoesNotContain("MISS", log);
        }
        Assert.Contains("[LookAt] Bob: alive=True", server.Run("[LookAt] Head", "/lookat bob"));
        Assert.Contains("[LookAt] Alice: alive=True", client.Run("[LookAt] Head", "/lookat alice"));
    }

    [Fact]
    public void ProstheticAndAugmentsFittedOnTheHostShowOnTheClient()
    {
        int mark = client.Mark;
        server.Run(null, "prosthetics titanium armf");
        Assert.Contains("RemoteApply done: chainLen=3", client.WaitFor("RemoteApply done", mark));
        string look = client.Run("[LookAt] HandF", "/lookat alice");
        Assert.Matches(@"\[LookAt\] UpArmF: muscle=\d+ skin=\d+ prosthetic=prosthetic_titanium kind=titanium root=True", look);
        Assert.Matches(@"\[LookAt\] HandF: muscle=\d+ skin=\d+ prosthetic=prosthetic_titanium kind=titanium root=False", look);

        // The host fits the client's own body: the client sees it on itself.
        mark = client.Mark;
        server.Run(null, "prosthetics wood legb bob");
        client.WaitFor("kind='wood'", mark);
        Assert.Matches(@"\[Look\] ThighB: muscle=\d+ skin=\d+ prosthetic=prosthetic_wood", client.Run("[Look] FootB", "/look"));

        // Augments fitted to that arm and to a natural one show too; the item consumed on the host leaves this world.
        server.Run(null, "/study 2000", "spawn augment_steadyhand", "spawn augment_implant_tool", "spawn augment_hacking");
        Assert.Contains("[Count] augment_steadyhand: 1", client.Run("[Count]", "/count augment_steadyhand"));   // the host's item exists here too
        mark = client.Mark;
        Assert.Contains("Steady hand attached.", server.Run("attached", "/use augment_steadyhand HandF"));
        Assert.Contains("Augment slot implanted.", server.Run("implanted", "/use augment_implant_tool UpArmB"));
        Assert.Contains("Hacking Augment attached.", server.Run("[alert]", "/use augment_hacking UpArmB"));
        client.WaitFor("augment_hacking", mark, 3);
        look = client.Run("[Count]", "/lookat alice", "/count augment_steadyhand");
        Assert.Contains("prosthetic=prosthetic_titanium kind=titanium root=True mods=[augment_steadyhand,]", look);   // mp-limb-augment-sync
        // mp-native-prosthetic-code: the MP mod's limb-health ticks since the fitting left the plug-in's arm as it was.
        Assert.Matches(@"\[LookAt\] UpArmB: .* bio=augment_hacking", look);   // mp-bio-slot-sync
        Assert.Contains("[Count] augment_steadyhand: 0", look);   // mp-item-consume-detach: consumed on the host, gone here
    }

    [Fact]
    public void EyesFittedByTheHostShowOnTheClientsOwnBody()
    {
        int mark = client.Mark;
        server.Run(null, "prosthetics eye bob");
        client.WaitFor("[LookAt]", mark, 2);
        string look = client.Run("[LookAt] Head", "/lookat bob");
        Assert.Contains("eyeGone=False bothEyesGone=False", look);   // two powered eyes give sight back
        Assert.Contains("[LookAt] Head: muscle=100 skin=100 eye sockets=2 powered=2 missing=2", look);
    }

    [Fact]
    public void TorsoOpenedByTheHostIsMirroredOnTheClient()
    {
        int mark = client.Mark;
        server.Run(null, "prosthetics torso");
        Assert.Matches(@"\[Torso\] applied netId=1 opened=3", client.WaitFor("[Torso] applied", mark));
        Assert.Matches(@"\[LookAt\] UpTorso: .* torso opened=3", client.Run("[LookAt] UpTorso", "/lookat alice"));
    }

    [Fact]
    public void LateJoinerGetsEveryBodysProsthesesAndARejoinerGetsItsOwnBack()
    {
        int from = server.Mark;
        using (var carol = new HostProcess("client", mp.Port, "Carol"))
        {
            server.WaitFor("Carol joined", from);
            server.Run(null, "prosthetics wood legf");   // mp-pending-retry: Carol still loads the host's world, so Alice's body isn't there yet
            Assert.Contains("ClientReceive_Apply netId=1 resolved=False", carol.WaitFor("ClientReceive_Apply netId=1"));
            Assert.Contains("[Snapshot] retried Apply succeeded netId=1 rootIdx=9", carol.WaitFor("retried Apply"));
            Assert.Matches(@"\[Snapshot\] done: bodiesSeen=3, rootsSent=[1-9]", server.WaitFor("[Snapshot] done", from));
            Assert.Contains("RemoteApply rootIdx=9 root=ok", carol.WaitFor("kind='wood' reanimate"));
            Assert.Matches(@"\[LookAt\] ThighF: .*kind=wood root=True", carol.Run("[LookAt] FootF", "/lookat alice"));
            int mark = carol.Mark;
            server.Run(null, "prosthetics titanium legb carol");
            carol.WaitFor("kind='titanium'", mark);
        }
        Assert.Contains("[Rejoin] captured pid=Carol player=Carol limbs=1", server.WaitFor("[Rejoin] captured", from));
        using (var carol = new HostProcess("client", mp.Port, "Carol"))
        {
            Assert.Contains("[Rejoin] restored pid=Carol", server.WaitFor("[Rejoin] restored", from));
            Assert.Contains("isOwn=True rootIdx=12 kind='titanium'", carol.WaitFor("isOwn=True rootIdx=12 kind='titanium'", 0, 10));
        }
    }

    [Fact]
    public void HostSaveKeepsEveryPlayersBodyAndLoadGivesItBackToEveryone()
    {
        int mark = client.Mark;
        server.Run(null, "prosthetics titanium armb bob", "prion 2 bob");
        client.WaitFor("isOwn=True rootIdx=6 kind='titanium'", mark);
        Assert.Contains("mp_save/Alice", server.Run("[MPSave] GetPlayerSaveDir", "prosthetics titanium legb", "/save"));
        mark = client.Mark;
        string log = server.Run("[ModSave] applied for pid=Bob", "/load");
        Assert.Contains("[ModSave] applied for pid=Alice", log);
        Assert.Matches(@"\[Look\] ThighB: .*prosthetic=prosthetic_titanium", server.Run("[Look] FootB", "/look"));   // the new run's body
        Assert.Contains("isOwn=False rootIdx=12 kind='titanium'", client.WaitFor("rootIdx=12 kind='titanium'", mark));
        // Bob's body was in the host's save too: his arm and prions come back on his own new body.
        client.WaitFor("isOwn=True rootIdx=6 kind='titanium'", mark);
        Assert.Matches(@"\[Look\] UpArmB: .*prosthetic=prosthetic_titanium", client.Run("[Look] FootB", "/wait 0.1", "/look"));
        Assert.Matches(@"moodles of Player: .*Prions \(Advanced\) \(2\)", client.WaitFor("Prions (Advanced)", mark));
        // The load's torso states, held while Bob's new menu starts, reach the new run's panel once the run has had a frame.
        Assert.Contains("[Torso] applied", client.WaitFor("[Torso] applied", mark));
        Assert.DoesNotContain("receive failed", client.Log(mark));
        // A save made while Dave is away keeps the body the save before held for him, and the load gives it back.
        using (var dave = new HostProcess("client", mp.Port, "Dave"))
        {
            server.WaitFor("Dave joined");
            server.Run("game saved", "prosthetics titanium armf dave", "/save");
        }
        server.WaitFor("[Rejoin] captured pid=Dave");
        server.Run("game saved", "/save");
        using (var dave = new HostProcess("client", mp.Port, "Dave"))
        {
            server.WaitFor("[Rejoin] restored pid=Dave");
            log = server.Run("[ModSave] applied for pid=Dave", "/load");
        }
        Assert.Contains("[Together] Dave's saved body is back", log);
        Assert.Contains("[ModSave] applied for pid=Dave", log);
    }
}

// The host's strip (no kind) amputates all four limbs, the console test refits an arm and Bob gets prions: a session of their own.
public class MultiplayerStripTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    public MultiplayerStripTests(MpSession s) { server = s.Server; client = s.Client; }

    [Fact]
    public void JawFittedThenStrippedByTheHostComesOffOnTheClient()
    {
        int mark = client.Mark;
        server.Run(null, "prosthetics jaw");
        client.WaitFor("kind='copper'", mark);
        Assert.Matches(@"\[LookAt\] Head: .*kind=copper", client.Run("[LookAt] Head", "/lookat alice"));
        mark = client.Mark;
        server.Run(null, "prosthetics");
        client.WaitFor("UpArmF dismembered", mark, 5);
        Assert.DoesNotContain("kind=copper", client.Run("[LookAt] Head", "/lookat alice"));
    }

    [Fact]
    public void ConsoleCommandsAreHostOnlyTargetPlayersByNameAndAutofillNames()
    {
        // No player matches: a warning, and the host's own body gets it.
        string log = server.Run("healed", "prosthetics scrap armf nobody");
        Assert.Contains("no player found matching 'nobody'", log);
        Assert.Matches(@"\[Look\] UpArmF: muscle=\d+ skin=\d+ prosthetic=prosthetic_scrap", server.Run("[Look] FootB", "/look"));
        // The host's autofill offers the living players' names; a client's list stays empty.
        Assert.Contains("prosthetics wood legf Bob", server.Run("prosthetics wood legf", "prosthetics wood legf b\t"));
        Assert.Contains("prosthetics wood legf al", client.Run("prosthetics wood legf", "prosthetics wood legf al\t"));
    }

    [Fact]
    public void PrionStageAndDeusGivenByTheHostReachTheClientsOwnBody()
    {
        int mark = client.Mark;
        server.Run("[Deus] granted", "prion 2 bob", "deusestmachina bob");
        string log = client.WaitFor("Deus Est Machina", mark);
        Assert.Contains("Prions (Advanced) (2)", log);   // mp-prion-sync
        Assert.Matches(@"moodles of Player: .*Deus Est Machina", log);   // mp-deus-state-voice: the state
    }

    [Fact]
    public void OnlyTheClientsOwnBodyTakesItsClick()
    {
        // Bob clicks with an extractor beside a surgery machine that Alice stands by: nothing to extract from, and Alice's body
        // on his screen doesn't punch the machine on his click (it stays whole on the host).
        server.Run(null, "spawn surgery_machine", "spawn cerebral_extractor", "/goto surgery_machine");
        Assert.Contains("Nothing here to extract from.", client.Run("[alert]", "/pickup cerebral_extractor", "/goto surgery_machine", "/wait 0.5", "/key Mouse0"));
        Assert.Matches(@"\[World\] surgery_machine at .* health=1000", server.Run("[World] trap", "/wait 1.5", "/world"));
    }
}

// Buildings the host spawns (Servitor, crates, Pandora capsule) exist on the client under the same net id: a session of their own.
public class MultiplayerWorldTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    public MultiplayerWorldTests(MpSession s) { server = s.Server; client = s.Client; }

    [Fact]
    public void ServitorIsTheHostsUsesGreetingAndOmensReachTheClient()
    {
        int mark = client.Mark;
        server.Run(null, "spawn surgery_machine");
        Assert.Matches(@"\[Surgery\] client: applied syncId=\d+ uses=2 phase=2 on surgery_machine", client.WaitFor("[Surgery] client: applied", mark));
        Assert.DoesNotContain("unresolved", client.Log(mark));   // the machine reached the client before its state
        // The client's greeting earns the host the capsule promise; a heal there spends one of the host's uses.
        Assert.Contains("[Pandora] promise via servitor greeting relayed to the host", client.WaitFor("relayed to the host", mark, 10));
        string log = client.Run("[Surgery] healed", "/goto surgery_machine", "/hit ShinF 60", "/interact surgery_machine", "/click ShinF", "/click OPERATE", "/wait 1");
        Assert.Contains("[Surgery] healed 1 limb(s)", log);
        Assert.Contains("uses=1", server.Run("[Servitor] surgery_machine", "/wait 0.5", "/servitor"));
        Assert.Contains("Healed.   uses: 1", client.Run("[Servitor] screen", "/servitor"));   // Bob's screen follows the host's count
        // layer-omens-remote: the host's omen for a new layer with a Servitor is spoken by the client once it gets there.
        mark = client.Mark;
        server.Run(null, "/layer", "spawn surgery_machine");
        client.Run(null, "/layer");
        log = client.WaitFor("host omen for layer 2", mark, 15);
        Assert.Contains("[Omens] host omen for layer 2: capsule=False servitor=True", log);
    }

    [Fact]
    public void CratesAndCapsuleAreTheHostsUnlocksAndAlarmGoToTheHostAndDestructionFollows()
    {
        // The joining world: the host's buildings from before the session (its generator's, the crates placed beside them)
        // are the client's, and none of the client's own generation is left.
        string Buildings(HostProcess h) => string.Join("\n", System.Text.RegularExpressions.Regex.Matches(h.Run("trap markers", "/wait 0.5", "/world"),
            @"\[World\] \S+ at \S+ health=\d+").Select(m => m.Value).OrderBy(v => v));
        Assert.Equal(Buildings(server), Buildings(client));
        server.Run(null, "spawn augment_box", "spawn neuromod_box", "spawn pandora_capsule");
        string world = client.Run("trap markers", "/wait 0.5", "/world");
        Assert.Contains("[World] augment_box at", world);
        Assert.Contains("[World] pandora_capsule at", world);
        // crate-mp-host-authority: the client's keypad solve marks the host's crate unlocked and breaks it there: the payload drops.
        int Boxes() => System.Text.RegularExpressions.Regex.Matches(server.Run("trap markers", "/wait 0.5", "/world"), "augment_box at").Count;
        int boxes = Boxes(), mark = server.Mark;
        client.Run(null, "/goto augment_box", "/interact augment_box", "/keypad", "/wait 0.5");
        Assert.Equal(boxes - 1, Boxes());
        Assert.Contains("building augment_box destroyed", server.Log(mark));
        Assert.DoesNotContain("explosion at", server.Log(mark));   // unlocked, not smashed: no blast
        // pandora-mp-sync: the capsule opens with the host's code (the specimen id) and the host raises the alarm.
        mark = server.Mark;
        string code = System.Text.RegularExpressions.Regex.Match(server.Run("specimen=", "/inspect"), @"specimen=(\d+)").Groups[1].Value;
        client.Run(null, "/goto pandora_capsule", "/interact pandora_capsule", "/wait 0.5", "/keypad " + code, "/wait 0.5");
        Assert.Contains("[Pandora] alarm (lite): pack", server.WaitFor("[Pandora] alarm", mark));
        // A building spawned on the host appears on the client; smashed there, it leaves the client's world too.
        int Servitors() => System.Text.RegularExpressions.Regex.Matches(client.Run("trap markers", "/wait 0.5", "/world"), "surgery_machine at").Count;
        int before = Servitors();
        server.Run(null, "spawn surgery_machine");
        Assert.Equal(before + 1, Servitors());
        server.Run(null, "/smash surgery_machine 5000");
        Assert.Equal(before, Servitors());
    }
}

// Without the multiplayer mod (the shared in-process game): the bridge stays off and the mod plays as single player.
public class MultiplayerOfflineTests
{
    [Fact]
    public void WithoutTheMultiplayerModTheBridgeIsInertAndNamesAreIgnored()
    {
        Assert.Contains("GallanixMP state: NOT INSTALLED", Game.StartupLog);
        Assert.DoesNotContain("Together bindings", Game.StartupLog);
        Game.NewRun();
        string log = Game.Run("prosthetics scrap armf Bob");
        Assert.DoesNotContain("no player found", log);   // a name resolves only in multiplayer
        Assert.Equal("scrap", Game.Player.LimbByName("UpArmF").GetComponent<ProstheticLimb>().kindId);
    }
}
