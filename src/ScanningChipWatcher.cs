/*
 * A component on the player's body runs a timed scan of the held item. TryStart records the item
 * and its hand slot, shows a ScanOverlay on the holding image and starts a looping sound. Update
 * advances a real-time timer, feeds the overlay and cancels once the held item or slot changes.
 * After ScanDuration, Finish clears the overlay and audio and calls CompleteScan, which records
 * the item, marks a matching recipe known and alerts the player. The audio clip is loaded from a
 * file path and then kept in a static field shared by every instance.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

// Chip logic: MonoBehaviour driving the scan state, overlay, and audio.

public class ScanningChipWatcher : MonoBehaviour
{
    public Item Chip;
    public bool IsScanning;
    internal static string AudioPath;
    private static AudioClip _clip;

    private const float ScanDuration = 3f;
    private const string ChipId = "neuromod_scanningchip";

    private Body _body;
    private Item _target;
    private int _targetSlot;
    private float _timer;
    private ScanOverlay _overlay;
    private AudioSource _src;
    private GameObject _audioGo;

    void Start()
    {
        _body = GetComponent<Body>();
    }

    public void TryStart()
    {
        if (IsScanning) return;
        // Looked up again in case Start has not run yet; without a Body there is no hand to scan.
        if (_body == null) _body = GetComponent<Body>();
        if (_body == null) return;
        if (!ChipCooldown.IsReady(ChipId)) return; // chip's own device cooldown

        int slot = _body.handSlot;
        Item item = _body.GetItem(slot);
        if (item == null)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.nothing_in_hand_to_scan"), false);
            return;
        }

        // Both item and slot are kept so Update can cancel if either changes mid-scan.
        _target = item;
        _targetSlot = slot;
        _timer = 0f;
        IsScanning = true;

        var holder = PlayerCamera.main?.holdingImage;
        // Without a holding image the scan still runs with no overlay, which is why later calls
        // use ?. on _overlay.
        if (holder != null)
            _overlay = new ScanOverlay(holder.rectTransform);

        StartCoroutine(LoadAndPlayLoop());
    }

    void Update()
    {
        if (!IsScanning) return;
        if (_body == null) { Cancel(true); return; }

        Item cur = _body.GetItem(_body.handSlot);
        if (cur != _target || _body.handSlot != _targetSlot) { Cancel(true); return; }

        // Unscaled time keeps the scan in real time: at a timeScale of 0.25 it still ends after
        // three real seconds.
        _timer += Time.unscaledDeltaTime;
        _overlay?.SetProgress(_timer / ScanDuration);
        if (_timer >= ScanDuration) Finish();
    }

    public void Cancel(bool silent)
    {
        // Returns early when no scan is running, so repeated calls are harmless; a cancel starts
        // no cooldown.
        if (!IsScanning) return;
        IsScanning = false;
        StopAudio();
        _overlay?.Destroy(); _overlay = null;
        _target = null;
    }

    private void Finish()
    {
        // IsScanning is cleared first, so a LoadAndPlayLoop still waiting on the clip sees it and
        // starts no sound.
        IsScanning = false;
        StopAudio();

        _overlay?.Destroy(); _overlay = null;

        Item target = _target;
        _target = null;
        if (target == null) return;

        // Device cooldown only starts on a scan that found a recipe; scans
        // without one stay free to retry.
        if (CompleteScan(target, false)) ChipCooldown.Start(ChipId, ScanDuration);
    }

    // Shared scan-completion path for this chip and the OutsightChip: record the
    // scanned item, unlock its recipe, or report that it has no recipe.
    // insight=true marks the item insight-scanned instead of normally scanned.
    internal static bool CompleteScan(Item target, bool insight)
    {
        if (target == null) return false;
        // The item is recorded before the recipe search, so a scan counts even when no recipe
        // exists.
        if (insight) ScannedRegistry.AddInsight(target.id); else ScannedRegistry.Add(target.id);
        GallanixMPBridge.SendScannedItem(target.id);

        Recipe recipe = null;
        if (Recipes.recipes != null)
        {
            // Linear search stops at the first recipe whose result id matches; any later recipe
            // for the same item stays locked.
            for (int i = 0; i < Recipes.recipes.Count; i++)
            {
                Recipe r = Recipes.recipes[i];
                if (r?.result != null && r.result.id == target.id)
                {
                    recipe = r;
                    break;
                }
            }
        }

        string name = target.fullName;

        if (recipe != null)
        {
            // Unlock the recipe and refresh an open crafting list.
            recipe.specialKnown = true;
            var cam = PlayerCamera.main;
            if (cam != null)
            {
                // The list is refreshed only while the crafting panel is shown; an exception is
                // logged so the alert and the true result still follow.
                if (cam.craftingPanel != null && cam.craftingPanel.activeSelf)
                {
                    try { cam.RefreshRecipeList(); }
                    catch (Exception e) { ProstheticsPlugin.Log?.LogWarning($"Scan: RefreshRecipeList threw: {e.Message}"); }
                }
                cam.DoAlert(ModLocale.F("alert.recipe_scanned", name), true);
            }
            return true;
        }
        else
        {
            PlayerCamera.main?.DoAlert(ModLocale.F("alert.identified_no_recipe", name), false);
            return false;
        }
    }

    // ---- audio ----
    internal static IEnumerator EnsureClip()
    {
        // Skips when a clip is cached or no path is set; a failed load leaves _clip null, so
        // callers check it afterwards.
        if (_clip != null || string.IsNullOrEmpty(AudioPath)) yield break;
        string ext = Path.GetExtension(AudioPath).ToLower();
        // Only .ogg is read as Ogg Vorbis; any other extension, such as .mp3, is requested as WAV.
        AudioType atype = ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
        string uri = "file://" + AudioPath.Replace('\\', '/');
        using UnityWebRequest www = new UnityWebRequest(uri);
        www.downloadHandler = new DownloadHandlerAudioClip(uri, atype);
        yield return www.SendWebRequest();
        if (www.result == UnityWebRequest.Result.Success)
            _clip = DownloadHandlerAudioClip.GetContent(www);
    }

    internal static AudioClip Clip => _clip;

    private void StopAudio()
    {
        if (_src != null && _src.isPlaying) _src.Stop();
        if (_audioGo != null) Destroy(_audioGo);
        _src = null; _audioGo = null;
    }

    private IEnumerator LoadAndPlayLoop()
    {
        yield return EnsureClip();
        // The scan may have ended while the clip loaded, so no loop starts for a finished or
        // cancelled scan.
        if (_clip == null || !IsScanning) yield break;

        _audioGo = new GameObject("ScanningChipAudio");
        // Kept across scene loads; StopAudio destroys it when the scan ends.
        DontDestroyOnLoad(_audioGo);
        _src = _audioGo.AddComponent<AudioSource>();
        _src.clip = _clip;
        // The sound loops until StopAudio, covering the whole scan however long the clip is.
        _src.loop = true;
        _src.volume = ModAudioSettings.GameplayVolume;
        _src.Play();
    }
}
