// The host's view of screen parts no other action prints: the rest of /inspect (minigame and wound-view images, aiming,
// the held gun, carrying, lights and sounds) and /mainmenu (the main menu, its run-settings screen and the settings menu).
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

public static partial class PlayerActions
{
    static string Rgb(Color c) => $"{c.r:0.00},{c.g:0.00},{c.b:0.00}";

    // Each line is one part of the screen, as the renderer would draw it.
    static void InspectScreen(Body b)
    {
        if (MinigameBase.main?.spawnedMiniGame is Transform game && game != null)
            Console.WriteLine("[Inspect] minigame images: " + string.Join(" ", game.GetComponentsInChildren<Image>(false).Select(i => $"{i.name}={Rgb(i.color)}")));
        if (WoundView.view != null)
            Console.WriteLine("[Inspect] wound view: " + string.Join(" ", WoundView.view.GetComponentsInChildren<Image>(false).Where(i => i.sprite != null)
                .Select(i => i.name + (string.IsNullOrEmpty(i.sprite.name) ? "" : "=" + i.sprite.name))));
        bool gunMenu = Traverse.Create(PlayerCamera.main).Field<GameObject>("gunMenu").Value?.activeSelf == true;
        Console.WriteLine($"[Inspect] aiming={Traverse.Create(b).Field<bool>("aimingGun").Value} gunMenu={gunMenu} lookAt={b.targetLookPos.x:0.0},{b.targetLookPos.y:0.0}");
        if (b.HoldingItem(b.handSlot) && b.GetItem(b.handSlot)?.GetComponent<GunScript>() is GunScript gun && gun != null)
            Console.WriteLine($"[Inspect] held gun {gun.name}: speed={gun.GetComponent<Rigidbody2D>()?.velocity.magnitude ?? 0f:0.00} knockBack={gun.knockBack:0.00}");
        Vector2 throwV = b.ThrowVelocity();
        Console.WriteLine($"[Inspect] encumbrance={b.GetTotalEncumberance():0.00} throw={throwV.x:0.00},{throwV.y:0.00}");
        Console.WriteLine("[Inspect] lights: " + string.Join(" ", b.GetComponentsInChildren<UnityEngine.Rendering.Universal.Light2D>(false).Where(l => l.enabled)
            .Select(l => $"{l.name}={Rgb(l.color)}x{l.intensity:0.00}")));
        Console.WriteLine("[Inspect] sounds: " + string.Join(" ", UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying)
            .Select(s => $"{s.name}/{s.clip.name}@{s.volume:0.00}")));
    }

    /// <summary>/mainmenu: what the main menu shows (its run-settings screen open or not, its buttons and popups) and the
    /// settings menu's texts (its tabs and the open tab's rows).</summary>
    public static void MainMenu(string[] a)
    {
        PreRunScript menu = PreRunScript.instance;
        Console.WriteLine("[Menu] run settings screen: " + (menu.runSettingsScreen.activeSelf ? "open" : "closed"));
        var settings = UnityEngine.Object.FindObjectOfType<SettingsMenu>();
        foreach (TMPro.TMP_Text t in menu.GetComponentsInChildren<TMPro.TMP_Text>(false)
            .Concat(settings != null ? settings.GetComponentsInChildren<TMPro.TMP_Text>(false) : new TMPro.TMP_Text[0]))
            if (!string.IsNullOrEmpty(t.text)) Console.WriteLine($"[Menu] {t.transform.parent?.name}/{t.name}: {t.text}");
    }
}
