// Multiplayer augments: the brain chip, limb mods, hook, armour and Pandora state between a host "Alice" and a client "Bob".
using Xunit;

// Bob's own chip: what he installs, scans and ejects reaches the host.
public class MultiplayerChipTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    public MultiplayerChipTests(MpSession s) { server = s.Server; client = s.Client; }

    [Fact]
    public void ClientsChipIsMirroredItsScanSharedAndItsEjectSpawnedByTheHost()
    {
        client.Run(null, "/key K", "/wait 0.1", "/key K", "/wait 0.1");   // the panel, shown once, gives Bob a chip
        server.Run(null, "spawn neuromod_scanningchip", "spawn steelprosthesis", "/wait 0.3");
        client.Run(null, "/use neuromod_scanningchip", "/wait 0.3");
        Assert.Contains("chip=[neuromod_scanningchip,]", server.Run("[LookAt] Head", "/lookat bob"));   // mp-chip-state-sync
        int mark = server.Mark;
        client.Run(null, "/pickup steelprosthesis", "/wait 0.1", "/key Alpha4");
        Assert.Contains("[ScanSync] server received scan 'steelprosthesis'", server.WaitFor("[ScanSync]", mark));   // mp-scan-share
        Assert.Contains("client applied broadcast scan 'steelprosthesis'", client.WaitFor("client applied broadcast scan"));
        int Count() => int.Parse(System.Text.RegularExpressions.Regex.Match(client.Run("[Count]", "/count neuromod_scanningchip"), @"\[Count\] \S+: (\d+)").Groups[1].Value);
        int chips = Count();
        mark = server.Mark;
        client.Run(null, "/drop steelprosthesis", "/key K", "/wait 0.1", "/click EJECT", "/key K");
        Assert.Contains("[ChipEject] server spawned neuromod_scanningchip cond=1.000 for netId=2", server.WaitFor("[ChipEject]", mark));   // mp-eject-spawn-route
        Assert.Contains("chip=[,]", server.Run("[LookAt] Head", "/wait 0.3", "/lookat bob"));
        Assert.Equal(chips + 1, Count());   // the host's item, here too
    }

    [Fact]
    public void HostsOwnChipAndRelicGoToTheClientAndItsEjectStaysLocal()
    {
        server.Run(null, "/goto trader", "/key K", "/wait 0.1", "/key K", "spawn neuromod_scanningchip", "/use neuromod_scanningchip", "/wait 0.3");
        Assert.Contains("chip=[neuromod_scanningchip,]", client.Run("[LookAt] Head", "/wait 0.5", "/lookat alice"));
        string log = server.Run("[Look] eyes", "/key K", "/wait 0.1", "/click EJECT", "/key K", "/wait 0.3", "/look");
        Assert.DoesNotContain("[ChipEject]", log);   // the host spawns its own eject
        Assert.Matches(@"\[Look\] slot \d: neuromod_scanningchip", log);
        Assert.Contains("chip=[,] relic=False", client.Run("[LookAt] Head", "/wait 0.3", "/lookat alice"));
        server.Run("[Surgery] installed relic_brainchip", "/drop neuromod_scanningchip", "spawn surgery_machine", "/wait 2", "spawn relic_brainchip",
            "/pickup relic_brainchip", "/interact surgery_machine", "/click INSTALL", "/click Head", "/click OPERATE", "/click CLOSE", "/wait 0.3");   // the servitor seats the relic
        Assert.Contains("chip=[,] relic=True", client.Run("[LookAt] Head", "/wait 0.3", "/lookat alice"));
    }

    [Fact]
    public void MultiplayerHudIsNotDrawnWhileThePanelIsOpen()
    {
        Assert.Contains("[Hud] Connected - players: 2 | Alice | Bob (you)", client.Run("[Hud]", "/hud"));
        Assert.Matches(@"\[Hud\] \r?\n", client.Run("[Hud]", "/key K", "/wait 0.1", "/hud"));   // mp-hud-hide-while-panel
        Assert.Contains("players: 2", client.Run("[Hud]", "/key K", "/wait 0.1", "/hud"));
    }
}

// Bob's Powersteps leg and hacking arm act on the host's creature and crate.
public class MultiplayerLimbModTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    public MultiplayerLimbModTests(MpSession s) { server = s.Server; client = s.Client; }
    int Unlocked() => System.Text.RegularExpressions.Regex.Matches(server.Run("trap markers", "/wait 0.3", "/world"), "neuromod_box at .* health=0 CrateUnlockedMarker").Count;

    [Fact]
    public void ClientsStompAndHackTakeEffectOnTheHost()
    {
        server.Run(null, "prosthetics scrap legf bob", "prosthetics scrap armf bob", "spawn augment_powersteps", "spawn augment_hacking",
            "spawn mediumbattery", "spawn mediumbattery", "/goto trader", "spawn shadecrawler", "spawn neuromod_box", "/wait 0.3");
        client.Run(null, "/study 2000", "/use augment_powersteps ThighF", "/use mediumbattery ThighF", "/key Alpha4", "/goto shadecrawler");
        Assert.Contains("(relayed to host)", client.Run("STOMP", "/key Space", "/wait 2"));
        Assert.Matches(@"shadecrawler at .* health=9\d", server.Run("trap markers", "/wait 0.3", "/world"));   // mp-stomp
        int mark = server.Mark, unlocked = Unlocked();
        client.Run(null, "/use augment_hacking UpArmF", "/use mediumbattery UpArmF", "/goto neuromod_box", "/interact neuromod_box");
        Assert.Matches(@"\[HackSync\] server unlocked openable syncid=\d+ on behalf of clientId=1", server.WaitFor("[HackSync]", mark));   // mp-hack-unlock
        Assert.Equal(unlocked + 1, Unlocked());
        mark = server.Mark;
        client.Run(null, "/key K", "/wait 0.1", "/click EJECT", "/key K");   // the arm's augment, with its battery
        Assert.Matches(@"\[AugmentEject\] server spawned augment_hacking cond=0\.\d+ bat=mediumbattery/100 for netId=2", server.WaitFor("server spawned", mark));   // mp-eject-spawn-route
        // The host's pick-up for Bob is Bob's: the augment lands in his hands, with its charge and battery.
        Assert.Matches(@"\[Items\] augment_hacking: condition=0\.\d+ holds= battery=mediumbattery/100", client.Run("[Items]", "/wait 1.5", "/items augment_hacking"));
        Assert.Matches(@"\[Look\] slot \d: augment_hacking", client.Run("[Look] eyes", "/look"));
        mark = server.Mark;
        client.Run(null, "/key K", "/wait 0.1", "/click BatEjectBorder", "/key K");   // the leg's battery: an item without a battery of its own
        Assert.Matches(@"\[AugmentEject\] server spawned mediumbattery cond=0\.\d+ bat=/0 for netId=2", server.WaitFor("server spawned", mark));
    }

    [Fact]
    public void HostsOwnHackUnlocksLocally()
    {
        // A new layer: the other test's unlocked crate may lie nearer than this one, and /interact takes the nearest.
        server.Run("layer 0 generated", "/newrun");
        server.Run(null, "/study 2000", "prosthetics scrap armb", "spawn augment_hacking", "/use augment_hacking UpArmB", "spawn mediumbattery",
            "/use mediumbattery UpArmB", "/goto scrapeater", "spawn neuromod_box", "/wait 0.3");
        int mark = server.Mark, unlocked = Unlocked();
        server.Run(null, "/interact neuromod_box");
        Assert.Equal(unlocked + 1, Unlocked());
        Assert.DoesNotContain("[HackSync]", server.Log(mark));
    }
}

// Alice's armour, hook, Pandora visions and speech as Bob's screen shows them.
public class MultiplayerHostAugmentTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    readonly int port;
    public MultiplayerHostAugmentTests(MpSession s) { server = s.Server; client = s.Client; port = s.Port; }

    [Fact]
    public void HostsArmourFlashHookAndVisionsShowOnTheClient()
    {
        server.Run("sheen on FootB", "prosthetics torso", "/key Alpha5", "/wait 0.3", "/hit UpArmF 30", "/wait 0.3", "/augat alice");   // the host is through its lines
        string look = client.Run("sheen on FootB", "/wait 0.1", "/augat alice");
        Assert.Matches(@"ballistic sheen on UpArmF flash=[\d.]+ hitLight=True", look);   // mp-ballistic-flash
        Assert.Contains("ballistic sheen on UpArmB flash=0 hitLight=False", look);
        int mark = client.Mark;
        server.Run(null, "/study 2000", "prosthetics scrap armb", "spawn grapplinghook", "/use grapplinghook UpArmB");
        Assert.Contains("installed=True", client.WaitFor("ClientReceive_HookMod", mark));
        Assert.Contains("kind=scrap root=True mods=[grapplinghook]", client.Run("[LookAt] FootB", "/lookat alice"));   // mp-hook-sync
        Assert.Contains("hook rope shown=False", client.Run("hook rope", "/augat alice"));
        server.Run("", "/key G");   // out for about a second
        Assert.Contains("hook rope shown=True", client.Run("hook rope", "/wait 0.2", "/augat alice"));
        server.Run(null, "spawn pandora_box", "/pickup pandora_box", "/use pandora_box", "/wait 0.5");
        Assert.Contains("[AugAt] pandora visions=1 lastLoop=1", client.Run("[AugAt] pandora", "/augat alice"));   // mp-pandora-promise-vision
        mark = client.Mark;
        server.Run(null, "/use pandora_box");   // not charged again yet: Alice only says so, and Bob hears it
        Assert.Contains("[Talker] Player Alice: Nothing. It needs time.", client.WaitFor("It needs time.", mark));   // mp-say-own
    }

    [Fact]
    public void RejoinersHookIsRebuiltOnHerOwnBody()
    {
        using (var carol = new HostProcess("client", port, "Carol"))
        {
            carol.WaitFor("joined as client");
            server.Run(null, "prosthetics scrap armf carol", "spawn grapplinghook", "/wait 0.3");
            int mark = server.Mark;
            Assert.Contains("Grappling hook attached.", carol.Run("attached", "/study 2000", "/use grapplinghook UpArmF"));
            server.WaitFor("ServerReceive_HookMod", mark);
            float Cond() => float.Parse(System.Text.RegularExpressions.Regex.Match(server.Run("hook on", "/augat carol"), @"hook on UpArmF cond=([\d.]+)").Groups[1].Value,
                System.Globalization.CultureInfo.InvariantCulture);
            float cond = Cond();
            carol.Run(null, "/key G", "/wait 0.3");   // a launch spends 2 % of a 100 battery: the host's copy follows
            Assert.Equal(cond - 0.02f, Cond(), 2);
        }
        Assert.Contains("[Rejoin] captured pid=Carol", server.WaitFor("[Rejoin] captured"));
        using (var carol = new HostProcess("client", port, "Carol"))
            Assert.Matches(@"\[HookRestore\] own hook restored \(deferred\): limb=3 cond=0\.\d+ bat=mediumbattery/100\.00", carol.WaitFor("own hook restored", 0, 15));   // mp-hook-sync
    }
}

// Bob opens a Pandora box: the host has the vision on its copy of him and says his line for everyone.
public class MultiplayerClientPandoraTests : IClassFixture<MpSession>
{
    readonly HostProcess server, client;
    public MultiplayerClientPandoraTests(MpSession s) { server = s.Server; client = s.Client; }

    [Fact]
    public void ClientsVisionIsTheHostsAndTheHostSaysItsLineForAll()
    {
        server.Run(null, "spawn pandora_box");
        int mark = client.Mark, from = server.Mark;
        client.Run(null, "/wait 0.5", "/pickup pandora_box", "/use pandora_box");
        Assert.Contains("[Pandora] vision 1/2 on Player Bob", server.WaitFor("[Pandora] vision", from));
        // mp-say-own, another player's body: the host says Bob's vision line and sends it out; Bob hears it from his own body.
        Assert.Matches(@"\[Talker\] Player Bob: \S", server.WaitFor("[Talker] Player Bob", from));
        Assert.Matches(@"\[Talker\] Player: \S", client.WaitFor("[Talker] Player:", mark));
        Assert.Contains("[AugAt] pandora visions=1", client.Run("[AugAt] pandora", "/augat bob"));   // the host's count is pushed to Bob
        from = server.Mark;
        client.Run(null, "/key Mouse0");   // a left click on the held box reaches the host the same way
        Assert.Contains("[Talker] Player Bob: Nothing. It needs time.", server.WaitFor("It needs time.", from));
    }
}
