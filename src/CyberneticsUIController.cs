/*
 * Builds and drives an in-game cybernetics panel on the main canvas that lists the player body's
 * brain-chip slots, eye sockets, prosthetic arm and leg mod slots, bio augment slots and torso
 * augment slots, with their batteries and charge. A single instance is kept in a static field.
 * Update builds the panel lazily once a main canvas exists, handles opening and closing, and
 * refreshes each charge label every frame from the tuple lists that RebuildContent fills. Empty
 * rows carry drop-handler components kept in per-kind lists, and TryDropInstall scans those lists
 * for the row under the mouse to install a dragged item or battery. A successful install or eject
 * changes game state, may send it through GallanixMPBridge when ProstheticsPlugin.GallanixEnabled
 * is set, and then rebuilds the content; a servitor view reuses the same panel without input and
 * shows recharge progress.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CyberneticsUIController : MonoBehaviour
{
	/// <summary>
	/// Set by Awake of the most recently awoken controller, and cleared in OnDestroy only when it
	/// still points at the instance being destroyed, so a newer instance is not wiped.
	/// </summary>
	private static CyberneticsUIController _instance;

	private const float PanelW = 280f;
	private const float HeaderArea = 48f;
	private const float BottomPad = 14f;
	/// <summary>
	/// Width added to a charge box while it shows recharge text, and also the width of every eject
	/// button.
	/// </summary>
	private const float RechargeWiden = 44f;

	private static readonly Color ColOverlay = new Color(0f, 0f, 0f, 0.72f);
	private static readonly Color ColPanel = new Color(0f, 0f, 0f, 0.96f);
	private static readonly Color ColBorder = new Color(0f, 1f, 0.3f, 1f);
	private static readonly Color ColHeader = Color.white;
	private static readonly Color ColSection = Color.white;
	private static readonly Color ColSlotEmpty = new Color(0.08f, 0.08f, 0.08f, 1f);
	private static readonly Color ColSep = new Color(0f, 1f, 0.3f, 0.5f);
	/// <summary>
	/// Row tint applied while a store is below full in the servitor view; the row's prior colour is
	/// kept in _rechargeRowOrig.
	/// </summary>
	private static readonly Color ColRecharge = new Color(0.5882353f, 0.03529412f, 0.03529412f, 0.9f);

	/// <summary>
	/// Root panel: an Image filled with ColBorder whose background child is inset to leave a
	/// 2-pixel frame; null until BuildPanel succeeds.
	/// </summary>
	private GameObject _panel;
	/// <summary>
	/// Parent of all rebuilt rows; its height is set to the final y offset at the end of
	/// RebuildContent.
	/// </summary>
	private GameObject _content;
	/// <summary>
	/// True while the panel is borrowed by OpenForServitor; most of the input handling in Update is
	/// skipped in this mode.
	/// </summary>
	private bool _servitorView;
	/// <summary>
	/// Anchors and sorting order saved by OpenForServitor and restored by CloseForServitor.
	/// </summary>
	private int _servitorPrevSort;
	private Vector2 _servitorPrevMin;
	private Vector2 _servitorPrevMax;

	/// <summary>
	/// Drop-handler registries, one list per row kind. They are filled as rows are built and
	/// cleared at the start of each RebuildContent, so they only refer to the current rows.
	/// </summary>
	private readonly List<ModSlotDropHandler> _slotHandlers = new List<ModSlotDropHandler>();
	private readonly List<SteadyHandBatteryDropHandler> _steadyBatHandlers = new List<SteadyHandBatteryDropHandler>();
	private readonly List<PowergripBatteryDropHandler> _powergripBatHandlers = new List<PowergripBatteryDropHandler>();
	private readonly List<HackingBatteryDropHandler> _hackingBatHandlers = new List<HackingBatteryDropHandler>();
	private readonly List<PowerstepsBatteryDropHandler> _powerstepsBatHandlers = new List<PowerstepsBatteryDropHandler>();
	private readonly List<TreadmillBatteryDropHandler> _treadmillBatHandlers = new List<TreadmillBatteryDropHandler>();
	private readonly List<HookBatteryDropHandler> _hookBatHandlers = new List<HookBatteryDropHandler>();
	/// <summary>
	/// Images set to the border green on every Update; _panelBlinks survives rebuilds, while
	/// _contentBlinks is refilled along with the content.
	/// </summary>
	private readonly List<Image> _panelBlinks = new List<Image>();
	private readonly List<Image> _contentBlinks = new List<Image>();
	/// <summary>
	/// Label registries that pair a text with the object whose charge it shows, read each frame by
	/// Update and ApplyRechargeView; the int is a socket or slot index.
	/// </summary>
	private readonly List<(TextMeshProUGUI, ProstheticEye, int)> _eyeLabels = new List<(TextMeshProUGUI, ProstheticEye, int)>();
	private readonly List<(TextMeshProUGUI, Item)> _armModLabels = new List<(TextMeshProUGUI, Item)>();
	private readonly List<(TextMeshProUGUI, ProstheticLimb)> _steadyHandBatLabels = new List<(TextMeshProUGUI, ProstheticLimb)>();
	private readonly List<(TextMeshProUGUI, ProstheticLimb)> _powergripBatLabels = new List<(TextMeshProUGUI, ProstheticLimb)>();
	private readonly List<(TextMeshProUGUI, ProstheticLimb)> _hackingBatLabels = new List<(TextMeshProUGUI, ProstheticLimb)>();
	private readonly List<(TextMeshProUGUI, ProstheticLimb)> _powerstepsBatLabels = new List<(TextMeshProUGUI, ProstheticLimb)>();
	private readonly List<(TextMeshProUGUI, ProstheticLimb)> _treadmillBatLabels = new List<(TextMeshProUGUI, ProstheticLimb)>();
	private readonly List<BioAugmentSlotDropHandler> _bioSlotHandlers = new List<BioAugmentSlotDropHandler>();
	private readonly List<BioAugmentBatteryDropHandler> _bioBatHandlers = new List<BioAugmentBatteryDropHandler>();
	private readonly List<TorsoAugmentSlotDropHandler> _torsoSlotHandlers = new List<TorsoAugmentSlotDropHandler>();
	private readonly List<(TextMeshProUGUI, BioAugmentSlot)> _bioBatLabels = new List<(TextMeshProUGUI, BioAugmentSlot)>();
	private readonly List<(TextMeshProUGUI, TorsoAugmentSlots, int)> _torsoEnergyLabels = new List<(TextMeshProUGUI, TorsoAugmentSlots, int)>();
	/// <summary>
	/// Chip slot contents as of the last open or change check, with null stored as an empty string,
	/// so Update can detect slot changes.
	/// </summary>
	private string[] _lastChipSlots = new string[2];
	/// <summary>
	/// Original colour of each row tinted by ShowRecharge, recorded on the first visit so the row
	/// can return to it once full.
	/// </summary>
	private readonly Dictionary<Image, Color> _rechargeRowOrig = new Dictionary<Image, Color>();
	/// <summary>
	/// Charge boxes already widened, so each one is widened only once per build.
	/// </summary>
	private readonly HashSet<RectTransform> _rechargeWidened = new HashSet<RectTransform>();

	public static CyberneticsUIController Instance => _instance;

	/// <summary>
	/// Reports false while the panel is shown in servitor view, even though it is active then.
	/// </summary>
	public static bool IsOpen => _instance != null && _instance._panel != null && _instance._panel.activeSelf && !_instance._servitorView;

	/// <summary>
	/// Null when there is no instance or the panel has not been built.
	/// </summary>
	public static RectTransform PanelRect => _instance?._panel?.GetComponent<RectTransform>();

	private void Awake()
	{
		_instance = this;
		ProstheticsPlugin.Log.LogInfo("[CyberUI] Awake on " + gameObject.name);
	}

	private void OnDestroy()
	{
		ProstheticsPlugin.Log.LogInfo("[CyberUI] OnDestroy on " + gameObject.name);
		if (_instance == this) _instance = null;
	}

	/// <summary>
	/// Builds the panel on demand when a main canvas exists, then flips it between open and closed;
	/// if the build fails, the panel stays closed.
	/// </summary>
	public static void ToggleFromConsole()
	{
		if (_instance == null)
		{
			ProstheticsPlugin.Log.LogWarning("[CyberUI] no instance");
			return;
		}
		PlayerCamera pc = PlayerCamera.main;
		if (pc == null) return;
		if (_instance._panel == null)
		{
			if (pc.mainCanvas == null) return;
			if (!_instance.TryBuildPanel()) return;
		}
		if (_instance._panel.activeSelf) _instance.Close(pc);
		else _instance.Open(pc);
	}

	/// <summary>
	/// Wraps BuildPanel so that an exception is logged and reported as false instead of escaping
	/// into Update, which calls this every frame while _panel is null.
	/// </summary>
	private bool TryBuildPanel()
	{
		try
		{
			BuildPanel();
			return true;
		}
		catch (Exception ex)
		{
			ProstheticsPlugin.Log.LogError("[CyberUI] BuildPanel: " + ex);
			return false;
		}
	}

	/// <summary>
	/// Per-frame driver. In order it runs the lazy build, the lock check, closing on Escape,
	/// console or another menu, the key-bind toggle, chip change detection, the open animation,
	/// border recolouring and the label refresh. In servitor view the recharge view then overwrites
	/// the labels just written.
	/// </summary>
	private void Update()
	{
		if (_panel == null && PlayerCamera.main?.mainCanvas != null) TryBuildPanel();
		if (_panel == null) return;
		PlayerCamera pc = PlayerCamera.main;
		if (pc == null) return;

		bool consoleOpen = ConsoleScript.instance != null && ConsoleScript.instance.active;
		bool relicInstalled = RelicChipInstall.AlreadyInstalled(pc.body);
		// Installing the relic chip lifts the world's unchipped state; until then, an unchipped
		// world locks the panel.
		if (relicInstalled && WorldGeneration.unchipped && WorldGeneration.world != null) WorldGeneration.world.SetUnchipped(false);
		bool locked = WorldGeneration.unchipped && !relicInstalled;

		// A locked panel is forced shut, and the rest of this frame is skipped.
		if (locked && _panel.activeSelf && !_servitorView)
		{
			Close(pc);
			return;
		}
		if (_panel.activeSelf && !_servitorView)
		{
			// Any of these closes the player's panel; the return skips the rest of the frame,
			// including the key-bind toggle below.
			if (Input.GetKeyDown(KeyCode.Escape) || consoleOpen || OtherMenuOpen(pc))
			{
				Close(pc);
				return;
			}
		}
		// The key bind only toggles outside servitor view, while unlocked, with a living body and
		// the console closed.
		if (!_servitorView && !locked && Input.GetKeyDown(CyberneticsKeyBind.Key()) && pc.body != null && pc.body.alive && !consoleOpen)
		{
			if (_panel.activeSelf) Close(pc);
			else Open(pc);
		}
		// Sets the camera's radialOpen flag again every frame the player's panel is open; Close
		// clears it.
		if (_panel.activeSelf && !_servitorView && !pc.radialOpen) pc.radialOpen = true;

		if (_panel.activeSelf && pc.body != null)
		{
			BrainChip chip = pc.body.GetComponent<BrainChip>();
			if (chip != null)
			{
				// Compares the first two chip slots with the last seen values, treating null as
				// empty, and stops at the first difference. A change refreshes the snapshot and
				// rebuilds, so the rows match the chip's current slots.
				bool changed = false;
				for (int i = 0; i < 2 && !changed; i++)
					changed = (chip.modSlots[i] ?? "") != (_lastChipSlots[i] ?? "");
				if (changed)
				{
					for (int i = 0; i < 2; i++) _lastChipSlots[i] = chip.modSlots[i] ?? "";
					RebuildContent();
				}
			}
		}

		if (_panel.activeSelf)
		{
			// Open and OpenForServitor start the panel at zero height scale. It grows by 8 per
			// unscaled second, so a full open takes 0.125 s regardless of time scale.
			Vector3 scale = _panel.transform.localScale;
			if (scale.y < 1f) _panel.transform.localScale = new Vector3(scale.x, Mathf.MoveTowards(scale.y, 1f, Time.unscaledDeltaTime * 8f), scale.z);
		}

		// Every registered border, separator and accent image is set to this green each frame.
		Color blink = new Color(0f, 1f, 0.3f, 1f);
		foreach (Image img in _panelBlinks) if (img != null) img.color = blink;
		foreach (Image img in _contentBlinks) if (img != null) img.color = blink;

		foreach (var (label, eye, socketIdx) in _eyeLabels)
		{
			if (label == null || eye == null) continue;
			// Eye labels show the socket's condition as a percentage, or the no-battery text.
			ProstheticEye.Socket socket = eye.sockets[socketIdx];
			label.text = socket.HasBattery ? Percent(socket.condition) : ModLocale.T("ui.no_battery");
		}
		foreach (var (label, hookItem) in _armModLabels)
		{
			if (label == null || hookItem == null) continue;
			label.text = Percent(hookItem.condition);
		}
		RefreshModBatteryLabels(_steadyHandBatLabels, "augment_steadyhand");
		RefreshModBatteryLabels(_powergripBatLabels, "augment_powergrip");
		RefreshModBatteryLabels(_hackingBatLabels, "augment_hacking");
		RefreshModBatteryLabels(_powerstepsBatLabels, "augment_powersteps");
		RefreshModBatteryLabels(_treadmillBatLabels, "augment_treadmill");
		foreach (var (label, bio) in _bioBatLabels)
		{
			if (label == null || bio == null) continue;
			label.text = string.IsNullOrEmpty(bio.batteryType) ? ModLocale.T("ui.no_battery") : Percent(bio.condition);
		}
		foreach (var (label, torsoSlots, slotIdx) in _torsoEnergyLabels)
		{
			// Torso entries whose slot index is outside the opened range are skipped. Energy is
			// clamped to 0..1, and the text turns red-brown at zero.
			if (label == null || torsoSlots == null || slotIdx < 0 || slotIdx >= torsoSlots.opened) continue;
			float energy = Mathf.Clamp01(torsoSlots.energy[slotIdx]);
			label.text = Percent(energy);
			label.color = energy > 0f ? new Color(0f, 1f, 0.3f, 1f) : new Color(0.7f, 0.35f, 0.35f, 1f);
		}
		// Runs last so that its recharge text replaces the plain percentages written above.
		if (_servitorView) ApplyRechargeView();
	}

	/// <summary>
	/// True when the wound view, crafting panel or trade menu is active, or when a minigame is
	/// running.
	/// </summary>
	private static bool OtherMenuOpen(PlayerCamera pc)
	{
		if (pc.woundView != null && pc.woundView.activeSelf) return true;
		if (pc.craftingPanel != null && pc.craftingPanel.activeSelf) return true;
		if (pc.tradeMenu != null && pc.tradeMenu.activeSelf) return true;
		return MinigameBase.main != null && MinigameBase.main.currentMinigame != null;
	}

	/// <summary>
	/// Looks up the slot that holds modId on each limb; a missing mod and an empty battery type
	/// both show the no-battery text.
	/// </summary>
	private static void RefreshModBatteryLabels(List<(TextMeshProUGUI, ProstheticLimb)> labels, string modId)
	{
		foreach (var (label, pl) in labels)
		{
			if (label == null || pl == null) continue;
			int slot = pl.FindModSlot(modId);
			label.text = slot >= 0 && !string.IsNullOrEmpty(pl.GetModBatteryType(slot))
				? Percent(pl.GetModCondition(slot))
				: ModLocale.T("ui.no_battery");
		}
	}

	/// <summary>
	/// Shows the panel in a fixed region near the left edge for the servitor display. It rebuilds
	/// the content, saves and replaces the anchors, raises the sorting order, disables the
	/// raycaster so the panel takes no clicks, and starts the grow animation. Returns false when
	/// there is no instance, camera or canvas, or when the build fails.
	/// </summary>
	public static bool OpenForServitor()
	{
		CyberneticsUIController ui = _instance;
		PlayerCamera pc = PlayerCamera.main;
		if (ui == null || pc == null || pc.mainCanvas == null) return false;
		if (ui._panel == null && !ui.TryBuildPanel()) return false;

		ui._servitorView = true;
		ui.RebuildContent();
		RectTransform rect = RT(ui._panel);
		ui._servitorPrevMin = rect.anchorMin;
		ui._servitorPrevMax = rect.anchorMax;
		rect.anchorMin = new Vector2(0.012f, 0.115f);
		rect.anchorMax = new Vector2(0.245f, 0.98f);
		// Zero offsets make the panel fill its anchor rectangle exactly.
		rect.offsetMin = rect.offsetMax = Vector2.zero;
		Canvas canvas = ui._panel.GetComponent<Canvas>();
		if (canvas != null)
		{
			ui._servitorPrevSort = canvas.sortingOrder;
			canvas.sortingOrder = 25000;
		}
		GraphicRaycaster raycaster = ui._panel.GetComponent<GraphicRaycaster>();
		if (raycaster != null) raycaster.enabled = false;
		Vector3 scale = ui._panel.transform.localScale;
		ui._panel.transform.localScale = new Vector3(scale.x, 0f, scale.z);
		ui._panel.SetActive(true);
		AugmentInstallSound.PlayMenu();
		return true;
	}

	/// <summary>
	/// Undoes OpenForServitor: restores the saved anchors and sorting order, re-enables the
	/// raycaster, hides the panel and drops the recharge tint records. Does nothing unless the
	/// servitor view is active.
	/// </summary>
	public static void CloseForServitor()
	{
		CyberneticsUIController ui = _instance;
		if (ui == null || !ui._servitorView) return;
		ui._servitorView = false;
		if (ui._panel != null)
		{
			RectTransform rect = RT(ui._panel);
			rect.anchorMin = ui._servitorPrevMin;
			rect.anchorMax = ui._servitorPrevMax;
			rect.offsetMin = rect.offsetMax = Vector2.zero;
			Canvas canvas = ui._panel.GetComponent<Canvas>();
			if (canvas != null) canvas.sortingOrder = ui._servitorPrevSort;
			GraphicRaycaster raycaster = ui._panel.GetComponent<GraphicRaycaster>();
			if (raycaster != null) raycaster.enabled = true;
			ui._panel.SetActive(false);
		}
		ui._rechargeRowOrig.Clear();
		ui._rechargeWidened.Clear();
	}

	/// <summary>
	/// Servitor version of the label refresh: each entry reports whether it has a charge store and
	/// its fraction, and ShowRecharge rewrites the text and row tint. Eye sockets use HasBattery,
	/// hooks use the hook item's battery, bio slots need a battery type and a positive maximum, and
	/// opened torso slots always count as having a store.
	/// </summary>
	private void ApplyRechargeView()
	{
		foreach (var (label, eye, socketIdx) in _eyeLabels)
		{
			if (label == null || eye == null) continue;
			ProstheticEye.Socket socket = eye.sockets[socketIdx];
			ShowRecharge(label, socket.HasBattery, socket.condition);
		}
		foreach (var (label, hookItem) in _armModLabels)
		{
			if (label == null || hookItem == null) continue;
			ShowRecharge(label, hookItem.battery != null && hookItem.battery.hasBattery, hookItem.condition);
		}
		ModRecharge(_steadyHandBatLabels, "augment_steadyhand");
		ModRecharge(_powergripBatLabels, "augment_powergrip");
		ModRecharge(_hackingBatLabels, "augment_hacking");
		ModRecharge(_powerstepsBatLabels, "augment_powersteps");
		ModRecharge(_treadmillBatLabels, "augment_treadmill");
		foreach (var (label, bio) in _bioBatLabels)
		{
			if (label == null || bio == null) continue;
			ShowRecharge(label, !string.IsNullOrEmpty(bio.batteryType) && bio.batteryMax > 0f, bio.condition);
		}
		foreach (var (label, torsoSlots, slotIdx) in _torsoEnergyLabels)
		{
			if (label == null || torsoSlots == null || slotIdx < 0 || slotIdx >= torsoSlots.opened) continue;
			ShowRecharge(label, true, Mathf.Clamp01(torsoSlots.energy[slotIdx]));
		}
	}

	/// <summary>
	/// A limb mod counts as having a store only when its slot exists and has a battery type and a
	/// positive maximum; otherwise the fraction passed is 0.
	/// </summary>
	private void ModRecharge(List<(TextMeshProUGUI, ProstheticLimb)> labels, string modId)
	{
		foreach (var (label, pl) in labels)
		{
			if (label == null || pl == null) continue;
			int slot = pl.FindModSlot(modId);
			bool hasStore = slot >= 0 && !string.IsNullOrEmpty(pl.GetModBatteryType(slot)) && pl.GetModBatteryMax(slot) > 0f;
			ShowRecharge(label, hasStore, hasStore ? pl.GetModCondition(slot) : 0f);
		}
	}

	/// <summary>
	/// A store below 0.999 counts as recharging: a fraction of 0.42 shows "42% -&gt; 100%" in
	/// auto-sized 6 to 8 point text, while 0.9995 counts as full. Text is only rewritten while
	/// recharging, so a full store keeps the percentage Update wrote. The row is tinted ColRecharge
	/// while recharging and otherwise reset to its recorded colour.
	/// </summary>
	private void ShowRecharge(TextMeshProUGUI txt, bool hasStore, float frac)
	{
		bool recharging = hasStore && frac < 0.999f;
		Image row = RowOf(txt.transform, out RectTransform box);
		if (recharging)
		{
			txt.text = string.Format("{0:0}% -> 100%", frac * 100f);
			txt.enableWordWrapping = false;
			txt.enableAutoSizing = true;
			txt.fontSizeMin = 6f;
			txt.fontSizeMax = 8f;
			// The box grows to the left because PlaceRight pivots it on its right edge; the
			// HashSet keeps later frames from adding RechargeWiden again.
			if (box != null && _rechargeWidened.Add(box)) box.sizeDelta = new Vector2(box.sizeDelta.x + RechargeWiden, box.sizeDelta.y);
		}
		if (row == null) return;
		// The first colour seen is stored before any tint is applied, so later frames can restore
		// it.
		if (!_rechargeRowOrig.ContainsKey(row)) _rechargeRowOrig[row] = row.color;
		row.color = recharging ? ColRecharge : _rechargeRowOrig[row];
	}

	/// <summary>
	/// Walks up from t to the direct child of _content, which is the row, and returns the row's
	/// Image; box is the row child the walk came through. For a charge label under PctInner,
	/// PctBorder and PctBg, this yields the row and PctBg. Returns null when t is not under
	/// _content.
	/// </summary>
	private Image RowOf(Transform t, out RectTransform box)
	{
		Transform below = null;
		while (t != null && t.parent != _content.transform)
		{
			below = t;
			t = t.parent;
		}
		box = below as RectTransform;
		return t != null ? t.GetComponent<Image>() : null;
	}

	/// <summary>
	/// Rebuilds before showing and takes a snapshot of the chip slots, so Update does not see a
	/// change right away and rebuild again.
	/// </summary>
	private void Open(PlayerCamera pc)
	{
		RebuildContent();
		BrainChip chip = pc.body?.GetComponent<BrainChip>();
		for (int i = 0; i < 2; i++) _lastChipSlots[i] = chip?.modSlots[i] ?? "";
		Vector3 scale = _panel.transform.localScale;
		_panel.transform.localScale = new Vector3(scale.x, 0f, scale.z);
		_panel.SetActive(true);
		pc.radialOpen = true;
		AugmentInstallSound.PlayMenu();
	}

	/// <summary>
	/// Only hides the panel; the content and registries stay until the next rebuild.
	/// </summary>
	private void Close(PlayerCamera pc)
	{
		_panel.SetActive(false);
		pc.radialOpen = false;
		pc.PlayUISound(PlayerCamera.UISoundType.Close, 1f);
	}

	/// <summary>
	/// Closes the panel from outside the controller; does nothing when the panel is absent or
	/// already hidden.
	/// </summary>
	public void ForceClose(PlayerCamera pc)
	{
		if (_panel != null && _panel.activeSelf) Close(pc);
	}

	/// <summary>
	/// Creates the panel under the main canvas: a full-height border image 30% wide, a background
	/// inset by 2 pixels, a header 8 from the top, a separator at 36, and an empty content
	/// container that starts HeaderArea below the top. The panel gets its own Canvas with override
	/// sorting at order 1000, so its draw order is set apart from the parent canvas, plus a
	/// GraphicRaycaster for its buttons.
	/// </summary>
	private void BuildPanel()
	{
		_panelBlinks.Clear();
		Transform canvas = PlayerCamera.main.mainCanvas.transform;
		_panel = Img("CyberPanel", canvas, ColBorder);
		_panelBlinks.Add(_panel.GetComponent<Image>());
		RectTransform panelRect = RT(_panel);
		panelRect.anchorMin = Vector2.zero;
		panelRect.anchorMax = new Vector2(0.3f, 1f);
		panelRect.offsetMin = panelRect.offsetMax = Vector2.zero;
		Canvas panelCanvas = _panel.AddComponent<Canvas>();
		panelCanvas.overrideSorting = true;
		panelCanvas.sortingOrder = 1000;
		_panel.AddComponent<GraphicRaycaster>();

		Stretch(Img("CyberBg", _panel.transform, ColPanel), 2f);

		TextMeshProUGUI header = Txt(ModLocale.T("ui.aug_interface"), _panel.transform, ColHeader, 13f, FontStyles.Bold);
		header.alignment = TextAlignmentOptions.MidlineLeft;
		PlaceTopDown(header.gameObject, 8f, 20f, 12f);

		GameObject separator = Img("Sep0", _panel.transform, ColSep);
		_panelBlinks.Add(separator.GetComponent<Image>());
		PlaceTopDown(separator, 36f, 1f, 0f);

		_content = new GameObject("CyberContent", typeof(RectTransform));
		_content.transform.SetParent(_panel.transform, false);
		RectTransform contentRect = RT(_content);
		contentRect.anchorMin = new Vector2(0f, 1f);
		contentRect.anchorMax = new Vector2(1f, 1f);
		contentRect.pivot = new Vector2(0.5f, 1f);
		contentRect.anchoredPosition = new Vector2(0f, -HeaderArea);
		contentRect.sizeDelta = Vector2.zero;
		// Built hidden; Open or OpenForServitor shows it.
		_panel.SetActive(false);
	}

	/// <summary>
	/// Throws away every row and registry and lays the content out again from the current body,
	/// from top to bottom: brain chip, head (eye sockets and copper jaw), moddable arms, moddable
	/// legs, bio augment slots on non-prosthetic limbs, then the torso. Each Add method takes the
	/// current y offset and returns the next one.
	/// </summary>
	public void RebuildContent()
	{
		// Unity's Destroy takes effect at the end of the frame, so the old rows remain until then;
		// the registries are cleared at once so no lookup reaches them.
		foreach (Transform child in _content.transform) Destroy(child.gameObject);
		_slotHandlers.Clear();
		_steadyBatHandlers.Clear();
		_powergripBatHandlers.Clear();
		_hackingBatHandlers.Clear();
		_powerstepsBatHandlers.Clear();
		_treadmillBatHandlers.Clear();
		_hookBatHandlers.Clear();
		_contentBlinks.Clear();
		_eyeLabels.Clear();
		_armModLabels.Clear();
		_steadyHandBatLabels.Clear();
		_powergripBatLabels.Clear();
		_hackingBatLabels.Clear();
		_powerstepsBatLabels.Clear();
		_treadmillBatLabels.Clear();
		_bioSlotHandlers.Clear();
		_bioBatHandlers.Clear();
		_bioBatLabels.Clear();
		_torsoSlotHandlers.Clear();
		_torsoEnergyLabels.Clear();
		_rechargeRowOrig.Clear();
		_rechargeWidened.Clear();

		PlayerCamera pc = PlayerCamera.main;
		// With no body, the content stays empty and keeps its previous height.
		if (pc?.body == null) return;
		Body body = pc.body;
		float y = 0f;

		// A BrainChip component is added when the body has none, so the chip section always has
		// slot data.
		BrainChip chip = body.GetComponent<BrainChip>() ?? body.gameObject.AddComponent<BrainChip>();
		// An installed relic chip is shown as a pinned, locked row above the chip slots.
		y = AddSection(y, ModLocale.T("ui.section_brain_chip"), chip.modSlots, body, chip.relicInstalled ? "relic_brainchip" : null);

		// limbs[0] is treated as the head.
		Limb head = body.limbs != null && body.limbs.Length > 0 ? body.limbs[0] : null;
		if (head != null)
		{
			ProstheticEye eye = head.GetComponent<ProstheticEye>();
			if (eye != null && eye.SocketsInstalled > 0) y = AddEyeSection(y, eye);
			ProstheticLimb jaw = head.GetComponent<ProstheticLimb>();
			if (jaw != null && jaw.kindId == "copper") y = AddSection(y, ModLocale.T("ui.section_copper_jaw"), jaw.modSlots, body, null);
		}

		// Without a limbs array, only the chip section exists.
		if (body.limbs == null)
		{
			RT(_content).sizeDelta = new Vector2(0f, y);
			return;
		}

		GrapplingHookArm hooks = body.GetComponent<GrapplingHookArm>();
		foreach (Limb limb in body.limbs)
		{
			if (limb == null || !limb.isArm) continue;
			ProstheticLimb pl = limb.GetComponent<ProstheticLimb>();
			if (!IsModdableRoot(pl, limb)) continue;
			// The grappling hook component is passed only for arms it has a hook for, so only
			// those arms get a hook battery row.
			y = AddArmModSlotSection(y, limb, pl, body, hooks != null && hooks.HasHookFor(limb) ? hooks : null);
		}
		foreach (Limb limb in body.limbs)
		{
			if (limb == null || !limb.isLegLimb) continue;
			ProstheticLimb pl = limb.GetComponent<ProstheticLimb>();
			if (!IsModdableRoot(pl, limb)) continue;
			y = AddArmModSlotSection(y, limb, pl, body, null);
		}
		foreach (Limb limb in body.limbs)
		{
			// Bio augment sections are shown only for limbs that have no ProstheticLimb component.
			if (limb == null || limb.GetComponent<ProstheticLimb>() != null) continue;
			BioAugmentSlot bio = limb.GetComponent<BioAugmentSlot>();
			if (bio == null) continue;
			y = AddBioAugmentSection(y, limb, bio, body);
		}
		Limb torso = body.LimbByName("UpTorso");
		TorsoAugmentSlots torsoSlots = torso != null ? torso.GetComponent<TorsoAugmentSlots>() : null;
		// The torso section appears only when at least one torso slot is opened and the upper
		// torso is not prosthetic.
		if (torso != null && torsoSlots != null && torsoSlots.opened > 0 && torso.GetComponent<ProstheticLimb>() == null)
			y = AddTorsoAugmentSection(y, torso, torsoSlots, body);

		RT(_content).sizeDelta = new Vector2(0f, y);
	}

	/// <summary>
	/// A limb qualifies only if it is the ProstheticLimb's rootLimb and the kindId is scrap or
	/// titanium.
	/// </summary>
	private static bool IsModdableRoot(ProstheticLimb pl, Limb limb)
	{
		return pl != null && pl.rootLimb == limb && (pl.kindId == "scrap" || pl.kindId == "titanium");
	}

	/// <summary>
	/// Lays out a header, an optional pinned locked row and one row per slot, then returns the y
	/// after a divider. With two slots and no pin: the header ends at 20, slot 0 plus a 3-pixel gap
	/// at 45, slot 1 at 67, the divider sits at 75 and 81 is returned. With a pin, the rows shift
	/// down by 27 and 108 is returned.
	/// </summary>
	private float AddSection(float yTop, string label, string[] slots, Body body, string pinnedId = null)
	{
		AddSectionHeader(label, yTop);
		yTop += 20f;
		if (!string.IsNullOrEmpty(pinnedId))
		{
			AddLockedRow(_content.transform, pinnedId, yTop, 12f, 22f);
			yTop += 27f;
		}
		for (int i = 0; i < slots.Length; i++)
		{
			AddSlotRow(_content.transform, slots, i, body, yTop, 12f, 22f);
			yTop += 22f + (i < slots.Length - 1 ? 3f : 0f);
		}
		return AddDivider("Div", yTop + 8f);
	}

	/// <summary>
	/// Read-only row with a name and a locked tag, and no eject button or drop handler.
	/// </summary>
	private void AddLockedRow(Transform parent, string modId, float yTop, float padX, float rowH)
	{
		GameObject row = AddRow(parent, "LockedRow", "Accent", yTop, rowH, padX, true, false);
		AddRowText(row, DisplayName(modId), Color.white, 9f, FontStyles.Normal, new Vector2(8f, 1f), new Vector2(-50f, -1f));
		AddLockedTag(row);
	}

	/// <summary>
	/// Slot row for the chip and the jaw. An empty slot gets a ModSlotDropHandler that holds the
	/// whole slots array and the index but no limb, which is how InstallNeuromod tells these rows
	/// apart from limb rows. A filled slot shows the display name and an eject button.
	/// </summary>
	private void AddSlotRow(Transform parent, string[] slots, int idx, Body body, float yTop, float padX, float rowH)
	{
		string modId = slots[idx];
		bool filled = !string.IsNullOrEmpty(modId);
		GameObject row = AddRow(parent, "SlotRow" + idx, "Accent", yTop, rowH, padX, filled, false);
		if (!filled)
		{
			AddEmptyHint(row, "ui.slot_empty");
			ModSlotDropHandler handler = row.AddComponent<ModSlotDropHandler>();
			handler.slots = slots;
			handler.idx = idx;
			_slotHandlers.Add(handler);
			return;
		}

		string title = DisplayName(modId);
		// These two neuromods show their remaining uses out of 3; the Sandivistian count is 0 when
		// the body has no watcher.
		if (modId == "neuromod_sandivistian")
			title += string.Format("  [{0}/3]", body.GetComponent<SandivistianWatcher>()?.UsesRemaining ?? 0);
		else if (modId == "neuromod_sonicscreamer")
			title += string.Format("  [{0}/3]", SonicScreamerMod.GetUses(body));
		AddRowText(row, title, Color.white, 9f, FontStyles.Normal, new Vector2(8f, 1f), new Vector2(-48f, -1f));

		// The eject callback receives the id shown at build time rather than reading the array
		// again.
		string capturedMod = modId;
		AddEjectButton(row, "EjectBorder", "EjectBg", () => EjectChipMod(body, slots, idx, capturedMod));
	}

	/// <summary>
	/// Ejects a chip mod. It refuses with an alert while the Sandivistian watcher is active, or
	/// while an installed adrenaline surge, Sandivistian or lock-in neuromod is cooling down; these
	/// checks look at the whole chip, not only the slot being ejected. After the slot is cleared,
	/// the first Registry entry with a matching id decides what follows.
	/// </summary>
	private void EjectChipMod(Body body, string[] slots, int idx, string modId)
	{
		if (modId == "neuromod_sandivistian")
		{
			SandivistianWatcher watcher = body.GetComponent<SandivistianWatcher>();
			if (watcher != null && watcher.IsActive)
			{
				PlayerCamera.main?.DoAlert(ModLocale.T("alert.deactivate_sandivistian_first"), false);
				return;
			}
		}
		BrainChip chip = body.GetComponent<BrainChip>();
		if (chip != null && chip.HasMod("neuromod_adrenalinesurge") && !ChipCooldown.IsReady("neuromod_adrenalinesurge"))
		{
			PlayerCamera.main?.DoAlert(ModLocale.T("alert.balance_neuromod_is_cooling_down"), false);
			return;
		}
		if (chip != null && chip.HasMod("neuromod_sandivistian") && !ChipCooldown.IsReady("neuromod_sandivistian"))
		{
			PlayerCamera.main?.DoAlert(ModLocale.T("alert.sandivistian_is_cooling_down"), false);
			return;
		}
		if (chip != null && chip.HasMod("neuromod_lockin") && !ChipCooldown.IsReady("neuromod_lockin"))
		{
			PlayerCamera.main?.DoAlert(ModLocale.T("alert.lockin_neuromod_is_cooling_down"), false);
			return;
		}

		// The slot is cleared before any side effect, so it is already empty when onEject runs.
		slots[idx] = "";
		bool safeRemove = false;
		Action<Body> onEject = null;
		foreach (CyberneticsHotbar.SlotDef def in CyberneticsHotbar.Registry)
		{
			if (def.id != modId) continue;
			safeRemove = def.safeRemove;
			onEject = def.onEject;
			break;
		}

		// With safeRemove set, the mod comes back as an item: a Gallanix client asks through
		// SendChipEjectDrop, and otherwise an item is spawned at the body and picked up
		// automatically. Without the flag, onEject runs alone if one is registered; if not,
		// RouteBodyFx is called and the body vomits.
		if (safeRemove)
		{
			if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient())
			{
				GallanixMPBridge.SendChipEjectDrop(body, modId, 1f);
			}
			else
			{
				GameObject dropped = ProstheticsSpawn.Create(modId, body.transform.position, 0f);
				if (dropped != null)
				{
					Item droppedItem = dropped.GetComponent<Item>();
					if (droppedItem != null) body.AutoPickUpItem(droppedItem);
				}
			}
			onEject?.Invoke(body);
		}
		else if (onEject != null)
		{
			onEject(body);
		}
		else
		{
			GallanixMPBridge.RouteBodyFx(body, 1);
			body.vomiter?.Vomit();
		}
		// The new chip state is sent through GallanixMPBridge after every eject that gets this
		// far, when GallanixEnabled is set.
		if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendChipState(body);
		RebuildContent();
	}

	/// <summary>
	/// Adds one row with a charge box per installed socket, 25 pixels per row, and removes the last
	/// 3-pixel gap. Two installed sockets give 20, 45 and 70, then 67, with the divider at 75 and
	/// 81 returned. With no installed socket, 22 is still reserved and 56 is returned.
	/// </summary>
	private float AddEyeSection(float yTop, ProstheticEye eye)
	{
		AddSectionHeader(ModLocale.T("ui.section_eye_sockets"), yTop);
		yTop += 20f;
		bool anyRow = false;
		for (int i = 0; i < eye.sockets.Length; i++)
		{
			ProstheticEye.Socket socket = eye.sockets[i];
			if (!socket.installed) continue;
			string charge = socket.HasBattery ? Percent(socket.condition) : ModLocale.T("ui.no_battery");

			GameObject row = AddRow(_content.transform, "EyeRow" + i, "Accent", yTop, 22f, 12f, true, false);
			AddRowText(row, ModLocale.T("ui.prosthetic_eye"), Color.white, 9f, FontStyles.Normal, new Vector2(8f, 1f), new Vector2(-56f, -1f));

			GameObject energyBg = Img("EnergyBg", row.transform, new Color(0f, 0.1f, 0f, 1f));
			PlaceRight(energyBg, -2f, 52f);
			GameObject energyBorder = Img("EnergyBorder", energyBg.transform, ColBorder);
			_contentBlinks.Add(energyBorder.GetComponent<Image>());
			Stretch(energyBorder, 0f);
			GameObject energyInner = Img("EnergyInner", energyBorder.transform, new Color(0f, 0.06f, 0f, 1f));
			Stretch(energyInner, 1f);
			TextMeshProUGUI label = Txt(charge, energyInner.transform, ColBorder, 8f, FontStyles.Bold);
			label.color = new Color(0f, 1f, 0.3f, 1f);
			label.alignment = TextAlignmentOptions.Center;
			Stretch(label.gameObject, 0f);
			_eyeLabels.Add((label, eye, i));

			yTop += 25f;
			anyRow = true;
		}
		yTop += anyRow ? -3f : 22f;
		return AddDivider("EyeDiv", yTop + 8f);
	}

	/// <summary>
	/// Entry point for an item dragged onto the panel; each attempt checks the rows under the
	/// mouse, and the first success ends the call. Battery-tagged items try limb mod, bio and hook
	/// battery rows in that order, and a battery that finds no row falls through to the id checks
	/// below. A hook, a torso augment or a limb mod then takes its own path, with limb mods trying
	/// an empty bio slot first; anything else goes to InstallNeuromod.
	/// </summary>
	public static void TryDropInstall(Item item, PlayerCamera pc)
	{
		if (_instance == null || item == null || item.gameObject == null) return;

		if (item.Stats != null && item.Stats.HasTag("battery"))
		{
			// Each call pairs a handler list with the mod id it feeds and the ProstheticLimb
			// insert method for that mod.
			if (TryInsertModBattery(_instance._steadyBatHandlers, "augment_steadyhand", item, pc, h => (h.pl, h.armLimb, h.body), (pl, it) => pl.InsertSteadyHandBattery(it))) return;
			if (TryInsertModBattery(_instance._powergripBatHandlers, "augment_powergrip", item, pc, h => (h.pl, h.armLimb, h.body), (pl, it) => pl.InsertPowergripBattery(it))) return;
			if (TryInsertModBattery(_instance._hackingBatHandlers, "augment_hacking", item, pc, h => (h.pl, h.armLimb, h.body), (pl, it) => pl.InsertHackingBattery(it))) return;
			if (TryInsertModBattery(_instance._powerstepsBatHandlers, "augment_powersteps", item, pc, h => (h.pl, h.armLimb, h.body), (pl, it) => pl.InsertPowerstepsBattery(it))) return;
			if (TryInsertModBattery(_instance._treadmillBatHandlers, "augment_treadmill", item, pc, h => (h.pl, h.armLimb, h.body), (pl, it) => pl.InsertTreadmillBattery(it))) return;
			if (TryInsertBioBattery(item, pc)) return;
			if (TryInsertHookBattery(item, pc)) return;
		}

		if (item.id == "grapplinghook")
		{
			InstallGrapplingHook(item, pc);
			return;
		}
		if (TorsoAugmentRegistry.IsTorsoAugment(item.id))
		{
			InstallTorsoAugment(item, pc);
			return;
		}

		bool limbMod = item.id == "augment_steadyhand" || item.id == "augment_powergrip" || item.id == "augment_hacking"
			|| item.id == "augment_powersteps" || item.id == "augment_treadmill";
		if (limbMod)
		{
			bool installedOnBio = TryInstallBioAugment(item, pc, bio =>
			{
				// The alert text is built after the install, so it reflects whether the bio slot
				// then has a battery.
				string name = DisplayName(item.id);
				return !string.IsNullOrEmpty(bio.batteryType)
					? ModLocale.F("alert.x_attached", new object[] { name })
					: ModLocale.F("alert.x_attached_nobattery", new object[] { name });
			});
			if (installedOnBio) return;
		}

		// The legMod argument sends powersteps and treadmill to leg rows and the other mods to arm
		// rows; powergrip applies two overlays.
		switch (item.id)
		{
			case "augment_steadyhand":
				InstallLimbMod(item, pc, "augment_steadyhand", false, SteadyHandArmOverlay.Apply, "alert.steadyhand_attached");
				break;
			case "augment_powergrip":
				InstallLimbMod(item, pc, "augment_powergrip", false, limb =>
				{
					PowergripArmOverlay.Apply(limb);
					PowergripDownArmOverlay.Apply(limb);
				}, "alert.powergrip_attached");
				break;
			case "augment_hacking":
				InstallLimbMod(item, pc, "augment_hacking", false, HackingArmOverlay.Apply, "alert.hacking_attached");
				break;
			case "augment_powersteps":
				InstallLimbMod(item, pc, "augment_powersteps", true, PowerstepsThighOverlay.Apply, "alert.powersteps_attached");
				break;
			case "augment_treadmill":
				InstallLimbMod(item, pc, "augment_treadmill", true, TreadmillThighOverlay.Apply, "alert.treadmill_attached");
				break;
			default:
				InstallNeuromod(item, pc);
				break;
		}
	}

	/// <summary>
	/// Tests the handler's RectTransform against the current mouse position in screen space.
	/// </summary>
	private static bool IsUnderMouse(Component handler)
	{
		RectTransform rect = handler.GetComponent<RectTransform>();
		return rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition);
	}

	/// <summary>
	/// Sends the slot's condition and battery data for one limb mod, always with the flag true; an
	/// unknown id sends nothing.
	/// </summary>
	private static void SendModState(string modId, Body body, int limbIdx, float condition, string batteryType, float batteryMax)
	{
		switch (modId)
		{
			case "augment_steadyhand":
				GallanixMPBridge.SendHandMod(body, limbIdx, true, condition, batteryType, batteryMax);
				break;
			case "augment_powergrip":
				GallanixMPBridge.SendFwMod(body, limbIdx, true, condition, batteryType, batteryMax);
				break;
			case "augment_hacking":
				GallanixMPBridge.SendHkMod(body, limbIdx, true, condition, batteryType, batteryMax);
				break;
			case "augment_powersteps":
				GallanixMPBridge.SendPsMod(body, limbIdx, true, condition, batteryType, batteryMax);
				break;
			case "augment_treadmill":
				GallanixMPBridge.SendTmMod(body, limbIdx, true, condition, batteryType, batteryMax);
				break;
		}
	}

	/// <summary>
	/// Generic battery insert for one limb mod kind: target extracts the ProstheticLimb, limb and
	/// body from a handler. A handler is skipped when its limb lacks the mod, already has a battery
	/// type, is not under the mouse, or when insert refuses the item. On success it clears the
	/// drag, syncs the slot, shows an alert and rebuilds.
	/// </summary>
	private static bool TryInsertModBattery<THandler>(List<THandler> handlers, string modId, Item item, PlayerCamera pc,
		Func<THandler, (ProstheticLimb pl, Limb armLimb, Body body)> target, Func<ProstheticLimb, Item, bool> insert) where THandler : Component
	{
		foreach (THandler handler in handlers)
		{
			if (handler == null) continue;
			var (pl, armLimb, body) = target(handler);
			if (pl == null) continue;
			int slot = pl.FindModSlot(modId);
			if (slot < 0 || !string.IsNullOrEmpty(pl.GetModBatteryType(slot))) continue;
			if (!IsUnderMouse(handler)) continue;
			if (!insert(pl, item)) continue;

			AugmentInstallSound.Play();
			if (pc.dragItem == item) pc.dragItem = null;
			if (ProstheticsPlugin.GallanixEnabled && body?.limbs != null)
			{
				int limbIdx = Array.IndexOf(body.limbs, armLimb);
				if (limbIdx >= 0) SendModState(modId, body, limbIdx, pl.GetModCondition(slot), pl.GetModBatteryType(slot), pl.GetModBatteryMax(slot));
			}
			PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_installed"), false);
			// Returning right after the rebuild matters: RebuildContent clears the list this
			// foreach is enumerating, and continuing would throw InvalidOperationException.
			_instance.RebuildContent();
			return true;
		}
		return false;
	}

	/// <summary>
	/// A bio battery only goes into a slot that already holds an augment and has no battery type;
	/// this path sends nothing through GallanixMPBridge itself.
	/// </summary>
	private static bool TryInsertBioBattery(Item item, PlayerCamera pc)
	{
		foreach (BioAugmentBatteryDropHandler handler in _instance._bioBatHandlers)
		{
			if (handler == null || handler.bio == null || handler.rootArm == null) continue;
			if (!handler.bio.HasAnyAugment()) continue;
			if (!string.IsNullOrEmpty(handler.bio.batteryType)) continue;
			if (!IsUnderMouse(handler)) continue;
			if (!BioAugmentOps.InsertBattery(handler.bio, handler.rootArm, handler.body, item)) continue;

			AugmentInstallSound.Play();
			if (pc.dragItem == item) pc.dragItem = null;
			PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_installed"), false);
			_instance.RebuildContent();
			return true;
		}
		return false;
	}

	/// <summary>
	/// After a hook battery is inserted, the hook's condition and its slot's battery data are sent;
	/// a limb without a grapplinghook slot sends an empty type and a zero maximum.
	/// </summary>
	private static bool TryInsertHookBattery(Item item, PlayerCamera pc)
	{
		foreach (HookBatteryDropHandler handler in _instance._hookBatHandlers)
		{
			if (handler == null || handler.gha == null || handler.armLimb == null) continue;
			if (!IsUnderMouse(handler)) continue;
			if (!handler.gha.InsertBatteryForLimb(handler.armLimb, item)) continue;

			AugmentInstallSound.Play();
			if (pc.dragItem == item) pc.dragItem = null;
			ProstheticLimb pl = handler.armLimb.GetComponent<ProstheticLimb>();
			if (ProstheticsPlugin.GallanixEnabled && handler.body?.limbs != null && pl != null)
			{
				int limbIdx = Array.IndexOf(handler.body.limbs, handler.armLimb);
				if (limbIdx >= 0)
				{
					int slot = pl.FindModSlot("grapplinghook");
					string batteryType = slot < 0 ? "" : pl.GetModBatteryType(slot) ?? "";
					float batteryMax = slot >= 0 ? pl.GetModBatteryMax(slot) : 0f;
					GallanixMPBridge.SendHookCondition(handler.body, limbIdx, pl.ConditionFor("grapplinghook"), batteryType, batteryMax);
				}
			}
			PlayerCamera.main?.DoAlert(ModLocale.T("alert.battery_installed"), false);
			_instance.RebuildContent();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Tries the empty bio slots under the mouse; the alert callback builds its text from the slot
	/// once the install has succeeded. Used for the hook and for the five limb mods.
	/// </summary>
	private static bool TryInstallBioAugment(Item item, PlayerCamera pc, Func<BioAugmentSlot, string> alert)
	{
		foreach (BioAugmentSlotDropHandler handler in _instance._bioSlotHandlers)
		{
			if (handler == null || handler.bio == null || handler.rootArm == null) continue;
			if (handler.bio.HasAnyAugment()) continue;
			if (!IsUnderMouse(handler)) continue;
			if (!BioAugmentOps.InstallAugment(handler.bio, handler.rootArm, handler.body, item)) continue;

			if (pc.dragItem == item) pc.dragItem = null;
			PlayerCamera.main?.DoAlert(alert(handler.bio), false);
			_instance.RebuildContent();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Installs a hook into an empty arm slot under the mouse, after first offering it to a bio
	/// slot. If the limb chain already has a hook, an alert is shown and the drop stops there. The
	/// log lines trace each handler that is considered.
	/// </summary>
	private static void InstallGrapplingHook(Item item, PlayerCamera pc)
	{
		bool installedOnBio = TryInstallBioAugment(item, pc, bio =>
			ModLocale.T(!string.IsNullOrEmpty(bio.batteryType) ? "alert.hook_attached" : "alert.hook_attached_nobattery"));
		if (installedOnBio) return;

		ProstheticsPlugin.Log.LogInfo(string.Format("[GH CyberUI] TryDropInstall: handlers={0}", _instance._slotHandlers.Count));
		foreach (ModSlotDropHandler handler in _instance._slotHandlers)
		{
			if (handler == null) continue;
			ProstheticsPlugin.Log.LogInfo(string.Format("[GH CyberUI] handler armLimb={0} body={1} slotFilled={2}",
				handler.armLimb?.name ?? "null", handler.body != null, !string.IsNullOrEmpty(handler.slots[handler.idx])));
			if (handler.armLimb == null || handler.body == null || !string.IsNullOrEmpty(handler.slots[handler.idx])) continue;
			if (!handler.armLimb.isArm) continue;

			RectTransform rect = handler.GetComponent<RectTransform>();
			bool mouseOver = rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition);
			ProstheticsPlugin.Log.LogInfo(string.Format("[GH CyberUI] rt={0} mouseOver={1}", rect != null, mouseOver));
			if (rect == null || !mouseOver) continue;

			if (LimbChainUtil.ChainHasAugment(handler.armLimb, "grapplinghook"))
			{
				PlayerCamera.main?.DoAlert(ModLocale.T("alert.already_installed_on_this_limb"), false);
				return;
			}
			handler.slots[handler.idx] = "grapplinghook";
			AugmentInstallSound.Play();
			if (pc.dragItem == item) pc.dragItem = null;

			// Battery data is read from the item before hooks.Init is called, and is sent together
			// with condition 1.
			string batteryType = item.battery != null ? item.battery.batteryType ?? "" : "";
			float batteryMax = item.battery != null ? item.battery.maxCharge : 0f;
			// A GrapplingHookArm is added to the body on the first install.
			GrapplingHookArm hooks = handler.body.GetComponent<GrapplingHookArm>() ?? handler.body.gameObject.AddComponent<GrapplingHookArm>();
			hooks.Init(item, handler.armLimb);
			if (ProstheticsPlugin.GallanixEnabled)
			{
				int limbIdx = Array.IndexOf(handler.body.limbs, handler.armLimb);
				if (limbIdx >= 0) GallanixMPBridge.SendHookMod(handler.body, limbIdx, true, 1f, batteryType, batteryMax);
				GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
			}
			_instance.RebuildContent();
			return;
		}
	}

	/// <summary>
	/// Passes the item to TorsoAugmentOps for the first torso row under the mouse; a refusal moves
	/// on to the next row, and a drop over no row does nothing.
	/// </summary>
	private static void InstallTorsoAugment(Item item, PlayerCamera pc)
	{
		foreach (TorsoAugmentSlotDropHandler handler in _instance._torsoSlotHandlers)
		{
			if (handler == null || handler.body == null) continue;
			if (!IsUnderMouse(handler)) continue;
			if (!TorsoAugmentOps.InstallAugment(handler.body, item)) continue;

			if (pc.dragItem == item) pc.dragItem = null;
			_instance.RebuildContent();
			return;
		}
	}

	/// <summary>
	/// Installs one of the five limb mods into the empty arm or leg row under the mouse. The row's
	/// index is also the mod slot index on the ProstheticLimb, whose battery type, maximum and
	/// clamped condition are copied from the item's BatteryItem, or reset to empty and zero without
	/// one. The alert key alert.hacking_attached becomes alert.hacking_attached_nobattery when no
	/// battery type was stored.
	/// </summary>
	private static void InstallLimbMod(Item item, PlayerCamera pc, string modId, bool legMod, Action<Limb> applyOverlay, string alertKey)
	{
		foreach (ModSlotDropHandler handler in _instance._slotHandlers)
		{
			if (handler == null) continue;
			if (handler.armLimb == null || handler.body == null || !string.IsNullOrEmpty(handler.slots[handler.idx])) continue;
			if (legMod ? !handler.armLimb.isLegLimb : !handler.armLimb.isArm) continue;
			if (!IsUnderMouse(handler)) continue;

			if (LimbChainUtil.ChainHasAugment(handler.armLimb, modId))
			{
				PlayerCamera.main?.DoAlert(ModLocale.T("alert.already_installed_on_this_limb"), false);
				return;
			}
			handler.slots[handler.idx] = modId;
			applyOverlay(handler.armLimb);

			ProstheticLimb pl = handler.armLimb.GetComponent<ProstheticLimb>();
			int slot = handler.idx;
			if (pl != null)
			{
				BatteryItem battery = item.GetComponent<BatteryItem>();
				if (battery != null && battery.hasBattery)
				{
					pl.SetModBatteryType(slot, battery.batteryType);
					pl.SetModBatteryMax(slot, battery.maxCharge);
					pl.SetModCondition(slot, Mathf.Clamp01(item.condition));
				}
				else
				{
					pl.SetModBatteryType(slot, "");
					pl.SetModBatteryMax(slot, 0f);
					pl.SetModCondition(slot, 0f);
				}
			}

			AugmentInstallSound.Play();
			if (pc.dragItem == item) pc.dragItem = null;
			if (ProstheticsPlugin.GallanixEnabled)
			{
				int limbIdx = Array.IndexOf(handler.body.limbs, handler.armLimb);
				if (limbIdx >= 0)
					SendModState(modId, handler.body, limbIdx,
						pl != null ? pl.GetModCondition(slot) : 0f,
						pl != null ? pl.GetModBatteryType(slot) : "",
						pl != null ? pl.GetModBatteryMax(slot) : 0f);
				GallanixMPBridge.SendDestroyItemAndUnregisterLocal(item);
			}

			// The powergrip item is parked on the limb rather than destroyed; every other mod item
			// is destroyed after its state has been copied.
			if (modId == "augment_powergrip")
			{
				if (pl != null) ProstheticItemBlockPatch.ParkAugmentItem(pl, slot, item, handler.armLimb);
			}
			else
			{
				Destroy(item.gameObject);
			}

			bool hasBattery = pl != null && !string.IsNullOrEmpty(pl.GetModBatteryType(slot));
			PlayerCamera.main?.DoAlert(ModLocale.T(hasBattery ? alertKey : alertKey + "_nobattery"), false);
			_instance.RebuildContent();
			return;
		}
	}

	/// <summary>
	/// Installs a neuromod into an empty chip or jaw row, meaning a slot handler with no limb,
	/// under the mouse. Items not tagged neuromod in Item.GlobalItems are ignored, the Sandivistian
	/// chip is refused with an alert when GallanixEnabled is set, and a mod already present in any
	/// handler's slot array is ignored without a message.
	/// </summary>
	private static void InstallNeuromod(Item item, PlayerCamera pc)
	{
		if (!Item.GlobalItems.TryGetValue(item.id, out ItemInfo info) || !info.HasTag("neuromod")) return;
		if (ProstheticsPlugin.GallanixEnabled && item.id == "neuromod_sandivistian")
		{
			PlayerCamera.main?.DoAlert(ModLocale.T("alert.steve_jobs_says_no_to_slow"), false);
			return;
		}

		// Each handler holds its whole slots array, so this scan also sees the filled slots next
		// to the empty rows.
		foreach (ModSlotDropHandler handler in _instance._slotHandlers)
		{
			if (handler == null) continue;
			foreach (string installed in handler.slots)
				if (installed == item.id) return;
		}

		foreach (ModSlotDropHandler handler in _instance._slotHandlers)
		{
			if (handler == null || handler.armLimb != null || !string.IsNullOrEmpty(handler.slots[handler.idx])) continue;
			if (!IsUnderMouse(handler)) continue;

			handler.slots[handler.idx] = item.id;
			AugmentInstallSound.Play();
			if (pc.dragItem == item) pc.dragItem = null;
			// Runs an install hook if ProstheticsSetupPatch.InstallHooks registers one for this
			// id, passing the body and the item.
			if (ProstheticsSetupPatch.InstallHooks.TryGetValue(item.id, out var onInstall)) onInstall(pc.body, item);

			// The Sandivistian item is kept rather than destroyed: it is hidden, taken out of
			// physics, parented to the body and handed to a SandivistianWatcher, which is created
			// when the body has none.
			if (item.id == "neuromod_sandivistian")
			{
				SpriteRenderer sprite = item.GetComponent<SpriteRenderer>();
				if (sprite != null) sprite.enabled = false;
				Rigidbody2D rigidbody = item.GetComponent<Rigidbody2D>();
				if (rigidbody != null) rigidbody.simulated = false;
				if (pc.body != null) item.transform.SetParent(pc.body.transform);
				SandivistianWatcher watcher = pc.body?.GetComponent<SandivistianWatcher>() ?? pc.body?.gameObject.AddComponent<SandivistianWatcher>();
				if (watcher != null) watcher.Chip = item;
			}
			else if (item.gameObject != null)
			{
				Destroy(item.gameObject);
			}

			if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendChipState(pc.body);
			_instance.RebuildContent();
			return;
		}
	}

	/// <summary>
	/// Lays out one prosthetic limb: a header whose locale key is built from kindId and arm or leg,
	/// such as ui.section_titanium_leg, then a 22-pixel row per mod slot, followed by an 18-pixel
	/// battery row for mods that use a battery. Filled rows get an eject button; empty rows get a
	/// ModSlotDropHandler carrying the limb and body, so limb installs can target them.
	/// </summary>
	private float AddArmModSlotSection(float yTop, Limb armLimb, ProstheticLimb pl, Body body, GrapplingHookArm gha)
	{
		string part = armLimb != null && armLimb.isLegLimb ? "leg" : "arm";
		AddSectionHeader(ModLocale.T("ui.section_" + pl.kindId + "_" + part), yTop);
		yTop += 20f;

		int slotCount = pl.modSlots != null ? pl.modSlots.Length : 0;
		for (int slot = 0; slot < slotCount; slot++)
		{
			string modId = pl.modSlots[slot] ?? "";
			bool filled = !string.IsNullOrEmpty(modId);
			GameObject row = AddRow(_content.transform, "ArmModRow", "Accent", yTop, 22f, 12f, filled, false);
			if (filled)
			{
				AddRowText(row, DisplayName(modId), Color.white, 9f, FontStyles.Normal, new Vector2(8f, 1f), new Vector2(-48f, -1f));
				// These are copies for the eject closure. In C# the for-loop variable slot is a
				// single variable shared by all iterations, so capturing it directly would make
				// every button use its final value.
				ProstheticLimb capturedPl = pl;
				GrapplingHookArm capturedGha = gha;
				Limb capturedArmLimb = armLimb;
				Body capturedBody = body;
				string capturedModId = modId;
				int capturedSlotIdx = slot;
				int capturedLimbIdx = LimbIndex(body, armLimb);
				AddEjectButton(row, "EjectBorder", "EjectBg", () =>
					EjectArmMod(capturedPl, capturedGha, capturedArmLimb, capturedBody, capturedModId, capturedSlotIdx, capturedLimbIdx));
			}
			else
			{
				AddEmptyHint(row, "ui.slot_empty");
				ModSlotDropHandler handler = row.AddComponent<ModSlotDropHandler>();
				handler.slots = pl.modSlots;
				handler.idx = slot;
				handler.armLimb = armLimb;
				handler.body = body;
				_slotHandlers.Add(handler);
			}
			yTop += 22f;

			// For each mod that uses a battery, the call passes its label list, its ProstheticLimb
			// eject method and a callback that adds the matching drop-handler type to the row.
			if (modId == "augment_steadyhand")
			{
				yTop = AddModBatteryRow(yTop, "SteadyBattRow", modId, slot, armLimb, pl, body, _steadyHandBatLabels, p => p.EjectSteadyHandBattery(), battRow =>
				{
					SteadyHandBatteryDropHandler handler = battRow.AddComponent<SteadyHandBatteryDropHandler>();
					handler.pl = pl;
					handler.armLimb = armLimb;
					handler.body = body;
					_steadyBatHandlers.Add(handler);
				});
			}
			else if (modId == "augment_powergrip")
			{
				yTop = AddModBatteryRow(yTop, "PowergripBattRow", modId, slot, armLimb, pl, body, _powergripBatLabels, p => p.EjectPowergripBattery(), battRow =>
				{
					PowergripBatteryDropHandler handler = battRow.AddComponent<PowergripBatteryDropHandler>();
					handler.pl = pl;
					handler.armLimb = armLimb;
					handler.body = body;
					_powergripBatHandlers.Add(handler);
				});
			}
			else if (modId == "augment_hacking")
			{
				yTop = AddModBatteryRow(yTop, "HackingBattRow", modId, slot, armLimb, pl, body, _hackingBatLabels, p => p.EjectHackingBattery(), battRow =>
				{
					HackingBatteryDropHandler handler = battRow.AddComponent<HackingBatteryDropHandler>();
					handler.pl = pl;
					handler.armLimb = armLimb;
					handler.body = body;
					_hackingBatHandlers.Add(handler);
				});
			}
			else if (modId == "augment_powersteps")
			{
				yTop = AddModBatteryRow(yTop, "PowerstepsBattRow", modId, slot, armLimb, pl, body, _powerstepsBatLabels, p => p.EjectPowerstepsBattery(), battRow =>
				{
					PowerstepsBatteryDropHandler handler = battRow.AddComponent<PowerstepsBatteryDropHandler>();
					handler.pl = pl;
					handler.armLimb = armLimb;
					handler.body = body;
					_powerstepsBatHandlers.Add(handler);
				});
			}
			else if (modId == "augment_treadmill")
			{
				yTop = AddModBatteryRow(yTop, "TreadmillBattRow", modId, slot, armLimb, pl, body, _treadmillBatLabels, p => p.EjectTreadmillBattery(), battRow =>
				{
					TreadmillBatteryDropHandler handler = battRow.AddComponent<TreadmillBatteryDropHandler>();
					handler.pl = pl;
					handler.armLimb = armLimb;
					handler.body = body;
					_treadmillBatHandlers.Add(handler);
				});
			}
			else if (modId == "grapplinghook" && gha != null)
			{
				// The hook battery row is shown only when a GrapplingHookArm was passed for this
				// arm.
				yTop = AddHookBatteryRow(yTop, armLimb, pl, body, gha);
			}
		}
		return AddDivider("ArmModDiv", yTop + 8f);
	}

	/// <summary>
	/// The five limb mods are removed by their ProstheticItemBlockPatch helpers. Any other id
	/// clears the slot directly and, when a GrapplingHookArm was passed, detaches the hook and
	/// returns its item.
	/// </summary>
	private void EjectArmMod(ProstheticLimb pl, GrapplingHookArm gha, Limb armLimb, Body body, string modId, int slotIdx, int limbIdx)
	{
		if (pl == null) return;
		switch (modId)
		{
			case "augment_steadyhand":
				ProstheticItemBlockPatch.EjectSteadyHandModIfPresent(pl, body, body, null);
				break;
			case "augment_powergrip":
				ProstheticItemBlockPatch.EjectPowergripModIfPresent(pl, body, body, null);
				break;
			case "augment_hacking":
				ProstheticItemBlockPatch.EjectHackingModIfPresent(pl, body, body, null);
				break;
			case "augment_powersteps":
				ProstheticItemBlockPatch.EjectPowerstepsModIfPresent(pl, body, body, null);
				break;
			case "augment_treadmill":
				ProstheticItemBlockPatch.EjectTreadmillModIfPresent(pl, body, body, null);
				break;
			default:
				pl.modSlots[slotIdx] = "";
				if (gha != null)
				{
					Item hookItem = gha.GetHookItemForLimb(armLimb);
					string batteryType = "";
					float batteryMax = 0f;
					// When the hook item has a battery, its own battery data and clamped condition
					// replace the ProstheticLimb's values.
					float condition = pl.ConditionFor("grapplinghook");
					if (hookItem != null && hookItem.battery != null && hookItem.battery.hasBattery)
					{
						batteryType = hookItem.battery.batteryType ?? "";
						batteryMax = hookItem.battery.maxCharge;
						condition = Mathf.Clamp01(hookItem.condition);
					}
					gha.DetachLimb(armLimb);
					if (hookItem != null)
					{
						// When the bridge routes the eject, the local item is unregistered and
						// destroyed; otherwise the hook goes back to the wielder with its
						// condition and battery.
						if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.ClientRouteAugmentEject(body, "grapplinghook", condition, batteryType, batteryMax))
						{
							GallanixMPBridge.SendDestroyItemAndUnregisterLocal(hookItem);
							Destroy(hookItem.gameObject);
						}
						else
						{
							GrapplingHookArm.ReturnHookToWielder(body, hookItem, condition, batteryType, batteryMax);
						}
					}
				}
				// The hook removal is sent whenever the limb index is known, even when no
				// GrapplingHookArm was passed.
				if (ProstheticsPlugin.GallanixEnabled && limbIdx >= 0) GallanixMPBridge.SendHookMod(body, limbIdx, false, 1f, "", 0f);
				break;
		}
		RebuildContent();
	}

	/// <summary>
	/// Adds the 18-pixel battery row under a limb mod. With a battery, it shows the type, a live
	/// charge label registered in labels, and an eject button that syncs the slot and rebuilds only
	/// when ejectBattery returns true. Without one, it shows an insert hint and gets a drop handler
	/// through addDropHandler.
	/// </summary>
	private float AddModBatteryRow(float yTop, string rowName, string modId, int slot, Limb armLimb, ProstheticLimb pl, Body body,
		List<(TextMeshProUGUI, ProstheticLimb)> labels, Func<ProstheticLimb, bool> ejectBattery, Action<GameObject> addDropHandler)
	{
		bool hasBattery = !string.IsNullOrEmpty(pl.GetModBatteryType(slot));
		GameObject row = AddRow(_content.transform, rowName, "BattAccent", yTop, 18f, 12f, hasBattery, true);
		if (hasBattery)
		{
			TextMeshProUGUI percentLabel = AddBatteryInfo(row, pl.GetModBatteryType(slot), pl.GetModCondition(slot));
			labels.Add((percentLabel, pl));
			ProstheticLimb capturedPl = pl;
			Body capturedBody = body;
			int capturedLimbIdx = LimbIndex(body, armLimb);
			AddEjectButton(row, "BatEjectBorder", "BatEjectBg", () =>
			{
				if (capturedPl == null) return;
				if (!ejectBattery(capturedPl)) return;
				if (ProstheticsPlugin.GallanixEnabled && capturedLimbIdx >= 0)
					SendModState(modId, capturedBody, capturedLimbIdx, capturedPl.ConditionFor(modId), capturedPl.BatteryTypeFor(modId), capturedPl.BatteryMaxFor(modId));
				RebuildContent();
			});
		}
		else
		{
			AddEmptyHint(row, "ui.insert_battery");
			addDropHandler(row);
		}
		return yTop + 18f;
	}

	/// <summary>
	/// Hook version of the battery row: the battery is read from the hook item on the
	/// GrapplingHookArm, and the label is registered in _armModLabels so that Update shows the hook
	/// item's condition. A successful eject sends the limb's hook condition with an empty battery.
	/// </summary>
	private float AddHookBatteryRow(float yTop, Limb armLimb, ProstheticLimb pl, Body body, GrapplingHookArm gha)
	{
		Item hookItem = gha.GetHookItemForLimb(armLimb);
		BatteryItem battery = hookItem != null ? hookItem.battery : null;
		bool hasBattery = battery != null && battery.hasBattery;
		GameObject row = AddRow(_content.transform, "BattRow", "BattAccent", yTop, 18f, 12f, hasBattery, true);
		if (hasBattery)
		{
			TextMeshProUGUI percentLabel = AddBatteryInfo(row, battery.batteryType, hookItem.condition);
			_armModLabels.Add((percentLabel, hookItem));
			ProstheticLimb capturedPl = pl;
			Limb capturedArm = armLimb;
			GrapplingHookArm capturedGha = gha;
			Body capturedBody = body;
			int capturedLimbIdx = LimbIndex(body, armLimb);
			AddEjectButton(row, "HookBatEjectBorder", "HookBatEjectBg", () =>
			{
				if (capturedGha == null) return;
				if (!capturedGha.EjectBatteryForLimb(capturedArm, capturedBody)) return;
				if (ProstheticsPlugin.GallanixEnabled && capturedLimbIdx >= 0)
					GallanixMPBridge.SendHookCondition(capturedBody, capturedLimbIdx, capturedPl != null ? capturedPl.ConditionFor("grapplinghook") : 0f, "", 0f);
				RebuildContent();
			});
		}
		else
		{
			AddEmptyHint(row, "ui.insert_battery");
			HookBatteryDropHandler handler = row.AddComponent<HookBatteryDropHandler>();
			handler.gha = gha;
			handler.armLimb = armLimb;
			handler.body = body;
			_hookBatHandlers.Add(handler);
		}
		return yTop + 18f;
	}

	/// <summary>
	/// Advances 24 pixels per opened slot and adds no divider, so three opened slots end at 92 and
	/// return 100. Filled slots are locked and have no eject button; every mod except augment_rtg
	/// shows a live energy label 40 pixels wide, and the name is narrowed to make room.
	/// </summary>
	private float AddTorsoAugmentSection(float yTop, Limb torso, TorsoAugmentSlots slots, Body body)
	{
		AddSectionHeader(ModLocale.T("ui.section_torso_augment"), yTop);
		yTop += 20f;
		for (int i = 0; i < slots.opened; i++)
		{
			string modId = slots.modId[i] ?? "";
			bool filled = !string.IsNullOrEmpty(modId);
			GameObject row = AddRow(_content.transform, "TorsoModRow", "Accent", yTop, 22f, 12f, filled, false);
			if (filled)
			{
				bool showsEnergy = modId != "augment_rtg";
				float energyWidth = showsEnergy ? 40f : 0f;
				// The right margin is 50 for the locked tag, plus 40 when the energy label is
				// shown, so 90 or 50.
				AddRowText(row, DisplayName(modId), Color.white, 9f, FontStyles.Normal, new Vector2(8f, 1f), new Vector2(-(50f + energyWidth), -1f));
				if (showsEnergy)
				{
					float energy = Mathf.Clamp01(slots.energy[i]);
					Color energyColor = energy > 0f ? new Color(0f, 1f, 0.3f, 1f) : new Color(0.7f, 0.35f, 0.35f, 1f);
					TextMeshProUGUI energyLabel = Txt(Percent(energy), row.transform, energyColor, 8f, FontStyles.Bold);
					energyLabel.alignment = TextAlignmentOptions.MidlineRight;
					PlaceRight(energyLabel.gameObject, -52f, energyWidth);
					_torsoEnergyLabels.Add((energyLabel, slots, i));
				}
				AddLockedTag(row);
			}
			else
			{
				AddEmptyHint(row, "ui.slot_empty");
				TorsoAugmentSlotDropHandler handler = row.AddComponent<TorsoAugmentSlotDropHandler>();
				handler.body = body;
				handler.slotIdx = i;
				_torsoSlotHandlers.Add(handler);
			}
			yTop += 24f;
		}
		return yTop + 8f;
	}

	/// <summary>
	/// A bio slot holds one augment; the header is prefixed with an asterisk, and a battery row is
	/// added only when an augment is installed. Ejecting the augment always rebuilds, while
	/// ejecting the battery rebuilds only when EjectBattery reports success.
	/// </summary>
	private float AddBioAugmentSection(float yTop, Limb rootArm, BioAugmentSlot bio, Body body)
	{
		AddSectionHeader("* " + BioAugmentOps.SectionLabel(rootArm), yTop);
		yTop += 20f;

		string modId = bio.modId ?? "";
		bool filled = !string.IsNullOrEmpty(modId);
		GameObject row = AddRow(_content.transform, "BioModRow", "Accent", yTop, 22f, 12f, filled, false);
		if (filled)
		{
			AddRowText(row, DisplayName(modId), Color.white, 9f, FontStyles.Normal, new Vector2(8f, 1f), new Vector2(-48f, -1f));
			BioAugmentSlot capturedBio = bio;
			Limb capturedRoot = rootArm;
			Body capturedBody = body;
			AddEjectButton(row, "EjectBorder", "EjectBg", () =>
			{
				BioAugmentOps.EjectAugment(capturedBio, capturedRoot, capturedBody, capturedBody);
				RebuildContent();
			});
		}
		else
		{
			AddEmptyHint(row, "ui.slot_empty");
			BioAugmentSlotDropHandler handler = row.AddComponent<BioAugmentSlotDropHandler>();
			handler.bio = bio;
			handler.rootArm = rootArm;
			handler.body = body;
			_bioSlotHandlers.Add(handler);
		}
		yTop += 22f;

		if (filled)
		{
			bool hasBattery = !string.IsNullOrEmpty(bio.batteryType);
			GameObject battRow = AddRow(_content.transform, "BioBattRow", "BattAccent", yTop, 18f, 12f, hasBattery, true);
			if (hasBattery)
			{
				TextMeshProUGUI percentLabel = AddBatteryInfo(battRow, bio.batteryType, bio.condition);
				_bioBatLabels.Add((percentLabel, bio));
				BioAugmentSlot capturedBio = bio;
				Limb capturedRoot = rootArm;
				Body capturedBody = body;
				AddEjectButton(battRow, "BatEjectBorder", "BatEjectBg", () =>
				{
					if (BioAugmentOps.EjectBattery(capturedBio, capturedRoot, capturedBody, capturedBody)) RebuildContent();
				});
			}
			else
			{
				AddEmptyHint(battRow, "ui.insert_battery");
				BioAugmentBatteryDropHandler handler = battRow.AddComponent<BioAugmentBatteryDropHandler>();
				handler.bio = bio;
				handler.rootArm = rootArm;
				handler.body = body;
				_bioBatHandlers.Add(handler);
			}
			yTop += 18f;
		}
		return AddDivider("BioModDiv", yTop + 8f);
	}

	private void AddSectionHeader(string label, float yTop)
	{
		TextMeshProUGUI header = Txt(label, _content.transform, ColSection, 10f, FontStyles.Bold);
		header.alignment = TextAlignmentOptions.MidlineLeft;
		PlaceTopDown(header.gameObject, yTop, 16f, 12f);
	}

	/// <summary>
	/// Places a 1-pixel separator at yTop and returns yTop + 6, where the next section starts.
	/// </summary>
	private float AddDivider(string name, float yTop)
	{
		GameObject divider = Img(name, _content.transform, ColSep);
		_contentBlinks.Add(divider.GetComponent<Image>());
		PlaceTopDown(divider, yTop, 1f, 12f);
		return yTop + 6f;
	}

	/// <summary>
	/// Creates a row image with a 2-pixel accent bar on its left edge. Filled rows get a green
	/// tint, or a bluish one for battery rows, and a border-coloured accent registered for
	/// recolouring; empty rows are dim with a dark accent.
	/// </summary>
	private GameObject AddRow(Transform parent, string name, string accentName, float yTop, float height, float padX, bool filled, bool battery)
	{
		Color filledColor = battery ? new Color(0.02f, 0.04f, 0.06f, 0.85f) : new Color(0.02f, 0.06f, 0.02f, 0.85f);
		GameObject row = Img(name, parent, filled ? filledColor : new Color(0.04f, 0.04f, 0.04f, 0.5f));
		PlaceTopDown(row, yTop, height, padX);
		GameObject accent = Img(accentName, row.transform, filled ? ColBorder : ColSlotEmpty);
		if (filled) _contentBlinks.Add(accent.GetComponent<Image>());
		RectTransform bar = RT(accent);
		bar.anchorMin = Vector2.zero;
		bar.anchorMax = new Vector2(0f, 1f);
		bar.pivot = Vector2.zero;
		bar.offsetMin = bar.offsetMax = Vector2.zero;
		// With left-edge anchors, the x size is the bar's width, and the zero y size lets it span
		// the full height of the row.
		bar.sizeDelta = new Vector2(2f, 0f);
		return row;
	}

	/// <summary>
	/// Stretches the text over the row, inset by the given offsets; (8,1) and (-48,-1) leave 48
	/// pixels on the right for the eject button, which spans 2 to 46 from the right edge.
	/// </summary>
	private static TextMeshProUGUI AddRowText(GameObject row, string text, Color color, float size, FontStyles style, Vector2 offsetMin, Vector2 offsetMax)
	{
		TextMeshProUGUI label = Txt(text, row.transform, color, size, style);
		label.alignment = TextAlignmentOptions.MidlineLeft;
		RectTransform rect = RT(label.gameObject);
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.offsetMin = offsetMin;
		rect.offsetMax = offsetMax;
		return label;
	}

	private static void AddEmptyHint(GameObject row, string key)
	{
		AddRowText(row, ModLocale.T(key), new Color(0.3f, 0.3f, 0.3f), 8f, FontStyles.Italic, new Vector2(8f, 0f), Vector2.zero);
	}

	/// <summary>
	/// Grey locked tag in the rightmost 46 pixels, 4 from the edge.
	/// </summary>
	private static void AddLockedTag(GameObject row)
	{
		TextMeshProUGUI tag = Txt(ModLocale.T("ui.locked"), row.transform, new Color(0.45f, 0.45f, 0.45f), 7f, FontStyles.Bold);
		tag.alignment = TextAlignmentOptions.MidlineRight;
		PlaceRight(tag.gameObject, -4f, 46f);
	}

	/// <summary>
	/// The eject button is RechargeWiden pixels wide, sits 2 from the row's right edge and has a
	/// 1-pixel inset background; the highlight colour has channels above 1, which brightens the
	/// border on hover.
	/// </summary>
	private static void AddEjectButton(GameObject row, string borderName, string bgName, UnityAction onClick)
	{
		GameObject border = Img(borderName, row.transform, new Color(0.55f, 0.1f, 0.1f, 1f));
		PlaceRight(border, -2f, RechargeWiden);
		GameObject bg = Img(bgName, border.transform, new Color(0.2f, 0.04f, 0.04f, 1f));
		Stretch(bg, 1f);
		TextMeshProUGUI label = Txt(ModLocale.T("ui.eject"), bg.transform, new Color(1f, 0.38f, 0.38f), 7f, FontStyles.Bold);
		label.alignment = TextAlignmentOptions.Center;
		Stretch(label.gameObject, 0f);
		Button button = border.AddComponent<Button>();
		button.targetGraphic = border.GetComponent<Image>();
		ColorBlock colors = button.colors;
		colors.highlightedColor = new Color(1.35f, 1.35f, 1.35f);
		colors.pressedColor = new Color(0.65f, 0.65f, 0.65f);
		button.colors = colors;
		button.onClick.AddListener(onClick);
	}

	/// <summary>
	/// The type name stops 104 from the right, clear of the charge box that AddChargeBox places
	/// from 48 to 100.
	/// </summary>
	private TextMeshProUGUI AddBatteryInfo(GameObject row, string batteryType, float condition)
	{
		AddRowText(row, DisplayName(batteryType), Color.white, 8f, FontStyles.Normal, new Vector2(8f, 0f), new Vector2(-104f, 0f));
		return AddChargeBox(row, condition);
	}

	/// <summary>
	/// Charge box 52 pixels wide, ending 48 from the right beside the eject button. A zero
	/// condition gets a grey border that is not recoloured and reddish text. Returns the label so
	/// callers can refresh it.
	/// </summary>
	private TextMeshProUGUI AddChargeBox(GameObject row, float condition)
	{
		GameObject bg = Img("PctBg", row.transform, new Color(0f, 0.08f, 0f, 1f));
		PlaceRight(bg, -48f, 52f);
		bool charged = condition > 0f;
		GameObject border = Img("PctBorder", bg.transform, charged ? ColBorder : new Color(0.25f, 0.25f, 0.25f));
		if (charged) _contentBlinks.Add(border.GetComponent<Image>());
		Stretch(border, 0f);
		GameObject inner = Img("PctInner", border.transform, new Color(0f, 0.06f, 0f, 1f));
		Stretch(inner, 1f);
		TextMeshProUGUI label = Txt(Percent(condition), inner.transform, ColBorder, 8f, FontStyles.Bold);
		label.color = charged ? new Color(0f, 1f, 0.3f, 1f) : new Color(0.6f, 0.3f, 0.3f, 1f);
		label.alignment = TextAlignmentOptions.Center;
		Stretch(label.gameObject, 0f);
		return label;
	}

	/// <summary>
	/// Falls back to the raw id when the item is unknown.
	/// </summary>
	private static string DisplayName(string itemId)
	{
		return Item.GlobalItems.TryGetValue(itemId, out ItemInfo info) ? info.fullName : itemId;
	}

	/// <summary>
	/// Rounds to a whole percent, so 0.456 becomes "46%".
	/// </summary>
	private static string Percent(float fraction)
	{
		return string.Format("{0:0}%", fraction * 100f);
	}

	/// <summary>
	/// Returns -1 when the body has no limbs array or the limb is not in it; callers skip syncing
	/// on a negative index.
	/// </summary>
	private static int LimbIndex(Body body, Limb limb)
	{
		return body.limbs != null ? Array.IndexOf(body.limbs, limb) : -1;
	}

	/// <summary>
	/// Anchors to the right edge at full height: x offsets the right edge (negative moves it left),
	/// width sets the size, and the -4 height leaves 2 pixels at the top and bottom.
	/// </summary>
	private static void PlaceRight(GameObject go, float x, float width)
	{
		RectTransform rect = RT(go);
		rect.anchorMin = new Vector2(1f, 0f);
		rect.anchorMax = Vector2.one;
		rect.pivot = new Vector2(1f, 0.5f);
		rect.anchoredPosition = new Vector2(x, 0f);
		rect.sizeDelta = new Vector2(width, -4f);
	}

	private static RectTransform RT(GameObject go) => go.GetComponent<RectTransform>();

	/// <summary>
	/// Fills the parent minus inset on every side; the panel background uses 2 to leave a frame.
	/// </summary>
	private static void Stretch(GameObject go, float inset = 0f)
	{
		RectTransform rect = RT(go);
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.offsetMin = new Vector2(inset, inset);
		rect.offsetMax = new Vector2(-inset, -inset);
	}

	/// <summary>
	/// Anchors across the top of the parent: yFromTop moves it down, h is its height, and padX
	/// shrinks it on both sides, so 12 gives a size delta of -24.
	/// </summary>
	private static void PlaceTopDown(GameObject go, float yFromTop, float h, float padX = 0f)
	{
		RectTransform rect = RT(go);
		rect.anchorMin = new Vector2(0f, 1f);
		rect.anchorMax = new Vector2(1f, 1f);
		rect.pivot = new Vector2(0.5f, 1f);
		rect.anchoredPosition = new Vector2(0f, -yFromTop);
		rect.sizeDelta = new Vector2(-(padX * 2f), h);
	}

	private static GameObject Img(string name, Transform parent, Color color)
	{
		GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
		go.transform.SetParent(parent, false);
		go.GetComponent<Image>().color = color;
		return go;
	}

	/// <summary>
	/// The Overflow mode lets text run past its rectangle instead of being cut off.
	/// </summary>
	private static TextMeshProUGUI Txt(string text, Transform parent, Color color, float size, FontStyles style)
	{
		GameObject go = new GameObject("T", typeof(RectTransform), typeof(TextMeshProUGUI));
		go.transform.SetParent(parent, false);
		TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
		label.text = text;
		label.color = color;
		label.fontSize = size;
		label.fontStyle = style;
		label.overflowMode = TextOverflowModes.Overflow;
		return label;
	}
}
