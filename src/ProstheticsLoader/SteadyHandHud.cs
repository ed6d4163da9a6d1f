using HarmonyLib;
using TMPro;
using UnityEngine;
namespace ProstheticsLoader;

// Small "current / max" magazine counter shown top-left, only while the player is holding an
// item that carries the powered SteadyHand — either a plain GunScript, or an RshGun (ranged slot
// firearm, NewFirearmsBridge path). Instantiated from PlayerCamera.Start via SteadyHandHudCameraBootstrap
// below.
public class SteadyHandHud : MonoBehaviour {
	GameObject _root;
	TextMeshProUGUI _text;
	RectTransform _rt;
	/// <summary>
	/// int.MinValue never matches a real count, so the first frame the counter is shown always
	/// writes its text.
	/// </summary>
	int _lastTextCurrent = int.MinValue;
	int _lastTextMax = int.MinValue;

	static SteadyHandHud _instance;

	/// <summary>
	/// Does nothing until a PlayerCamera exists. Parenting to the camera ties the HUD's lifetime to
	/// it, and once it is destroyed Unity's null check lets a later camera create a fresh one.
	/// </summary>
	public static void EnsureExists()
	{
		if(_instance != null) return;
		var pc = PlayerCamera.main;
		if(pc == null) return;

		var host = new GameObject("SteadyHandHud");
		host.transform.SetParent(pc.transform, false);
		_instance = host.AddComponent<SteadyHandHud>();
	}

	private void Build()
	{
		if(_text != null) return;
		var pc = PlayerCamera.main;
		if(pc == null) return;
		Canvas canvas = null;
		// Prefer the canvas that holds the stock bullet image so the counter shares its layout. If
		// no canvas is found, LateUpdate retries Build on the next frame.
		if(pc.gunBulletImage != null) canvas = pc.gunBulletImage.GetComponentInParent<Canvas>();
		if(canvas == null) canvas = pc.GetComponentInChildren<Canvas>();
		if(canvas == null) return;

		_root = new GameObject("SteadyHandCounterBorder", typeof(RectTransform), typeof(UnityEngine.UI.Image));
		_root.transform.SetParent(canvas.transform, false);
		var border = _root.GetComponent<UnityEngine.UI.Image>();
		border.color = Color.white;
		border.raycastTarget = false;
		_rt = _root.GetComponent<RectTransform>();
		_rt.anchorMin = new Vector2(0, 1);
		_rt.anchorMax = new Vector2(0, 1);
		_rt.pivot = new Vector2(0, 1);
		_rt.sizeDelta = new Vector2(88, 22);
		// Pinned by its top-left corner, 8 px right of and 108 px below the canvas top-left
		// corner, at 88x22.
		_rt.anchoredPosition = new Vector2(8, -108);

		var bgGo = new GameObject("Bg", typeof(RectTransform), typeof(UnityEngine.UI.Image));
		bgGo.transform.SetParent(_root.transform, false);
		var bg = bgGo.GetComponent<UnityEngine.UI.Image>();
		bg.color = Color.black;
		bg.raycastTarget = false;
		var bgRt = bgGo.GetComponent<RectTransform>();
		bgRt.anchorMin = Vector2.zero; bgRt.anchorMax = Vector2.one;
		// The black fill is inset 1.5 px on each side, so the white parent image shows as a thin
		// border.
		bgRt.offsetMin = new Vector2(1.5f, 1.5f); bgRt.offsetMax = new Vector2(-1.5f, -1.5f);

		var go = new GameObject("Counter", typeof(RectTransform), typeof(TextMeshProUGUI));
		go.transform.SetParent(bgGo.transform, false);
		_text = go.GetComponent<TextMeshProUGUI>();
		_text.fontSize = 14;
		// light green
		_text.color = new Color(0.85f, 1f, 0.85f, 1f);
		_text.alignment = TextAlignmentOptions.Bottom;
		_text.raycastTarget = false;
		_text.text = "";
		var rt = _text.rectTransform;
		rt.anchorMin = Vector2.zero;
		rt.anchorMax = Vector2.one;
		rt.offsetMin = Vector2.zero;
		rt.offsetMax = Vector2.zero;
	}

	private void LateUpdate()
	{
		var pc = PlayerCamera.main;
		if(pc == null) return;
		if(_text == null) { Build(); if(_text == null) return; }
		var body = pc.body;
		GunScript gun = null;
		Component rshGun = null;
		GameObject holderObj = null;
		// find the held gun in any slot (not just the front one)
		if(body != null && body.slots != null) {
			for(int i = 0; i < body.slots.Length; i++) {
				var slot = body.slots[i];
				// The held item is expected as the slot's first child. Empty or torn-down slots
				// are skipped.
				if(slot == null || slot.transform == null || slot.transform.childCount == 0) continue;
				var item = slot.transform.GetChild(0).GetComponent<Item>();
				if(item == null) continue;
				// The first slot holding either gun type wins, and a GunScript is checked before
				// the bridge lookup.
				var g = item.GetComponent<GunScript>();
				if(g != null) {
					gun = g;
					holderObj = g.gameObject;
					break;
				}
				var rg = NewFirearmsBridge.GetRshGun(item.gameObject);
				if(rg != null) {
					rshGun = rg;
					holderObj = item.gameObject;
					break;
				}
			}
		}
		// don't show during the player's own wound screen (you're being sewn up) or after death —
		// otherwise it peeks out from behind the wound panel, slightly off to the left
		bool hidden = false;
		if(pc.woundView != null && pc.woundView.activeSelf) hidden = true;
		if((body == null || !body.alive) || pc.didDeathScreen) hidden = true;

		if(!hidden && holderObj != null && SteadyHandRuntime.ArmHoldingHasPoweredSteadyHandForHeldGo(holderObj, out _)) {
			int current, max;
			if(gun != null) {
				// GunScript chambers rounds out of magazine; the counter shows total spendable = mag + loaded chamber
				int chambered = gun.roundInChamber == GunScript.RoundInChamber.Loaded ? 1 : 0;
				current = gun.roundsInMag + chambered;
				// Example: capacity 7, 5 rounds in the mag and a loaded chamber shows "6/8".
				max = gun.magCapacity + 1;
			} else {
				var (cur, cap) = NewFirearmsBridge.GetMagCount(rshGun);
				current = cur; max = cap;
			}
			// The text is only rebuilt on a change, which avoids a new string and a TMP relayout
			// every frame.
			if(current != _lastTextCurrent || max != _lastTextMax) {
				_text.text = $"{current}/{max}";
				_lastTextCurrent = current;
				_lastTextMax = max;
			}
			if(_root != null && !_root.activeSelf) _root.SetActive(true);
		} else if(_root != null && _root.activeSelf) {
			_root.SetActive(false);
		}
	}
}

[HarmonyPatch(typeof(PreRunScript), "Start")]
internal class SteadyHandHudBootstrap {
	static void Postfix() {
	}
}

[HarmonyPatch(typeof(PlayerCamera), "Start")]
internal class SteadyHandHudCameraBootstrap {
	static void Postfix() => SteadyHandHud.EnsureExists();
}
