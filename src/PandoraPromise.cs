using UnityEngine;

/// <summary>
/// One-shot promise granted when the Pandora capsule is opened.
///
/// The grant is persistent (PlayerPrefs) until Consume clears it.
/// </summary>
internal static class PandoraPromise
{
    private const string Key = "prosthetics.pandora.promise";

    /// <summary>A capsule has been opened and its promise not yet spent.</summary>
    public static bool Held
    {
        get
        {
            try
            {
                // A missing key reads as 0, and any PlayerPrefs error counts as not held.
                return PlayerPrefs.GetInt(Key, 0) != 0;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>The capsule was opened: arm the one-shot guarantee (idempotent).</summary>
    public static void Grant(string source)
    {
        // The relay happens before the Held check, so a repeat grant is still relayed.
        if (GallanixMPBridge.SendPandoraPromise())
            ProstheticsPlugin.Log?.LogInfo(
                $"[Pandora] promise via {source} relayed to the host");

        if (Held) return; // a second open grants nothing new
        try
        {
            PlayerPrefs.SetInt(Key, 1);
            // Save flushes right away so the grant survives a crash.
            PlayerPrefs.Save();
            ProstheticsPlugin.Log?.LogInfo(
                $"[Pandora] capsule promised via {source} — next eligible layer is guaranteed");
        }
        catch (System.Exception e)
        {
            ProstheticsPlugin.Log?.LogWarning(
                $"[Pandora] could not store the promise: {e.Message}");
        }
    }

    /// <summary>Spend the grant.</summary>
    public static void Consume()
    {
        // Failures are ignored, so an unsaved clear may leave the grant in place.
        try
        {
            PlayerPrefs.SetInt(Key, 0);
            PlayerPrefs.Save();
        }
        catch
        {
        }
    }
}
