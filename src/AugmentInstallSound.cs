using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// One-shot "augment installed" SFX played when a limb augment is
/// installed, plus the augments-menu blip.
///
/// File lookup matches SonicScreamerMod.Init's pattern — .ogg first
/// then .wav, inside prosthetics/augments/shared/.
/// </summary>
public static class AugmentInstallSound
{
    private static string      _installPath;
    private static AudioClip   _installCached;

    private static string      _menuPath;
    private static AudioClip   _menuCached;

    public static void Init(string dllDir)
    {
        // Each path is null when neither file exists; Play and PlayMenu then return immediately.
        _installPath = FindAudio(dllDir, "augmented");
        _menuPath    = FindAudio(dllDir, "cybermenu");
    }

    private static string FindAudio(string dllDir, string name)
    {
        string[] exts = { ".ogg", ".wav" };
        string dir = Path.Combine(dllDir, "prosthetics", "augments", "shared");
        foreach (var ext in exts) {
            string p = Path.Combine(dir, name + ext);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// Fire-and-forget. Spins a coroutine on the PlayerCamera to load
    /// (once, then cached) and play the clip on a transient AudioSource.
    /// </summary>
    public static void Play()
    {
        if (_installPath == null) return;
        PlayerCamera pc = PlayerCamera.main;
        if (pc == null) return;
        pc.StartCoroutine(LoadAndPlay(_installPath, isMenu: false));
    }

    /// <summary>
    /// CyberMenu blip — distinct clip, same loader, played at UI volume.
    /// </summary>
    public static void PlayMenu()
    {
        if (_menuPath == null) return;
        PlayerCamera pc = PlayerCamera.main;
        if (pc == null) return;
        pc.StartCoroutine(LoadAndPlay(_menuPath, isMenu: true));
    }

    private static IEnumerator LoadAndPlay(string path, bool isMenu)
    {
        // The install clip and the menu clip are cached separately.
        AudioClip clip = isMenu ? _menuCached : _installCached;
        if (clip == null)
        {
            string ext   = Path.GetExtension(path).ToLower();
            AudioType at = ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
            string uri   = "file://" + path.Replace('\\', '/');

            var www = new UnityWebRequest(uri);
            www.downloadHandler = new DownloadHandlerAudioClip(uri, at);
            yield return www.SendWebRequest();

            // A failed load leaves the cache empty, so the next call retries.
            if (www.result != UnityWebRequest.Result.Success) {
                www.Dispose();
                yield break;
            }
            clip = DownloadHandlerAudioClip.GetContent(www);
            www.Dispose();
            if (isMenu) _menuCached    = clip;
            else        _installCached = clip;
        }

        var go  = new GameObject("AugmentAudio");
        GameObject.DontDestroyOnLoad(go);
        var src    = go.AddComponent<AudioSource>();
        src.clip   = clip;
        // The menu blip follows UI volume; the install sound follows gameplay volume.
        src.volume = isMenu ? ModAudioSettings.UiVolume : ModAudioSettings.GameplayVolume;
        src.Play();
        // The object lives half a second past the clip's length.
        GameObject.Destroy(go, clip.length + 0.5f);
    }
}
