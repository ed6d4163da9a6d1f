// Stand-in for the game's traps and hazards: only the members this plug-in uses (the message methods it patches).
using System.Runtime.CompilerServices;
using UnityEngine;

public class TurretScript : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Start() { } }
public class CeilingTurret : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Start() { } }
public class SpikeStabberScript : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Start() { } }
public class LaserDroneScript : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Start() { } }
public class PistonScript : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Start() { } }
public class FanTrap : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Start() { } }
public class JumpPadScript : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Start() { } }
public class BearTrap : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Start() { } }
public class MineScript : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { } }
public class CoilScript : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { } }
public class SoundCannon : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Update() { } }
public class BarbedFence : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Update() { } }
// Render messages: with no renderer, the hazard sends its own each frame, as a visible object would get it.
public class GunmineScript : MonoBehaviour { void Update() => OnWillRenderObject(); [MethodImpl(MethodImplOptions.NoInlining)] void OnWillRenderObject() { } }
public class SawbladeScript : MonoBehaviour { void Update() => OnWillRenderObject(); [MethodImpl(MethodImplOptions.NoInlining)] void OnWillRenderObject() { } }

// Radioactive objects irradiate the player nearby.
public class RadioactiveObject : MonoBehaviour
{
    public float range = 5f, strength = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        var body = PlayerCamera.main?.body;
        if (body != null && Vector2.Distance(body.transform.position, transform.position) < range)
            body.radiationSickness += strength * Time.deltaTime;
    }
}

// Broken glass on the floor cuts a foot of a body that lands on it, and breaks.
public class GroundGlass : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnCollisionEnter2D(Collision2D collision)
    {
        var body = collision?.gameObject != null ? collision.gameObject.GetComponent<Body>() : null;
        if (body?.limbs == null || transform.position.y >= body.transform.position.y) return;
        var foot = body.limbs[Random.value > 0.5f ? 11 : 14];
        if (foot.dismembered) return;
        foot.skinHealth -= 5f;
        foot.bleedAmount += 2f;
        Destroy(gameObject);
    }
}
