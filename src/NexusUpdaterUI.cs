/*
 * Two Harmony patches on the pre-run menu. After Start, one attaches the updater button and logs
 * any exception instead of letting it propagate. After every Update, the other hides that button
 * and closes its popup while the run settings screen is open, then shows the button again once it
 * closes.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[HarmonyPatch(typeof(PreRunScript), "Start")]
internal static class NexusUpdaterMenuButtonPatch {
	static void Postfix(PreRunScript __instance) {
		try { NexusUpdater.AttachToMenu(__instance); }
		catch (Exception ex) { ProstheticsPlugin.Log?.LogError("NexusUpdater.AttachToMenu: " + ex); }
	}
}

[HarmonyPatch(typeof(PreRunScript), "Update")]
internal static class NexusUpdaterHideWhileRunSettingsPatch {
	static System.Reflection.FieldInfo _rsField;
	static bool _resolved;
	/// <summary>
	/// The patch is skipped entirely when the private field doesn't exist.
	/// </summary>
	static bool Prepare() => AccessTools.Field(typeof(PreRunScript), "runSettingsScreen") != null;

	static void Postfix(PreRunScript __instance) {
		if (!_resolved) { _rsField = AccessTools.Field(typeof(PreRunScript), "runSettingsScreen"); _resolved = true; }
		var rs = _rsField?.GetValue(__instance) as GameObject;
		bool showing = rs != null && rs.activeSelf;
		// SetActive is called only when the button's state has to change.
		if (NexusUpdater._menuButton != null && NexusUpdater._menuButton.activeSelf == showing) NexusUpdater._menuButton.SetActive(!showing);
		if (showing && NexusUpdater._popup != null && NexusUpdater._popup.activeSelf) NexusUpdater._popup.SetActive(false);
	}
}
