using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

// Sandivistian Watcher logic: a slow-motion chip with three uses, one spent on
// each deactivation. Staying active past the delay builds sickness; on the
// last use the chip is forced off and breaks.

public class SandivistianWatcher : MonoBehaviour
{
    /// <summary>
    /// Its condition stores the remaining uses. Condition 1 means three uses, 0.67 two, and 0.33
    /// one.
    /// </summary>
    public Item Chip; // ref for break/condition

    private const int MaxUses = 3;
    private const float SlowScale = 0.25f;
    private const float DamageDelay = 10f; // seconds before the sickness drain starts

    private Body _body;
    private bool _active;
    private bool _isLastUse;
    private float _timer;

    // On/off sounds, loaded once from their paths and cached.
    internal static string OnAudioPath;
    internal static string OffAudioPath;
    private static AudioClip _onClip, _offClip;

    void Start()
    {
        _body = GetComponent<Body>();
    }

    public bool IsActive => _active;

    // 3 per chip, tracked by item condition: each deactivation removes a third.
    public int UsesRemaining => Chip != null ? Mathf.Max(0, Mathf.RoundToInt(Chip.condition * MaxUses)) : 0;

    public void Toggle()
    {
        // A voluntary switch-off still spends a use.
        if (_active) Deactivate(false); // voluntary
        else
        {
           if (!ChipCooldown.IsReady("neuromod_sandivistian")) return; // device cooldown
           Activate();
        }
    }

    // Play the sounds on a temporary AudioSource that is destroyed after the clip ends.
    private void PlayOn()  { if (OnAudioPath  != null) StartCoroutine(LoadAndPlay(OnAudioPath, true));  }
    private void PlayOff() { if (OffAudioPath != null) StartCoroutine(LoadAndPlay(OffAudioPath, false)); }

    private IEnumerator LoadAndPlay(string path, bool isOn)
    {
        AudioClip clip = isOn ? _onClip : _offClip;
        if (clip == null)
        {
            string ext = Path.GetExtension(path).ToLower();
            AudioType t = ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
            string uri = "file://" + path.Replace('\\', '/');
            using UnityWebRequest www = new UnityWebRequest(uri);
            www.downloadHandler = new DownloadHandlerAudioClip(uri, t);
            yield return www.SendWebRequest();
            // On a failed load nothing is cached and no sound plays; the next call tries again.
            if (www.result != UnityWebRequest.Result.Success) yield break;
            clip = DownloadHandlerAudioClip.GetContent(www);
            if (isOn) _onClip = clip; else _offClip = clip;
        }

        var go = new GameObject("SandivistianAudio");
        DontDestroyOnLoad(go);
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.volume = ModAudioSettings.GameplayVolume;
        src.Play();
        Destroy(go, clip.length + 0.5f); // outlive the sound, then clean up
    }

    private void Activate()
    {
        // While this flag is set, activation is refused with an alert and no use is spent.
        if (ProstheticsPlugin.GallanixEnabled) 
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.steve_jobs_says_no_to_slow"), false);
            return;
        }
        if (Chip == null || UsesRemaining <= 0) return;

        // Decided at activation: the final use switches itself off after DamageDelay instead of
        // draining sickness.
        _isLastUse = UsesRemaining <= 1;
        _active = true;
        _timer = 0f;

        Time.timeScale = SlowScale;
        // 0.02 × 0.25 keeps physics at 50 steps per real second. Leaving it at 0.02 would give
        // 12.5.
        Time.fixedDeltaTime = 0.005f;

        PlayOn();
    }

    public void Deactivate(bool forced)
    {
        if (!_active) return;
        _active = false;

        // Restores fixed defaults, not whatever values were set before activation.
        Time.timeScale = 1f;
        Time.fixedDeltaTime = 0.02f;

        // Snap the screen saturation back to normal.
        var cam = PlayerCamera.main;
        if (cam != null) cam.satSmooth = 1f;

        // The 3-second cooldown starts on every deactivation, forced ones included.
        ChipCooldown.Start("neuromod_sandivistian", 3f);

        PlayOff();

        // Each use removes a third of the chip's condition.
        if (Chip != null)
            Chip.condition = Mathf.Max(0f, Chip.condition - (1f / MaxUses));

        // Condition falls 1 → 0.67 → 0.33 → 0, and rounding absorbs float drift, so the third
        // deactivation breaks the chip. A forced deactivation breaks it even with uses left.
        bool isLastUse = forced || UsesRemaining <= 0;
        if (isLastUse)
            BreakChip();
        else if (CyberneticsUIController.IsOpen)
            CyberneticsUIController.Instance?.RebuildContent();
    }

    private void BreakChip()
    {
        if (_body != null) _body.vomiter?.Vomit();

        GallanixMPBridge.RouteBodyFx(_body, 1); // ELECTRIC on the whole body

        // Remove the mod before destroying the watcher.
        _body?.GetComponent<BrainChip>()?.RemoveMod("neuromod_sandivistian");

        if (Chip != null && Chip.gameObject != null)
            Destroy(Chip.gameObject);
        Chip = null;

        if (CyberneticsUIController.IsOpen)
            CyberneticsUIController.Instance?.RebuildContent();

        // Removes only this watcher. The chip item was destroyed above.
        Destroy(this);
    }

    // Keep slow locked after the game rewrites timeScale/fixedDeltaTime.
    void LateUpdate()
    {
        // Reapplied every frame after other code runs, so a timeScale rewrite elsewhere lasts at
        // most one frame.
        if (_active)
        {
            Time.timeScale = SlowScale;
            Time.fixedDeltaTime = 0.005f;
            var cam = PlayerCamera.main;
            if (cam != null) cam.satSmooth = 2f;
        }
    }

    // Use the unscaled delta so the timer runs in real time under the slow.
    void Update()
    {
        // With no body, the timer stops and neither the cutoff nor sickness applies.
        if (!_active || _body == null) return;

        _timer += Time.unscaledDeltaTime;

        if (_isLastUse && _timer >= DamageDelay)
        {
            Deactivate(true);
        }
        else if (!_isLastUse && _timer >= DamageDelay)
        {
            // After the 10-second delay, sickness grows by 3 per real second, so 5 seconds more
            // adds 15.
            _body.sicknessAmount += Time.unscaledDeltaTime * 3;
        }
    }
}
