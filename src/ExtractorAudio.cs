/*
 * Plays the mod's sound files as positioned 3D sources, loading each Ogg Vorbis file once through
 * a coroutine on the main camera and caching the clip by path. Play reports back through onStarted
 * with the new AudioSource, or with null when there is no path, no camera or no clip. The
 * extraction channels use that callback to time their work.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

// Loads the mod's sound files from disk and caches the clips by path.
internal static class ExtractorAudio
{
    private static readonly Dictionary<string, AudioClip> _cache = new Dictionary<string, AudioClip>();

    public static void PlayOneShot(string path, Vector3 pos) => Play(path, pos, null, loop: false);

    public static void Play(string path, Vector3 pos, System.Action<AudioSource> onStarted = null, bool loop = true)
    {
        var cam = PlayerCamera.main;
        if (string.IsNullOrEmpty(path) || cam == null) { onStarted?.Invoke(null); return; }
        cam.StartCoroutine(LoadCo(path, clip =>
        {
            if (clip == null) { onStarted?.Invoke(null); return; }
            var go = new GameObject("CerebralExtractorSfx");
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = loop;
            src.spatialBlend = 1f;
            src.minDistance = 3f;
            src.maxDistance = 25f;
            src.volume = ModAudioSettings.GameplayVolume;
            src.Play();
            // Non-looping sources are removed 0.2 s after the clip ends; looping ones live until a
            // caller destroys them.
            if (!loop) Object.Destroy(go, clip.length + 0.2f);
            onStarted?.Invoke(src);
        }));
    }

    private static IEnumerator LoadCo(string path, System.Action<AudioClip> onReady)
    {
        if (_cache.TryGetValue(path, out var cached)) { onReady(cached); yield break; }
        // Missing files and failed loads are cached as null, so later calls go straight to the
        // null callback without retrying.
        if (!System.IO.File.Exists(path)) { _cache[path] = null; onReady(null); yield break; }
        var uri = "file://" + path.Replace('\\', '/');
        using var www = new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, AudioType.OGGVORBIS) };
        yield return www.SendWebRequest();
        var clip = www.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(www) : null;
        _cache[path] = clip;
        onReady(clip);
    }
}
