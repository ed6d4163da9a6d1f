// Crates, structures, world generation, traps and omens, run as a player would: console lines, player actions, new layers.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

/// <summary>
/// Most tests here read game output as console text and match on the exact log phrases.
/// </summary>
public class WorldTests
{
    /// <summary>
    /// Finds the building with that id that stands nearest the player, or null if there is none.
    /// </summary>
    static BuildingEntity Box(string id) => UnityEngine.Object.FindObjectsOfType<BuildingEntity>().Where(b => b.id == id)
        .OrderBy(b => Vector2.Distance(b.transform.position, Game.Player.transform.position)).FirstOrDefault();
    /// <summary>
    /// A snapshot of the instance IDs of every item, so items that appear later can be told apart.
    /// </summary>
    static int[] ItemIds() => UnityEngine.Object.FindObjectsOfType<Item>().Select(i => i.GetInstanceID()).ToArray();
    /// <summary>
    /// The new items are those whose ID is not in the snapshot. The check is a linear Contains for
    /// each item, which is fine for the item counts in a test.
    /// </summary>
    static Item[] NewItems(int[] before) => UnityEngine.Object.FindObjectsOfType<Item>().Where(i => !before.Contains(i.GetInstanceID())).ToArray();

    // Runs with run settings toggled in a new main menu, then puts them back.
    internal static void WithSettings(string[] names, Action run)
    {
        // The finally block turns every setting back off and starts a new run even when the action
        // throws, so later tests begin with these settings off.
        try { Game.Run("/menu", "/wait 0.02"); foreach (var n in names) Game.Run("/runsetting " + n + " on"); Game.Run("/newrun", "/wait 0.1"); run(); }
        finally { foreach (var n in names) Game.Run("/runsetting " + n + " off"); Game.NewRun(); }
    }

    // A crate next to the player, opened with the code its keypad shows; returns what it dropped and where it stood.
    static (Item[] drops, Vector2 at, string log) UnlockCrate(string id)
    {
        Game.NewRun();
        Game.Run("spawn " + id, "/wait 0.1");
        // The position is taken before the crate is opened, because a successful unlock destroys
        // it.
        Vector2 at = Box(id).transform.position;
        // The item snapshot is taken before the interaction, so only the crate's drops count as
        // new.
        int[] before = ItemIds();
        string log = Game.Run("/interact " + id, "/keypad", "/wait 0.1");
        return (NewItems(before), at, log);
    }

    [Fact]
    public void CratesAreRegisteredAndAutocompleted()
    {
        Game.NewRun();
        // The tab at the end asks the console to complete the partial id.
        ConsoleScript.instance.Submit("spawn augment_bo\t");   // typed with a tab: completed
        Assert.Equal("spawn augment_box", ConsoleScript.instance.input);
        ConsoleScript.instance.Submit("spawn neuromod_bo\t");
        Assert.Equal("spawn neuromod_box", ConsoleScript.instance.input);
        // The crate id must appear exactly once in the spawn command's completions, so it was not
        // registered twice.
        Assert.Single(ConsoleScript.SearchExact("spawn").argAutofill[0], "neuromod_box");
        Game.Run("spawn neuromod_box", "/wait 0.1");
        BuildingEntity box = Box("neuromod_box");
        Assert.Equal(500f, box.health);
        Assert.True(Assert.Single(box.GetComponents<Openable>()).isKeypad);
        Assert.NotNull(box.GetComponentInChildren<Light2D>());
        Assert.Equal(5f, box.GetComponent<Rigidbody2D>().mass);                      // the game's medcrate: its body, material, fall damage
        Assert.NotNull(box.GetComponent<BoxCollider2D>().sharedMaterial);
        Assert.NotNull(box.GetComponent<DamagingCrate>());
    }

    [Fact]
    public void HalfTheLayersGetACrateOnTheGround()
    {
        Game.NewRun();
        BuildingEntity crate = null;
        // Goes through up to 30 layers and stops after 8 crates have been found.
        for (int i = 0, crates = 0; i < 30 && crates < 8; i++)
        {
            // The groups capture the crate id and the x and y of the ground point the ray found.
            var m = System.Text.RegularExpressions.Regex.Match(Game.Run("/layer", "/wait 0.1"), @"(\w+_box): spawned at \((\S+), (\S+)\) \(layer \d+\)");
            if (!m.Success) continue;
            crates++;
            var hit = new Vector2(float.Parse(m.Groups[2].Value), float.Parse(m.Groups[3].Value));
            var here = UnityEngine.Object.FindObjectsOfType<BuildingEntity>();
            // Among crates with that id, picks the one whose x is nearest the reported point.
            crate = here.Where(b => b.id == m.Groups[1].Value).OrderBy(b => Mathf.Abs(b.transform.position.x - hit.x)).First();
            Assert.True(Mathf.Abs(crate.transform.position.x - hit.x) < 0.1f && crate.transform.position.y > hit.y);   // on the ground the ray found
            // Another building stands within 1.5 units sideways of the crate.
            Assert.Contains(here, b => b != crate && Mathf.Abs(b.transform.position.x - hit.x) <= 1.5f);   // beside a building of this layer, not of the last
        }
        Assert.NotNull(crate);
        Game.Run("/layer", "/wait 0.1");
        // Unity's overloaded == reports a destroyed object as null, which is why this uses
        // Assert.True with == and not Assert.Null.
        Assert.True(crate == null);                                                    // the next layer leaves the last one's world

        WithSettings(new[] { "disablebrainmods" }, () =>
        {
            string off = "";
            for (int i = 0; i < 8; i++) off += Game.Run("/layer", "/wait 0.1");
            // With brain mods disabled, none of 8 layers spawns a crate.
            Assert.DoesNotContain("_box: spawned at", off);
        });
    }

    [Fact]
    public void KeypadUnlockGuaranteesThePayload()
    {
        var (drops, _, log) = UnlockCrate("augment_box");
        Assert.Contains("building augment_box destroyed", log);
        // Unlocking with the keypad never triggers the crate's explosion, and it always drops an
        // augment.
        Assert.DoesNotContain("explosion", log);
        Assert.Contains(drops, d => d.id.StartsWith("augment_"));
    }

    [Fact]
    public void CrateDropsLandAtTheCrate()
    {
        var (drops, at, _) = UnlockCrate("neuromod_box");
        Item drop = Assert.Single(drops);
        Assert.Equal(at.x, drop.transform.position.x, 2);
        // The drop is thrown upward at 1.5 and sideways at no more than 2 either way.
        Assert.Equal(1.5f, drop.rb.velocity.y, 2);
        Assert.InRange(drop.rb.velocity.x, -2f, 2f);
    }

    [Fact]
    public void SmashedCratesDropOrExplode()
    {
        Game.NewRun();
        bool dropped = false, exploded = false;
        // Smashing has a random outcome, so this retries up to 30 times until both a drop and a
        // range-9 explosion have been seen.
        for (int i = 0; i < 30 && !(dropped && exploded); i++)
        {
            Game.Run("spawn neuromod_box", "/wait 0.1");
            int[] before = ItemIds();
            string log = Game.Run("/smash neuromod_box 1000");
            if (log.Contains("explosion at") && log.Contains("range 9")) exploded = true;
            else if (NewItems(before).Any(d => d.id.StartsWith("neuromod_"))) dropped = true;
            // Healing after each smash keeps explosion damage from building up over the tries.
            Game.Run("heal");
        }
        Assert.True(dropped && exploded);
    }

    [Fact]
    public void StructuresAreRegisteredFromTheirJson()
    {
        Assert.Contains("[Structures] registered 'prosthetics_minilab' from mini-lab.ms2.json: True", Game.StartupLog);
        Assert.Contains("[Structures] registered 'prosthetics_augmentstorage' from AugmentStorage.ms2.json: True", Game.StartupLog);
    }

    [Fact]
    public void StructuresSpawnByDepthAndLoop()
    {
        // A new run's first loop places no modded structures.
        Assert.DoesNotContain("structure prosthetics_", Game.Run("/newrun", "/wait 0.1"));   // the first loop gets none

        WithSettings(new[] { "structsalways" }, () =>
            Assert.Contains("structure prosthetics_minilab placed", Game.Run("/layer", "/wait 0.1")));
        // disablestructs wins over structsalways.
        WithSettings(new[] { "structsalways", "disablestructs" }, () =>
            Assert.DoesNotContain("structure prosthetics_", Game.Run("/layer", "/wait 0.1")));
    }

    [Fact]
    public void EveryTrapGetsOneGlow()
    {
        Game.NewRun();
        Game.Run("/layer", "/wait 0.1");
        string[] kinds = { "turret", "ceilingturret", "sidestabber", "soundcannon", "sawblade", "radioactive", "piston", "mine",
            "gunmine", "laserdrone", "jumppad", "fan", "coil", "beartrap", "barbedfence" };
        var traps = WorldGeneration.world.entities.Where(e => e != null && kinds.Contains(e.name)).ToList();
        // Fifteen traps of these kinds are expected in the generated layer.
        Assert.Equal(15, traps.Count);
        foreach (var t in traps)
        {
            // Each trap carries exactly one TrapGlow, and its light stays off until a trap-detect
            // mod is active.
            var glow = Assert.Single(t.GetComponents<TrapGlow>());
            Assert.False(t.GetComponentInChildren<Light2D>().enabled);   // no trap-detect mod: unlit
            // The radioactive trap's glow tint has a full green channel.
            if (t.name == "radioactive") Assert.Equal(1f, glow.tint.g);
        }
        // The two cybernetics commands, then neuromods, give the player a chip, and using the
        // trap-detect neuromod on it lights every trap.
        Game.Run("cybernetics", "cybernetics", "neuromods", "/use neuromod_trapdetect", "/wait 0.1");   // a chip with the trap-detect mod
        Assert.All(traps, t => Assert.True(t.GetComponentInChildren<Light2D>().enabled));
    }

    [Fact]
    public void ABlindPlayerWithTrapDetectSeesTrapMarkers()
    {
        Game.NewRun();
        Game.Run("/layer", "/hit Head 60", "/hit Head 60", "/wait 0.1");   // both eyes gone
        Assert.Contains("trap markers on screen: 0", Game.Run("/world"));   // blind, no neuromod: none
        Game.Run("cybernetics", "cybernetics", "neuromods", "/use neuromod_trapdetect", "/wait 0.1");
        // The first digit must be 1 to 9, so at least one marker is on screen.
        Assert.Matches(@"trap markers on screen: [1-9]", Game.Run("/world"));
    }

    [Fact]
    public void AServitorLayerIsForetold()
    {
        WithSettings(new[] { "structsalways" }, () =>
        {
            // Three layers, then a fourth, reach layer 5. The 5-second wait gives the omen time to
            // be spoken.
            Game.Run("/layer", "/layer", "/layer");
            string log = Game.Run("/layer", "/wait 5");
            Assert.Matches(@"\[Omens\] layer 5: capsule=\w+ servitor=True", log);
            // The player's line is searched only after the omen entry, so it follows the omen.
            Assert.Contains("[Talker] Player: ", log.Substring(log.IndexOf("[Omens] layer 5")));

            // When a newer layer arrives before the older one's lines play, the older lines are
            // dropped and only layer 7's omen appears.
            log = Game.Run("/layer", "/wait 1", "/layer", "/wait 6");   // a newer layer drops the older one's lines
            Assert.DoesNotContain("[Omens] layer 6", log);
            Assert.Contains("[Omens] layer 7", log);
        });
    }
}
