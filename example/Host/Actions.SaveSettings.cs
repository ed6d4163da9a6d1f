// Player actions for welding and repair, the main menu and its run settings, and the settings menu's rows;
// each goes through what the game itself does.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static partial class PlayerActions
{
    /// <summary>/press N: in the open minigame, presses and lets go of the button N times (a click on each hole).</summary>
    public static void Press(string[] a)
    {
        MinigameBase g = MinigameBase.main;
        for (int i = int.Parse(a[1]); i > 0 && g.currentMinigame != null; i--)
        {
            g.handClicking = true; GameHost.Frames(1);
            g.handClicking = false; GameHost.Frames(1);
        }
    }

    /// <summary>/trace [N]: in the open welding minigame, holds the button and moves the hand along the weld line shown
    /// on the screen, from one corner point of it to the next (N points; by default once round and back to the first).</summary>
    public static void Trace(string[] a)
    {
        MinigameBase g = MinigameBase.main;
        Transform root = g.spawnedMiniGame;
        if (g.currentMinigame == null || root == null) { Console.WriteLine("[Host] no minigame"); return; }
        // The line is drawn as thick segments, each starting at one of its points.
        var pts = Enumerable.Range(0, root.childCount).Select(i => (RectTransform)root.GetChild(i))
            .Where(r => r.name == "WeldSeg" && r.sizeDelta.y > 30f).Select(r =>
            {
                float ang = r.localEulerAngles.z * Mathf.Deg2Rad;
                return r.anchoredPosition - new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r.sizeDelta.x * 0.5f;
            }).ToList();
        int n = a.Length > 1 ? int.Parse(a[1]) : pts.Count + 1;
        for (int i = 0; i < n && g.currentMinigame != null; i++)
        {
            g.handClicking = true;
            g.handPos = pts[i % pts.Count];
            GameHost.Frames(1);
        }
        g.handClicking = false;
    }

    /// <summary>/menu: quits to the main menu, as the pause menu's button does (the game loads its menu anew).</summary>
    public static void Menu(string[] a)
    {
        if (PreRunScript.instance != null) UnityEngine.Object.Destroy(PreRunScript.instance.gameObject);
        GameHost.Frames(1);
        UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
        new GameObject("MainMenu").AddComponent<PreRunScript>();
    }

    // In the game a run is started and continued only from the main menu, which starts anew each time: during a run,
    // /runsetting, /newrun and /load go back to it first, and its Start runs before its buttons.
    static void BackToMenu()
    {
        if (WorldGeneration.world == null) return;
        Menu(null);
        GameHost.Frames(1);
    }

    /// <summary>/setting LABEL VALUE: sets the shown settings row with that label: a slider to a number, a toggle on|off,
    /// a dropdown to its option number.</summary>
    public static void Setting(string[] a)
    {
        string label = string.Join(" ", a.Skip(1).Take(a.Length - 2)), v = a[^1];
        Transform row = UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().FirstOrDefault(t => t.gameObject.activeInHierarchy
            && string.Equals(t.text, label, StringComparison.OrdinalIgnoreCase) && t.transform.parent?.childCount > 1)?.transform.parent;
        Transform c = row?.GetChild(1);
        if (c == null) Console.WriteLine("[Host] no setting " + label);
        else if (c.GetComponent<Slider>() is Slider s && s != null) s.value = float.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
        else if (c.GetComponent<Toggle>() is Toggle t && t != null) t.isOn = v == "on";
        else if (c.GetComponent<TMPro.TMP_Dropdown>() is TMPro.TMP_Dropdown d && d != null) d.value = int.Parse(v);
    }

    // The screen over the player: a flash overlay while it shows, and what is worn.
    static void LookScreen(Body b)
    {
        foreach (Image flash in UnityEngine.Object.FindObjectsOfType<Image>().Where(i => i.name == "Flash" && i.color.a > 0f))
            Console.WriteLine($"[Look] flash: colour={flash.color.r:0} alpha={flash.color.a:0.00}");
        foreach (Limb l in b.limbs)
            foreach (Item w in l.GetLimbWearables()) Console.WriteLine($"[Look] {l.name} wears {w.id}");
    }
}
