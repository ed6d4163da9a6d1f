using UnityEngine;

// Layer-generation watcher: reports every finished layer to the omens, detected as the
// falling edge of WorldGeneration.generatingWorld (a plain property read each frame).
internal class LayerOmenWatcher : MonoBehaviour
{
    private bool _wasGenerating;

    private void Update()
    {
        WorldGeneration wg = WorldGeneration.world;
        // The edge is cleared when there is no world, so the next world cannot fire on a stale
        // true.
        if (wg == null) { _wasGenerating = false; return; }
        bool now = wg.generatingWorld;
        // Falling edge, except under the tutorial scene override.
        if (_wasGenerating && !now && wg.biomeOverride != WorldGeneration.OverrideSceneType.Tutorial)
            LayerOmens.LayerGenerated();
        _wasGenerating = now;
    }
}
