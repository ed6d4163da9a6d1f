using System.Collections;
using UnityEngine;

/// <summary>
/// Layer-arrival lines. A line about the Clone Capsule or the Surgery Servitor
/// is spoken only when the layer actually holds that item. The host works out
/// which items a layer holds and tells clients, who speak the same lines.
/// </summary>
internal static class LayerOmens
{
    // Arrival is not world-ready. The lines trail the moment the world is
    // ready by 4s instead of running from the first frame of the layer.
    const float ArrivalDelay = 4f;
    const float LineGap = 6f;   // between two lines when one layer has both items
    const float MaxWait = 90f;  // loading screen, capsule sequence, etc.
    // true while bootstrap is running next to a Clone Capsule — i.e. the
    // player just got in one. Cleared when the next layer is generated.
    static bool _capsule;
    // Bumped by every new layer and checked before each line, so a line still
    // waiting from an earlier layer is dropped.
    static int _generation;
    // Separate counter for host omens, so the host's own LayerGenerated() (which
    // fires on world-gen sync) can't cancel a delayed remote omen mid-wait.
    static int _remoteGeneration;

    // Dune characters read the _dune variants.
    static string CapsuleLine => ModLocale.T("pandora.capsule_near");
    static string ServitorLine => ModLocale.T("pandora.servitor_near");
    static string DuneCapsuleLine => ModLocale.T("pandora.capsule_near_dune");
    static string DuneServitorLine => ModLocale.T("pandora.servitor_near_dune");

    /// <summary>
    /// Sets the flag that the next LayerGenerated reads and clears, so it only counts for the layer
    /// being generated now.
    /// </summary>
    public static void CapsulePlaced()
    {
        _capsule = true;
    }

    // Called once a layer has finished generating.
    public static void LayerGenerated()
    {
        // Read and cleared before the client check, so the flag is reset every layer even on a
        // client that returns early.
        bool capsule = _capsule;
        _capsule = false;
        int gen = ++_generation;

        // Client never generates the layer, so its capsule/servitor flags are
        // always false and this would never fire. The host's omen already says
        // the right thing.
        if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient()) return;

        var p = ProstheticsPlugin.Instance;
        if (p != null && p.isActiveAndEnabled) p.StartCoroutine(Co(gen, capsule));
    }

    /// <summary>
    /// Captures the capsule flag at generation time. The servitor check happens later, once the
    /// world is ready.
    /// </summary>
    static IEnumerator Co(int gen, bool capsule)
    {
        // Generation finishes well before the layer is playable. Hold until it
        // is, then stay silent for ArrivalDelay.
        float waited = 0f;
        // If MaxWait runs out without Ready, the loop still ends. The Ready check after the delay
        // then drops the lines.
        while (waited < MaxWait && !Ready())
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
        yield return new WaitForSecondsRealtime(ArrivalDelay);
        // A newer layer bumps _generation, which silently drops these lines.
        if (gen != _generation || !Ready()) yield break;

        // Looks in the live scene at speak time, so only a servitor present once the world is
        // ready counts.
        bool servitor = Object.FindObjectsOfType<SurgeryMachineController>().Length > 0;

        // WorldGeneration doesn't know which items a layer holds, so the host
        // works that out by looking, and tells everyone else. Sent before either
        // line is spoken, so a client hears both lines after one delay, not one
        // delay plus the gap between them.
        int depth = WorldGeneration.world.biomeDepth;
        ProstheticsPlugin.Log?.LogInfo($"[Omens] layer {depth + 1}: capsule={capsule} servitor={servitor}");
        // Nothing is sent when the layer holds neither item, so clients stay silent too.
        if (capsule || servitor) GallanixMPBridge.SendLayerOmen(depth, capsule, servitor);

        yield return SayOwnLines(capsule, servitor, () => gen == _generation);
    }

    // Host told us which omens belong to the layer at this depth. We didn't
    // generate this layer, so we can't work that out ourselves.
    public static void RemoteOmen(int depth, bool capsule, bool servitor)
    {
        int gen = ++_remoteGeneration;
        var p = ProstheticsPlugin.Instance;
        if (p != null && p.isActiveAndEnabled) p.StartCoroutine(RemoteCo(gen, depth, capsule, servitor));
    }

    static IEnumerator RemoteCo(int gen, int depth, bool capsule, bool servitor)
    {
        // The host can be ahead of us. Wait until we are on the same layer and
        // it is ready, so the ArrivalDelay runs from our own arrival.
        float waited = 0f;
        // Allows twice MaxWait (180s) because the host may be a whole layer ahead of this client.
        while (waited < MaxWait * 2f && (!Ready() || WorldGeneration.world.biomeDepth != depth))
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
        // A timeout, or being on a different depth, drops the omen instead of speaking it on the
        // wrong layer.
        if (gen != _remoteGeneration || WorldGeneration.world == null
            || WorldGeneration.world.biomeDepth != depth)
        {
            ProstheticsPlugin.Log?.LogInfo(
                $"[Omens] host omen for layer {depth + 1} dropped (never reached it here)");
            yield break;
        }
        yield return new WaitForSecondsRealtime(ArrivalDelay);
        // A newer host omen bumps _remoteGeneration and cancels this one.
        if (gen != _remoteGeneration || !Ready()) yield break;
        ProstheticsPlugin.Log?.LogInfo(
            $"[Omens] host omen for layer {depth + 1}: capsule={capsule} servitor={servitor}");
        yield return SayOwnLines(capsule, servitor, () => gen == _remoteGeneration);
    }

    // When a layer holds both items, the servitor line follows the capsule
    // line after LineGap.
    static IEnumerator SayOwnLines(bool capsule, bool servitor, System.Func<bool> still)
    {
        if (capsule) SayOwn(CapsuleLine, DuneCapsuleLine);
        if (capsule && servitor)
        {
            yield return new WaitForSecondsRealtime(LineGap);
            // Rechecked after the gap, so a layer change between the two lines drops the servitor
            // line.
            if (!still()) yield break;
        }
        if (servitor) SayOwn(ServitorLine, DuneServitorLine);
    }

    /// <summary>
    /// Needs a finished world, a live local body and no pending load. All three must hold.
    /// </summary>
    static bool Ready()
    {
        var wg = WorldGeneration.world;
        var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        return wg != null && !wg.generatingWorld && body != null && body.alive
               && !ProstheticsLoadOnReady.Pending;
    }

    static void SayOwn(string line, string duneLine)
    {
        var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body != null && body.alive)
            GallanixMPBridge.SayOwn(body, CharacterVoice.Pick(body, line, duneLine), true);
    }
}

internal static class CharacterVoice
{
    public const int Milky = 1;
    public const int Dune = 2;

    /// <summary>
    /// Picks a Milky or Dune variant of a line when the body is one of them.
    /// The fallback is always the original line, so characters without a
    /// variant keep theirs.
    /// </summary>
    public static string Pick(Body body, string line, string duneLine = null, string milkyLine = null)
    {
        // A null body gets type 0, which matches neither variant, so the original line is used.
        int type = body != null ? body.charType : 0;
        if (type == Dune && !string.IsNullOrEmpty(duneLine)) return duneLine;
        if (type == Milky && !string.IsNullOrEmpty(milkyLine)) return milkyLine;
        return line;
    }
}
