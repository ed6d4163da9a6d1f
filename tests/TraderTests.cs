// Traders, met and dealt with as a player would: walking up to them (/goto), /trade actions and the trader's own frames.
using System.Linq;
using UnityEngine;
using Xunit;

public class TraderTests
{
    // A fresh run with its trader set to one character, then walked up to (and met) with the given cybernetics.
    static TraderScript Meet(int character, float reputation, params string[] first)
    {
        Game.NewRun();
        TraderScript t = Object.FindObjectOfType<TraderScript>();
        t.transform.position = new Vector3(30f, 0f, 0f);   // the trader stands away from where the player starts
        Game.Run(first);
        Game.Run("/wait 3");   // out of earshot: whatever it was saying is done
        t.character = character;
        t.reputation = reputation;
        Game.Run("/goto trader", "/wait 0.1");
        Assert.True(t.met);
        return t;
    }

    // The trader turns hostile for one swing: the limb it hit and the muscle that limb lost.
    static (Limb, float) OneSwing(TraderScript t, Body b)
    {
        float[] before = b.limbs.Select(l => l.muscleHealth).ToArray();
        t.hostility = 100f;
        for (int i = 0; i < 60 && b.limbs.All(l => l.muscleHealth >= before[System.Array.IndexOf(b.limbs, l)]); i++) Game.Run("/wait 0.02");
        t.hostility = 0f;
        Limb hit = b.limbs.OrderByDescending(l => before[System.Array.IndexOf(b.limbs, l)] - l.muscleHealth).First();
        return (hit, before[System.Array.IndexOf(b.limbs, hit)] - hit.muscleHealth);
    }

    static float Muscle(Body b) => b.limbs.Sum(l => l.muscleHealth);

    [Fact]
    public void ThreatsCostReputationAndMood()
    {
        TraderScript t = Meet(1, 200f);
        Body b = Game.Player;
        float mood = b.happiness, trauma = b.traumaAmount;
        string log = Game.Run("/trade threaten");
        Assert.Equal(60f, t.reputation, 1);
        Assert.Equal(trauma + 5f, b.traumaAmount, 1);
        Assert.True(b.happiness < mood);
        Assert.True(t.hostility >= 100f || log.Contains("[Trader] trader 1 rep 60"));

        t = Meet(1, 200f, "deusestmachina");   // Deus: no trauma
        trauma = Game.Player.traumaAmount;
        Game.Run("/trade threaten");
        Assert.Equal(trauma, Game.Player.traumaAmount, 1);
    }

    [Fact]
    public void ScrapLimbsTakeHalfASwing()
    {
        TraderScript t = Meet(1, 50f, "prosthetics scrap");
        Body b = Game.Player;
        bool scrapHit = false;
        for (int i = 0; i < 20 && !scrapHit; i++)
        {
            var (hit, lost) = OneSwing(t, b);
            scrapHit = hit.prostheticInfo.hasProsthetic;
            Assert.Equal(scrapHit ? 20f : 40f, lost, 1);
            Game.Run("heal");
        }
        Assert.True(scrapHit);
    }

    [Fact]
    public void DuneTraderBreaksItsTeethOnTitanium()
    {
        TraderScript t = Meet(2, 50f, "prosthetics titanium");
        Body b = Game.Player;
        var building = t.GetComponent<BuildingEntity>();
        for (int i = 0; i < 80 && building.health == 400f; i++)   // bites wear a titanium limb down until one would tear it off
        {
            OneSwing(t, b);
            Game.Run("heal");
        }
        Assert.Equal(250f, building.health);   // the tear was blocked, and the teeth paid for it
        Assert.Equal(12, b.limbs.Count(l => !l.dismembered && l.GetComponent<ProstheticLimb>()?.kindId == "titanium"));   // every chain stays
    }

    [Fact]
    public void DuneTraderHagglesWithABite()
    {
        TraderScript t = Meet(2, 50f);
        Body b = Game.Player;
        float muscle = Muscle(b);
        Game.Run("/trade haggle");
        Assert.InRange(t.reputation, 70f, 78f);
        Assert.InRange(t.valueGiven, 6, 10);
        Assert.InRange(muscle - Muscle(b), 25f, 40f);
        Assert.True(b.adrenaline > 30f);

        t = Meet(2, 50f, "prosthetics scrap");   // no natural limb left to bite: nothing given
        Game.Run("/trade haggle");
        Assert.Equal(50f, t.reputation);
        Assert.Equal(0, t.valueGiven);
    }

    [Fact]
    public void DeusHugCrushesTheTraderAtNoCost()
    {
        TraderScript t = Meet(0, 100f, "deusestmachina");
        Body b = Game.Player;
        float mood = b.happiness, trauma = b.traumaAmount;
        string log = Game.Run("/trade hug", "/wait 0.1");
        Assert.Contains("[Deus] embrace killed trader (character 0)", log);
        Assert.Contains("trader 0 died", log);
        Assert.Equal(mood, b.happiness);   // neither the hug nor the death moves the mood
        Assert.Equal(trauma, b.traumaAmount);
    }

    [Fact]
    public void TradersRemarkOnCybernetics()
    {
        Assert.Equal("tradermeet", Meet(1, 50f).talker.text.text);   // nothing to remark on: the stock lines
        Assert.Equal("Impressive....", Meet(1, 50f, "prosthetics titanium").talker.text.text);
    }

    [Fact]
    public void MeetingsChangeReputationEachTime()
    {
        TraderScript t = Meet(0, 50f, "prosthetics wood");
        Assert.Equal(90f, t.reputation, 1);
        Assert.Equal(1, (int)typeof(TraderScript).GetField("freeAmount", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(t));
        Game.Player.transform.position += new Vector3(20f, 0f, 0f);   // walks away, and back
        Game.Run("/wait 0.1", "/goto trader", "/wait 0.1");
        Assert.Equal(130f, t.reputation, 1);

        t = Meet(0, 50f, "prosthetics scrap");
        Assert.Equal(-10f, t.reputation, 1);
    }

    [Fact]
    public void TradersSometimesStockAugmentsAndNeuromods()
    {
        Game.NewRun();
        bool augment = false, neuromod = false;   // the game stocks five items (worth 5-39); ours come on top
        for (int i = 0; i < 60 && !(augment && neuromod); i++)
        {
            Game.Run("/layer", "/wait 0.1");
            var items = Object.FindObjectsOfType<TraderScript>().SelectMany(t => t.items).ToList();
            augment |= items.Any(x => x.id.StartsWith("augment_") && x.value == 50);
            neuromod |= items.Count - 5 > items.Count(x => x.value == 50) && items.Any(x => x.id.StartsWith("neuromod_") && x.value == 35);
        }
        Assert.True(augment && neuromod);
    }

    [Fact]
    public void NoNeuromodStockWhenBrainModsAreOff() => WorldTests.WithSettings(new[] { "disablebrainmods" }, () =>
    {
        for (int i = 0; i < 25; i++)
        {
            Game.Run("/layer", "/wait 0.1");
            var items = Object.FindObjectOfType<TraderScript>().items;   // the game stocks five; an augment may be added
            Assert.Equal(5 + items.Count(x => x.value == 50), items.Count);
            Assert.DoesNotContain(items, x => x.id.StartsWith("neuromod_"));   // the game stocks only its own items
        }
    });
}
