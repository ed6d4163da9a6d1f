using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The Servitor's screen for the local player. SurgeryUI.Open adds it to a fresh object and calls
// Begin; SurgeryUI.Close calls End and destroys the object. The player picks a mode and limbs, then
// operates: heal the chosen limbs, install the held item on the chosen limb, or repair every
// prosthetic. Each service spends one of the machine's uses. The buttons call the public methods,
// which a player action can also call directly through Current.

internal class SurgeryUIView : MonoBehaviour
{
    public enum Mode { Heal, Install, Repair }

    // Shown by SurgeryCursorPatch while the screen is open; null leaves the game's own cursor.
    public static Texture2D CurrentCursor;

    // The open screen, or null.
    public static SurgeryUIView Current;

    private const int WeldFlashes = 5;
    private static readonly Color ColPanel = new Color(0.02f, 0.08f, 0.09f, 0.92f);
    private static readonly Color ColButton = new Color(0.05f, 0.22f, 0.24f, 1f);
    private static readonly Color ColChosen = new Color(0.03f, 0.75f, 0.78f, 1f);
    private static readonly Color ColText = new Color(0.027f, 0.980f, 0.988f);

    private SurgeryMachineController _machine;
    private Body _body;
    private Mode _mode = Mode.Heal;
    private readonly List<int> _chosen = new List<int>();
    private readonly Dictionary<int, Image> _limbButtons = new Dictionary<int, Image>();
    private readonly Dictionary<Mode, Image> _modeButtons = new Dictionary<Mode, Image>();
    private bool _busy;
    private bool _servitorView;
    private GameObject _panel;
    private TextMeshProUGUI _status;
    private string _line = "";

    // True while the welding show runs; the close keys wait for it.
    public bool IsBusy => _busy;

    public void Begin(SurgeryMachineController machine)
    {
        _machine = machine;
        _body = PlayerCamera.main?.body;
        Current = this;
        BuildPanel();
        SetMode(Mode.Heal);
        PlayerCamera.main?.PlayUISound(PlayerCamera.UISoundType.Open, 1f);
    }

    public void End()
    {
        // A repair whose welding show is cut short (walking away) still completes.
        if (_busy) { _busy = false; FinishRepair(); }
        if (_servitorView) CyberneticsUIController.CloseForServitor();
        _servitorView = false;
        CurrentCursor = null;
        if (Current == this) Current = null;
        if (_panel != null) Destroy(_panel);
        PlayerCamera.main?.PlayUISound(PlayerCamera.UISoundType.Close, 1f);
    }

    public void SetMode(Mode mode)
    {
        _mode = mode;
        if (mode == Mode.Install && _chosen.Count > 1) _chosen.RemoveRange(1, _chosen.Count - 1);
        CurrentCursor = SurgeryCursors.Get(mode, mode == Mode.Heal ? new Color(0.2f, 1f, 0.3f) : mode == Mode.Install ? ColText : new Color(1f, 0.6f, 0.1f));
        foreach (var kv in _modeButtons) kv.Value.color = kv.Key == mode ? ColChosen : ColButton;
        RefreshLimbs();
    }

    // Heal mode toggles the limb in the list; install mode makes it the one target; repair takes no limbs.
    public void ChooseLimb(int index)
    {
        if (_body?.limbs == null || index < 0 || index >= _body.limbs.Length || _body.limbs[index] == null) return;
        if (_mode == Mode.Repair) return;
        bool had = _chosen.Remove(index);
        if (_mode == Mode.Install) _chosen.Clear();
        if (!had) _chosen.Add(index);
        RefreshLimbs();
    }

    // The screen's OPERATE button: the current mode's service.
    public void Operate()
    {
        if (_mode == Mode.Heal) Heal();
        else if (_mode == Mode.Repair) Repair();
        else if (_chosen.Count == 0) Status("Choose a limb.");
        else Install(_chosen[0]);
    }

    // Heals the chosen limbs, or every limb when none is chosen, and clears body-wide ailments.
    public void Heal()
    {
        if (!Ready()) return;
        var picked = new List<int>(_chosen);
        if (picked.Count == 0)
            for (int i = 0; i < _body.limbs.Length; i++)
                if (_body.limbs[i] != null && !_body.limbs[i].dismembered) picked.Add(i);
        SurgeryOps.HealLimbs(_body, picked);
        GallanixMPBridge.SendSurgeryHeal(_body, picked);
        SurgeryMachine.PlayHealSound(_body.transform.position);
        ProstheticsPlugin.Log?.LogInfo($"[Surgery] healed {picked.Count} limb(s)");
        Served("Healed.");
    }

    // Installs the item in the player's hand on the limb, skipping the INT check.
    public void Install(int limbIndex)
    {
        if (!Ready()) return;
        Item item = _body.HoldingItem(_body.handSlot) ? _body.GetItem(_body.handSlot) : null;
        string id = item != null ? item.id ?? "" : "";
        if (id != "relic_brainchip" && !id.StartsWith("prosthetic_") && !VanillaProstheses.TryGetInfo(id, out _))
        {
            Status("Hold a prosthetic to install.");
            return;
        }
        if (limbIndex < 0 || limbIndex >= _body.limbs.Length || _body.limbs[limbIndex] == null) { Status("Choose a limb."); return; }
        bool relic = id == "relic_brainchip";
        if (relic && RelicChipInstall.AlreadyInstalled(_body)) { Status("A relic is already seated."); return; }
        // The Servitor takes out the biological eye first, so the prosthetic finds an empty socket.
        if (id.Contains("eye")) SurgeryOps.PrepareEyeSockets(_body, 1);
        SurgeryOps.InstallUpgrade(_body, limbIndex, item, _body.transform.position);
        SurgeryMachine.PlayHealSound(_body.transform.position);
        ProstheticsPlugin.Log?.LogInfo($"[Surgery] installed {id} on limb {limbIndex}");
        if (relic && RelicChipInstall.AlreadyInstalled(_body)) _machine.Say(SurgeryMachineController.RelicReadyLine);
        Served("Installed.");
    }

    // Repairs every prosthetic; metal ones are welded first under a flash show.
    public void Repair()
    {
        if (!Ready()) return;
        if (!SurgeryOps.HasAnyRepairable(_body)) { Status("Nothing to repair."); return; }
        if (SurgeryOps.RepairInvolvesWelding(_body)) StartCoroutine(WeldThenRepair(SurgeryOps.DamagedMetalLimbs(_body)));
        else FinishRepair();
    }

    // Shows or hides the cybernetics panel's servitor view beside the screen.
    public void ToggleServitorView()
    {
        if (_servitorView) { CyberneticsUIController.CloseForServitor(); _servitorView = false; }
        else _servitorView = CyberneticsUIController.OpenForServitor();
    }

    private IEnumerator WeldThenRepair(List<Limb> metal)
    {
        _busy = true;
        Status("Welding...");
        yield return SurgeryOps.WeldFlashSequence(_body, metal, WeldFlashes);
        // End may already have completed the repair.
        if (!_busy) yield break;
        _busy = false;
        FinishRepair();
    }

    private void FinishRepair()
    {
        SurgeryOps.RepairAll(_body);
        GallanixMPBridge.SendSurgeryRepair(_body);
        SurgeryMachine.PlayHealSound(_body.transform.position);
        ProstheticsPlugin.Log?.LogInfo("[Surgery] repaired prosthetics");
        Served("Repaired.");
    }

    private bool Ready()
    {
        if (_busy || _machine == null || _body == null || !_body.alive || _body.limbs == null) return false;
        if (_machine.usesLeft > 0) return true;
        Status("No uses remain.");
        return false;
    }

    // One use is spent per service; a spent machine closes the screen.
    private void Served(string line)
    {
        if (_machine != null) _machine.ConsumeUse();
        _chosen.Clear();
        RefreshLimbs();
        Status(line);
        if (_machine == null || _machine.usesLeft <= 0) SurgeryUI.Close();
    }

    private void Status(string line)
    {
        _line = line;
        if (_status != null) _status.text = line + "   uses: " + (_machine != null ? _machine.usesLeft : 0);
    }

    // Rewritten each frame, so the count follows the machine (on a client it changes when the host's state arrives).
    private void Update() => Status(_line);

    private void RefreshLimbs()
    {
        foreach (var kv in _limbButtons) kv.Value.color = _chosen.Contains(kv.Key) ? ColChosen : ColButton;
    }

    private void BuildPanel()
    {
        Transform parent = PlayerCamera.main?.mainCanvas != null ? PlayerCamera.main.mainCanvas.transform : transform;
        _panel = Img("SurgeryPanel", parent, ColPanel);
        RectTransform rect = _panel.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.3f, 0.1f);
        rect.anchorMax = new Vector2(0.7f, 0.9f);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        Txt("SERVITOR", _panel.transform, new Vector2(0.5f, 0.95f), 28f);
        _status = Txt("", _panel.transform, new Vector2(0.5f, 0.05f), 18f);
        Mode[] modes = { Mode.Heal, Mode.Install, Mode.Repair };
        for (int i = 0; i < modes.Length; i++)
        {
            Mode m = modes[i];
            _modeButtons[m] = Btn(m.ToString().ToUpperInvariant(), new Vector2(0.2f + 0.3f * i, 0.87f), () => SetMode(m));
        }
        if (_body?.limbs != null)
            for (int i = 0, row = 0; i < _body.limbs.Length; i++)
            {
                if (_body.limbs[i] == null) continue;
                int idx = i;
                _limbButtons[i] = Btn(_body.limbs[i].name, new Vector2(row % 2 == 0 ? 0.28f : 0.72f, 0.78f - 0.06f * (row / 2)), () => ChooseLimb(idx));
                row++;
            }
        Btn("OPERATE", new Vector2(0.2f, 0.12f), Operate);
        Btn("AUGMENTS", new Vector2(0.5f, 0.12f), ToggleServitorView);
        Btn("CLOSE", new Vector2(0.8f, 0.12f), SurgeryUI.Close);
        Status("");
    }

    private Image Btn(string label, Vector2 at, UnityEngine.Events.UnityAction click)
    {
        GameObject go = Img("Btn_" + label, _panel.transform, ColButton);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = at;
        rt.sizeDelta = new Vector2(150f, 30f);
        go.AddComponent<Button>().onClick.AddListener(click);
        Txt(label, go.transform, new Vector2(0.5f, 0.5f), 16f);
        return go.GetComponent<Image>();
    }

    private static GameObject Img(string name, Transform parent, Color color)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = color;
        return go;
    }

    private static TextMeshProUGUI Txt(string text, Transform parent, Vector2 at, float size)
    {
        GameObject go = new GameObject("T", typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = at;
        TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
        label.text = text;
        label.color = ColText;
        label.fontSize = size;
        label.alignment = TextAlignmentOptions.Center;
        // Text never catches clicks meant for the button beneath it.
        label.raycastTarget = false;
        return label;
    }
}
