// Player actions for the prosthetic-limb jobs; each goes through what the game itself does.
using System;
using System.Linq;
using UnityEngine;

public static partial class PlayerActions
{
    /// <summary>/saw SECONDS: in the open minigame, holds the button and moves the hand left and right (a saw stroke).</summary>
    public static void Saw(string[] a)
    {
        MinigameBase g = MinigameBase.main;
        if (g == null || g.currentMinigame == null) { Console.WriteLine("[Host] no minigame"); return; }
        int frames = (int)Math.Ceiling(float.Parse(a[1]) / GameHost.FrameSeconds);
        for (int i = 0; i < frames && g.currentMinigame != null; i++)
        {
            g.handClicking = true;
            g.handPos = new Vector2(i % 2 == 0 ? -1f : 1f, -1f);
            GameHost.Frames(1);
        }
        g.handClicking = false;
    }

    /// <summary>/aim LIMB: the pointer rests on one of the player's limbs (the limb a held tool is used on).</summary>
    public static void Aim(string[] a) => PlayerCamera.main.selectedLimb = FindLimb(a[1]);

    /// <summary>/flood AMOUNT: the world fills the blocks around the player with water (0..1; 0 drains them).</summary>
    public static void Flood(string[] a)
    {
        float w = float.Parse(a[1]);
        Vector2Int at = WorldGeneration.world.WorldToBlockPos(Player.transform.position);
        for (int x = -2; x <= 2; x++)
            for (int y = -3; y <= 3; y++)
                if (w > 0f) FluidManager.main.water[new Vector2Int(at.x + x, at.y + y)] = w;
                else FluidManager.main.water.Remove(new Vector2Int(at.x + x, at.y + y));
    }

    /// <summary>/inspect: what the screen shows beyond /look: walking speed, wetness, limb motion, scale and art, horror, specimen
    /// number (and InspectScreen's parts).</summary>
    public static void Inspect(string[] a)
    {
        Body b = Player;
        Console.WriteLine($"[Inspect] legSpeed={b.legSpeedMult:0.000} wetness={b.wetness:0} ragdolled={!b.standing} venom={b.venomTotal:0.0}");
        foreach (Limb l in b.limbs)
        {
            var sr = l.GetComponent<SpriteRenderer>();
            Color dark = sr?.sharedMaterial != null ? sr.sharedMaterial.GetColor(Shader.PropertyToID("_BloodDark")) : default;
            Console.WriteLine($"[Inspect] {l.name}: force={l.totalForce:0.00} vy={l.rb?.velocity.y ?? 0f:0.00} scaleX={l.transform.localScale.x:0.00}"
                + $" sprite={(sr?.sprite != null ? sr.sprite.texture.width + "x" + sr.sprite.texture.height : "stock")} blood={dark.r:0.00},{dark.g:0.00},{dark.b:0.00}");
        }
        BuildingEntity near = UnityEngine.Object.FindObjectsOfType<BuildingEntity>().OrderBy(e => Vector2.Distance(e.transform.position, b.transform.position)).FirstOrDefault();
        if (near != null) Console.WriteLine($"[Inspect] nearest building {near.id}: health={near.health:0.00}");
        if (MinigameBase.main != null)
            Console.WriteLine("[Inspect] hand sprites: " + string.Join(",", MinigameBase.main.handSprites.Select(s => s == null ? "-" : s.texture.width + "x" + s.texture.height)));
        Console.WriteLine($"[Inspect] horror={b.horrifiedLevel:0} specimen={WoundView.specimenId}");
        InspectScreen(b);
    }

    /// <summary>/craft RESULTID: opens the crafting panel, prints the size of the recipe's icon there and presses its craft button.</summary>
    public static void Craft(string[] a)
    {
        PlayerCamera.main.RefreshRecipeList();
        Recipe r = PlayerCamera.main.recipeList.FirstOrDefault(x => x.result?.id == a[1] && x.visible);
        if (r == null) { Console.WriteLine("[Host] no recipe " + a[1]); return; }
        Sprite icon = PlayerCamera.main.recipeIcons[r].sprite;
        Console.WriteLine($"[Craft] {a[1]} icon: " + (icon != null ? $"{icon.rect.width:0}x{icon.rect.height:0}" : "none"));
        PlayerCamera.main.TryCraft(r);
    }

    /// <summary>/step ENTITY: the player lands on the nearest object of that name (the physics contact message it gets).</summary>
    public static void Step(string[] a)
    {
        GameObject e = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == a[1])
            .OrderBy(g => Vector2.Distance(g.transform.position, Player.transform.position)).FirstOrDefault();
        if (e == null) { Console.WriteLine("[Host] no " + a[1]); return; }
        Player.transform.position = e.transform.position + Vector3.up;
        var hit = new Collision2D(Player.gameObject);
        foreach (var mb in e.GetComponents<MonoBehaviour>())
            mb.GetType().GetMethod("OnCollisionEnter2D", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic)?.Invoke(mb, new object[] { hit });
    }
}
