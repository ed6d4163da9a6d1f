// Stand-in for the game's screen helpers (darkness, pause), creatures, corpses and the grappling hook: only the members this plug-in uses.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GlobalDark : MonoBehaviour
{
    public static GlobalDark main;
    float darkAmount, current;
    bool stayDark;

    void Awake() => main = this;
    public void SetDarkAmount(float amount) => darkAmount = Mathf.Clamp01(amount);
    public void SetStayDark(bool stay) => stayDark = stay;
    public void Darken() => current = darkAmount;
    void Update() { if (!stayDark) current = Mathf.MoveTowards(current, 0f, Time.deltaTime); }
}

public class PauseHandler : MonoBehaviour
{
    public static PauseHandler main;
    public static bool paused;
    public bool isPaused;

    void Awake() => main = this;
    void LateUpdate()
    {
        if (paused == isPaused) return;
        paused = isPaused;
        Time.timeScale = paused ? 0f : 1f;
    }
}

// A creature that hunts the player and bites limbs.
public class SpiderHandler : MonoBehaviour
{
    public float aggro = 0.5f, retreatHealth = 20f, seeDistance = 8f, moveTime = 1f, stunTime, venomAmount = 5f;
    public Vector2 target;
    float biteTimer, moveTimer;
    bool metPlayer;

    void Update()
    {
        float dt = Time.deltaTime;
        if (stunTime > 0f) { stunTime -= dt; return; }
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body == null || !body.alive) return;
        var self = GetComponent<BuildingEntity>();
        bool retreat = self != null && self.health < retreatHealth;
        float dist = Vector2.Distance(transform.position, body.transform.position);
        if (dist > seeDistance) return;
        // Meeting the creature frightens the player.
        if (!metPlayer) { metPlayer = true; body.horrifiedLevel = Mathf.Min(100f, body.horrifiedLevel + 10f); }
        target = body.transform.position;
        if ((moveTimer += dt) >= moveTime)
            transform.position = Vector2.MoveTowards(transform.position, retreat ? (Vector2)transform.position * 2f - target : target, dt * 3f * (0.5f + aggro));
        if (retreat || dist > 1f || (biteTimer -= dt) > 0f) return;
        biteTimer = 2f - aggro;
        var alive = System.Array.FindAll(body.limbs, l => l != null && !l.dismembered);
        if (alive.Length > 0) DamageLimb(alive[Random.Range(0, alive.Length)]);
    }

    public void PlayThreatMusic() => Debug.Log("ALERT: threat music");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageLimb(Limb limb)
    {
        if (limb == null || limb.body == null) return;
        Debug.Log("[Spider] " + name + " bites " + limb.name);
        limb.ImpactDamage(10f);
        limb.body.venomTotal += venomAmount;
        limb.body.venomCurrent += venomAmount;
    }
}

public class SpiderHandlerTBE : SpiderHandler { }

public class ElderThornbackBehaviour : MonoBehaviour { }

// A dead body: seeing it frightens and upsets the player, breaking it upsets them.
public class CorpseScript : MonoBehaviour
{
    bool seen;

    // The renderer would call OnWillRenderObject when the corpse is on screen: here, when the player is near.
    void Update()
    {
        Body player = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (player != null && player.gameObject != gameObject && Vector2.Distance(player.transform.position, transform.position) < 10f) OnWillRenderObject();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnWillRenderObject()
    {
        if (seen) return;
        seen = true;
        Body player = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (player == null) return;
        player.talker?.Talk(Locale.GetCharacter(player.totalHappiness < 10f ? "seecorpsesuicidal" : player.traumaAmount > 50f ? "seecorpsedesensitized" : "seecorpse"));
        player.happiness -= 10f;
        player.traumaAmount += 5f;
        player.horrifiedLevel = Mathf.Min(100f, player.horrifiedLevel + 20f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        Body player = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (player == null || !seen) return;
        player.talker?.Talk(Locale.GetCharacter("breakcorpse"));
        player.happiness -= 5f;
        player.sicknessAmount += 5f;
    }
}

// The grappling hook item: fire, latch and pull the body to the hook; use again to retract.
public class GrapplingHook : MonoBehaviour
{
    public Transform barrel;
    public Rigidbody2D hook;
    bool fired, hookLatched, pulling;
    float flightTime;
    Body user;

    public void Use(Body body)
    {
        user = body;
        if (hook == null) { hook = new GameObject("Hook").AddComponent<Rigidbody2D>(); }
        if (!fired)
        {
            fired = true; flightTime = 0f;
            hook.transform.position = barrel != null ? barrel.position : transform.position;
            hook.velocity = new Vector2(body.isRight ? 15f : -15f, 15f);
        }
        else { fired = hookLatched = pulling = false; hook.velocity = Vector2.zero; }
    }

    void Update()
    {
        if (!fired || hook == null) return;
        float dt = Time.deltaTime;
        if (!hookLatched)
        {
            hook.transform.position += (Vector3)(hook.velocity * dt);
            if ((flightTime += dt) >= 0.5f) { hookLatched = pulling = true; hook.velocity = Vector2.zero; }
        }
        else if (pulling && user != null)
        {
            user.transform.position = Vector2.MoveTowards(user.transform.position, hook.transform.position, dt * 10f);
            if (Vector2.Distance(user.transform.position, hook.transform.position) < 0.5f) { fired = hookLatched = pulling = false; }
        }
    }
}
