// Player actions for the torso augments, brain chip and cybernetics panel jobs.
using System;
using System.Linq;
using UnityEngine;

public static partial class PlayerActions
{
    /// <summary>/ui: prints the texts the HUD shows (open panels, hotbar), as the screen would.</summary>
    public static void Ui(string[] a)
    {
        // The main canvas, then overlays on their own root canvas (popups).
        var canvases = new[] { PlayerCamera.main.mainCanvas }.Concat(UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.transform.parent == null));
        foreach (TMPro.TMP_Text t in canvases.SelectMany(c => c.GetComponentsInChildren<TMPro.TMP_Text>(false)))
            if (!string.IsNullOrEmpty(t.text)) Console.WriteLine($"[UI] {t.transform.parent?.name}/{t.name}: {t.text}");
        // Hotbar slots: the icon shown and whether the border is lit (green) as for an active chip.
        foreach (UnityEngine.UI.Image i in PlayerCamera.main.mainCanvas.GetComponentsInChildren<UnityEngine.UI.Image>(false).Where(i => i.name.StartsWith("HotbarSlot")))
            Console.WriteLine($"[UI] {i.name}: {i.GetComponentsInChildren<UnityEngine.UI.Image>(false).FirstOrDefault(x => x.name == "Icon")?.sprite?.name}"
                + (i.color.g > 0.9f && i.color.r < 0.1f ? " lit" : ""));
    }
}

public static partial class PlayerActions
{
    // The Nth (1-based) shown UI object with that name.
    static RectTransform ShownUi(string[] a) =>
        PlayerCamera.main.mainCanvas.GetComponentsInChildren<RectTransform>(false).Where(r => r.name == a[1])
            .Skip(a.Length > 2 ? int.Parse(a[2]) - 1 : 0).FirstOrDefault();

    // Where a rectangle lies on the screen, by Unity's layout rules (anchors in the parent's rectangle, pivot, size).
    static Rect ScreenRectOf(RectTransform r)
    {
        Rect p = r.parent is RectTransform rp ? ScreenRectOf(rp) : new Rect(0f, 0f, Screen.width, Screen.height);
        float w = p.width * (r.anchorMax.x - r.anchorMin.x) + r.sizeDelta.x, h = p.height * (r.anchorMax.y - r.anchorMin.y) + r.sizeDelta.y;
        float x = p.x + p.width * (r.anchorMin.x + (r.anchorMax.x - r.anchorMin.x) * r.pivot.x) + r.anchoredPosition.x - w * r.pivot.x;
        float y = p.y + p.height * (r.anchorMin.y + (r.anchorMax.y - r.anchorMin.y) * r.pivot.y) + r.anchoredPosition.y - h * r.pivot.y;
        return new Rect(x, y, w, h);
    }

    /// <summary>/point NAME [N]: moves the mouse onto the middle of the Nth shown UI object of that name (e.g. a panel row).</summary>
    public static void Point(string[] a)
    {
        RectTransform r = ShownUi(a);
        if (r == null) { Console.WriteLine("[Host] nothing shown named " + a[1]); return; }
        Rect s = ScreenRectOf(r);
        Input.mousePosition = new Vector3(s.x + s.width / 2f, s.y + s.height / 2f, 0f);
    }

    /// <summary>/tap NAME [N]: left-clicks the Nth shown UI object of that name, as the event system hands a click to it.</summary>
    public static void Tap(string[] a)
    {
        RectTransform r = ShownUi(a);
        if (r == null) { Console.WriteLine("[Host] nothing shown named " + a[1]); return; }
        foreach (var h in r.GetComponents<UnityEngine.EventSystems.IPointerClickHandler>())
            h.OnPointerClick(new UnityEngine.EventSystems.PointerEventData { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
    }
}
