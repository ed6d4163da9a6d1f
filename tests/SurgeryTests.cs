// Surgery machine (the Servitor) and relic chip: each job from its trigger, as a player starts it.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class SurgeryTests : System.IDisposable
{
    static MonoBehaviour[] Machines() => Object.FindObjectsOfType<MonoBehaviour>().Where(c => c.GetType().Name == "SurgeryMachineController").ToArray();
    static int Uses(MonoBehaviour m) => (int)m.GetType().GetField("usesLeft").GetValue(m);
    static string Says(MonoBehaviour m) => m.GetComponentInChildren<TMPro.TextMeshPro>()?.text ?? "";
    static GameObject Panel() => Object.FindObjectsOfType<UnityEngine.UI.Image>().FirstOrDefault(i => i.name == "SurgeryPanel")?.gameObject;
    static string Screen() => string.Join("|", Panel()?.GetComponentsInChildren<TMPro.TMP_Text>(false).Select(t => t.text) ?? new string[0]);
    static Item Held(string id) => Game.Player.GetAllItemsThorough().FirstOrDefault(i => i != null && i.id == id);

    // What a test leaves in the world (the screen, Servitors, pods, creatures) goes with it, so no later test meets it.
    public void Dispose() => PandoraTests.Clear();

    // A fresh run, then (optionally) a woken Servitor beside the player.
    static MonoBehaviour Fresh(bool machine = true)
    {
        PandoraTests.Clear();
        Game.Run("/menu");   // back to the main menu: run state (the summon cooldown) starts anew
        Game.NewRun();
        if (!machine) { Game.Run("/wait 0.1"); return null; }
        Game.Run("spawn surgery_machine", "/wait 2");
        return Machines().Single();
    }

    [Fact]
    public void SpawnPlacesTheRegisteredServitor()
    {
        var m = Fresh();
        var b = m.GetComponent<BuildingEntity>();
        Assert.Equal("surgery_machine", b.id);
        Assert.Equal(1000f, b.health);
        Assert.NotNull(m.GetComponent<UsableObject>());
        Assert.Single(ConsoleScript.SearchExact("spawn").argAutofill[0], "surgery_machine");   // autofill id added once
    }

    [Fact]
    public void NearbyPlayerWakesItAndItGreets()
    {
        Fresh(false);
        Game.Run("prosthetics titanium");   // augmented: the one greeting "Augmented specimen {0}. Welcome back."
        WoundView.specimenId = 42;   // a save's number: the hint is then due in the frame the greeting clears
        float sick = Game.Player.sicknessAmount;
        string log = Game.Run("spawn surgery_machine", "/wait 4");
        var m = Machines().Single();
        Assert.InRange(Game.Player.sicknessAmount, sick + 9f, sick + 10f);   // the character is shaken by it
        Assert.Contains("[Extractor] recipe unlocked via servitor greeting", log);
        Assert.StartsWith("Augmented specimen #42", Says(m));   // the greeting types out in its bubble
        Game.Run("/wait 8");
        Assert.Equal("Seat a relic chip in your brain and you can call me.", Says(m));   // then the relic chip's hint
    }

    [Fact]
    public void OperateOpensTheScreenAndASpentMachineAnswersInstead()
    {
        var m = Fresh();
        Game.Run("/interact surgery_machine");
        Assert.Contains("OPERATE", Screen());
        Assert.Contains("uses: 2", Screen());
        Game.Run("/click CLOSE");
        m.GetType().GetField("usesLeft").SetValue(m, 0);
        Game.Run("/interact surgery_machine", "/wait 3");
        Assert.Null(Panel());
        Assert.NotEqual("", Says(m));   // a depleted line
    }

    [Fact]
    public void ScreenClosesByButtonOrByWalkingAwayAndOpensOnce()
    {
        Fresh();
        Game.Run("/interact surgery_machine", "/interact surgery_machine");
        Assert.Single(Object.FindObjectsOfType<UnityEngine.UI.Image>(), i => i.name == "SurgeryPanel");
        Game.Run("/click CLOSE");
        Assert.Null(Panel());
        Game.Run("/interact surgery_machine");
        Game.Player.transform.position += new Vector3(20f, 0f, 0f);
        Game.Run("/wait 0.1");
        Assert.Null(Panel());
        Game.Player.transform.position -= new Vector3(20f, 0f, 0f);
        Game.Run("/interact surgery_machine", "/key " + KeyBinds.GetBind("craft"));
        Assert.Null(Panel());   // the craft key closes the screen and opens nothing else
        Assert.False(PlayerCamera.main.craftingPanel.activeSelf);
        Game.Player.alive = false;
        Game.Run("/interact surgery_machine");
        Assert.Null(Panel());   // a dead body cannot open it
    }

    [Fact]
    public void HealMendsTheChosenLimbsAndBodyAilments()
    {
        var m = Fresh();
        Game.Run("/hit ShinF 60", "/hit HandB 40");
        Game.Player.internalBleeding = 5f;
        string log = Game.Run("/interact surgery_machine", "/click ShinF", "/click OPERATE");
        Assert.Contains("[Surgery] healed 1 limb(s)", log);
        Assert.Equal(100f, Game.Player.LimbByName("ShinF").muscleHealth);
        Assert.True(Game.Player.LimbByName("HandB").muscleHealth < 100f);   // not chosen
        Assert.Equal(0f, Game.Player.internalBleeding);
        Assert.Equal(1, Uses(m));
    }

    [Fact]
    public void InstallPutsTheHeldProstheticOnTheChosenLimb()
    {
        var m = Fresh();
        Game.Run("/study 2000", "spawn plasticfork", "/use plasticfork Head", "spawn prosthetic_eye", "/use prosthetic_eye Head");   // one eye out, a socket in its place
        Game.Run("/interact surgery_machine", "/click INSTALL", "/click UpArmF", "/click OPERATE");
        Assert.Contains("Hold a prosthetic to install.", Screen());   // nothing held: no service, no use spent
        Assert.Equal(2, Uses(m));
        string log = Game.Run("spawn prosthetic_arm_scrap", "/pickup prosthetic_arm_scrap", "/click OPERATE");
        Assert.Contains("[Surgery] installed prosthetic_arm_scrap on limb 3", log);
        Assert.True(Game.Player.limbs[3].prostheticInfo.hasProsthetic);
        Assert.Equal(1, Uses(m));
        Game.Run("spawn prosthetic_eye", "/pickup prosthetic_eye", "/click Head", "/click OPERATE", "/wait 0.1");   // the Servitor takes out the other eye for a second socket
        Assert.True(Game.Player.limbs[0].GetComponent<ProstheticEye>().sockets[1].installed);
    }

    [Fact]
    public void RepairWeldsAndMendsEveryProsthetic()
    {
        var m = Fresh();
        Game.Run("/interact surgery_machine", "/click REPAIR", "/click OPERATE");
        Assert.Contains("Nothing to repair.", Screen());
        Game.Run("spawn prosthetic_arm_scrap", "/pickup prosthetic_arm_scrap", "/click INSTALL", "/click UpArmF", "/click OPERATE", "/hit UpArmF 50");
        Limb arm = Game.Player.limbs[3];
        Assert.True(arm.muscleHealth < 100f);
        string log = Game.Run("/click REPAIR", "/click OPERATE", "/wait 5");
        Assert.Contains("[Surgery] repaired prosthetics", log);
        Assert.Equal(100f, arm.muscleHealth);
        Assert.Equal(0, Uses(m));
        Assert.Null(Panel());   // spent: the screen closes
    }

    [Fact]
    public void DestroyingTheServitorBurstsItOnce()
    {
        Fresh();
        float sick = Game.Player.sicknessAmount;
        string log = Game.Run("/smash surgery_machine 1200", "/wait 1");
        Assert.Contains("building surgery_machine destroyed", log);
        Assert.DoesNotContain("prefab not found", log);
        Assert.Contains(Object.FindObjectsOfType<Item>(), i => i.id == "internalorgans");
        Assert.Contains(Object.FindObjectsOfType<Item>(), i => i.id == "minibarrel" && i.GetComponent<WaterContainerItem>().stack.Count > 0);
        Assert.Contains("[Talker] Player: No... I didn't mean to do that.", log);   // the game's own regret line
        Assert.True(Object.FindObjectsOfType<Item>().Count(i => i.id == "scrapmetal") >= 2);
        Assert.InRange(Game.Player.sicknessAmount, sick + 29f, sick + 30f);
        Assert.Empty(Machines());
    }

    [Fact]
    public void RelicChipIsRegistered()
    {
        Assert.Contains("RelicChip: registered 'relic_brainchip' in category 'relic'", Game.StartupLog);
        ItemInfo info = Item.GetItem("relic_brainchip");
        Assert.Equal("relic", info.category);
        Assert.Equal(400f, info.value);
        Assert.False(info.destroyAtZeroCondition);
    }

    [Fact]
    public void UsingTheChipSummonsAServitorOnceAndWearsIt()
    {
        Fresh(false);
        string log = Game.Run("spawn relic_brainchip", "/pickup relic_brainchip", "/use relic_brainchip", "/wait 2");
        Assert.Contains("[RelicSummon] servitor + drill pod placed", log);
        Assert.Single(Machines());
        var pod = Object.FindObjectsOfType<DrillPod>().Last();
        Assert.Null(pod.GetComponent<UsableObject>());   // the pod's own use is taken away
        Item chip = Held("relic_brainchip");
        Assert.Equal(0.75f, chip.condition, 3);
        log = Game.Run("/use relic_brainchip");
        Assert.Contains("recovering", log);   // cooldown: refused, costs nothing
        Assert.Equal(0.75f, chip.condition, 3);
        Assert.Contains("--RELICSUMMON--", Game.Run("/save") + File.ReadAllText(Path.Combine(Application.persistentDataPath, "save.json")));
        Game.Run("/newrun", "/wait 0.1");   // a new run, started from a new main menu as the game does, clears the cooldown
        Assert.Contains("[RelicSummon] servitor + drill pod placed", Game.Run("spawn relic_brainchip", "/pickup relic_brainchip", "/use relic_brainchip", "/wait 2"));
    }

    [Fact]
    public void AWornOutChipCrumblesAfterItsLastSummon()
    {
        Fresh(false);
        Game.Run("spawn relic_brainchip", "/pickup relic_brainchip");
        Held("relic_brainchip").condition = 0.2f;
        string log = Game.Run("/use relic_brainchip", "/wait 2");
        Assert.Contains("[RelicSummon] servitor + drill pod placed", log);
        Assert.Contains("crumbles", log);
        Assert.Null(Held("relic_brainchip"));
    }

    [Fact]
    public void AWokenChipDecaysAndAFullOneDoesNot()
    {
        Fresh(false);
        Game.Run("spawn relic_brainchip", "spawn relic_brainchip", "/wait 0.1");
        var chips = Object.FindObjectsOfType<Item>().Where(i => i.id == "relic_brainchip").ToArray();
        chips[0].condition = 0.5f;
        Game.Run("/wait 10");
        Assert.True(chips[0].condition < 0.5f);
        Assert.Equal(1f, chips[1].condition);
    }

    [Fact]
    public void SeatingTheRelicGrantsDeusAndOpensTheEscape()
    {
        Fresh();
        Recipe connectomes = Recipes.recipes.First(r => r.result?.id == "neuralconnectomes");
        Assert.Equal(18, connectomes.INT);
        string log = Game.Run("spawn relic_brainchip", "/pickup relic_brainchip", "/interact surgery_machine", "/click INSTALL", "/click Head", "/click OPERATE", "/wait 0.1");
        Assert.Contains("[Relic] seated — DeusEstMachina granted", log);
        Assert.True(Game.Player.GetComponent<BrainChip>().relicInstalled);
        Assert.Null(Held("relic_brainchip"));
        Game.Run("spawn relic_brainchip", "/pickup relic_brainchip", "/click Head", "/click OPERATE");
        Assert.Contains("A relic is already seated.", Screen());
        Assert.NotNull(Held("relic_brainchip"));   // the second chip is kept
        Game.Run("/click CLOSE");
        if (PlayerCamera.main.craftingPanel.activeSelf) Game.Run("/key " + KeyBinds.GetBind("craft"), "/wait 0.1");   // two taps on adjacent frames read as one hold
        Game.Run("/key " + KeyBinds.GetBind("craft"));
        Assert.True(PlayerCamera.main.craftingPanel.activeSelf);   // the craft panel opened: its list refreshed
        Assert.Equal(0, connectomes.INT);   // the seated relic waives the recipe's INT
        Assert.Contains("ending: escaped", Game.Run("/key " + KeyBinds.GetBind("craft"), "/layer", "/layer", "/layer", "/layer", "/layer", "/layer", "/layer", "/layer", "/interact endlab", "/wait 0.1"));
    }
}
