using System;
using System.Collections;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Prion disease as a per-Body component. Three stages: every 7 min (stage
/// timer) the next stage arrives, and a tick lands every 5 → 2 → 1 min (own
/// tick timer): the tick warns with a 2 s brain-shake ramp, then the stage's
/// effects hit the brain. Stage timer and tick timer are persisted. Braingrow
/// cures stages; mindwipe cures it. Synced between host and clients.
/// </summary>
internal class PrionDisease : MonoBehaviour
{
    public const int MaxStage = 3;
    // One full stage per 7 minutes of run.
    public const float StageMinutes = 7f;
    // Brain points lost per tick.
    public const float BrainPerTick = 1f;
    public const float Stage1TickMinutes = 5f;
    public const float Stage2TickMinutes = 2f;
    public const float Stage3TickMinutes = 1f;
    // Share of the current INT level's experience band lost per stage-3 tick.
    public const float Stage3XpLossFraction = 0.2f;
    // Warning before each effect tick: an increasing brain shake.
    public const float WarningSeconds = 2f;
    public const float ShakeRampPerSecond = 0.1f;

    private const int FxLevelUp = 1;
    private const int FxPrionCured = 6;
    private const int FxSkillDrop = 8;

    // The tick cadence speeds up with the disease: stage 1 every five
    // minutes, 2 every two, 3 every one.
    private static float TickSecondsFor(int stage) =>
        (stage >= 3 ? 1f : stage == 2 ? 2f : 5f) * 60f;

    public int Stage; // 0 = healthy
    private Body _body;
    private float _stageTimer;
    private float _tickTimer;
    private Coroutine _warning;
    // Client-side stage re-push so a desynced peer self-heals without
    // waiting for the next cure/infect event.
    private float _heartbeatT;
    private const float HeartbeatSeconds = 15f;

    public float StageTimer => _stageTimer;
    public float TickTimer => _tickTimer;

    public static PrionDisease Get(Body b) =>
        b != null ? b.GetComponent<PrionDisease>() : null;

    public static int StageOf(Body b)
    {
        var p = Get(b);
        return p != null ? p.Stage : 0;
    }

    public static bool Active(Body b) => StageOf(b) > 0;

    /// <summary>Infect: a healthy body gets stage 1.</summary>
    public static void Infect(Body body)
    {
        if (body == null) return;
        var p = Get(body);
        if (p == null)
        {
            p = body.gameObject.AddComponent<PrionDisease>();
            p._body = body;
        }
        // Only a healthy body is infected; an infected one keeps its stage and timers.
        if (p.Stage < 1)
        {
            p.Stage = 1;
            p._stageTimer = 0f;
            p._tickTimer = 0f;
            Broadcast(body);
            ProstheticsPlugin.Log?.LogInfo($"[Prion] infection established (stage 1)");
        }
    }

    /// <summary>Restore a saved infection (load path): fixed stage, no infect events.</summary>
    public static void Restore(Body body, int stage, float stageTimer, float tickTimer)
    {
        // A stage of 0 or less does nothing and never cures an existing infection. Nothing is
        // broadcast here; callers send it to peers.
        if (body == null || stage <= 0) return;
        var p = Get(body) ?? body.gameObject.AddComponent<PrionDisease>();
        p._body = body;
        p.Stage = Mathf.Clamp(stage, 1, MaxStage);
        p._stageTimer = Mathf.Clamp(stageTimer, 0f, StageMinutes * 60f);
        // Out-of-range timers clamp: a tick timer of 500 at stage 2 becomes 120, so the tick fires
        // on the next Update.
        p._tickTimer = Mathf.Clamp(tickTimer, 0f, TickSecondsFor(p.Stage));
        ProstheticsPlugin.Log?.LogInfo(
            $"[Prion] restored stage {p.Stage} (stage timer {p._stageTimer:0.#}s, tick timer {p._tickTimer:0.#}s)");
    }

    /// <summary>Push a body's stage to every peer (no-op offline).</summary>
    public static void Broadcast(Body body)
    {
        if (ProstheticsPlugin.GallanixEnabled)
            GallanixMPBridge.SendPrionState(body, StageOf(body));
    }

    /// <summary>Remote: mirror a peer's stage — spawn/refresh (stage 1-3) or cure (stage 0).</summary>
    public static void RemoteApplyStage(Body body, int stage)
    {
        if (body == null) return;
        if (stage <= 0)
        {
            var c = Get(body);
            if (c != null) UnityEngine.Object.Destroy(c);
            return;
        }
        var p = Get(body) ?? body.gameObject.AddComponent<PrionDisease>();
        p._body = body;
        int next = Mathf.Clamp(stage, 1, MaxStage);
        if (p.Stage != next) // timers restart only on a stage change; resends merely refresh
        {
            p._stageTimer = 0f;
            p._tickTimer = 0f;
        }
        p.Stage = next;
    }

    /// <summary>
    /// Remote: a peer's full state — stage plus both timers.
    /// </summary>
    public static void RemoteApplyState(Body body, int stage, float stageTimer, float tickTimer)
    {
        if (body == null) return;
        if (stage <= 0)
        {
            var c = Get(body);
            if (c != null) UnityEngine.Object.Destroy(c);
            return;
        }
        var p = Get(body) ?? body.gameObject.AddComponent<PrionDisease>();
        p._body = body;
        // Unlike RemoteApplyStage, the peer's timers are taken even when the stage is unchanged.
        p.Stage = Mathf.Clamp(stage, 1, MaxStage);
        p._stageTimer = Mathf.Clamp(stageTimer, 0f, StageMinutes * 60f);
        p._tickTimer = Mathf.Clamp(tickTimer, 0f, TickSecondsFor(p.Stage));
    }

    /// <summary>
    /// Set an exact stage (0 = full cure). Stage is clamped to 0..MaxStage.
    /// </summary>
    public static void SetStage(Body body, int stage)
    {
        if (body == null) return;
        stage = Mathf.Clamp(stage, 0, MaxStage);
        if (stage <= 0)
        {
            // Stage 0 goes through Cure, so the cure effect, the broadcast and the component
            // removal all happen.
            Cure(body, MaxStage);
            return;
        }
        // Restore resets the timers; then the new stage goes to peers.
        Restore(body, stage, 0f, 0f);
        Broadcast(body);
    }

    /// <summary>Cure up to <paramref name="stages"/>; returns stages removed (removal broadcasts to peers).</summary>
    public static int Cure(Body body, int stages)
    {
        var p = Get(body);
        if (p == null || p.Stage <= 0 || stages <= 0) return 0;
        int removed = p.Stage;
        // Curing 1 from stage 3 leaves 2 and returns 1; curing 5 from stage 2 leaves 0 and returns
        // 2.
        p.Stage = Mathf.Max(0, p.Stage - stages);
        // Any cure resets both timers, so the next advance is a full 7 minutes away.
        p._stageTimer = 0f;
        p._tickTimer = 0f;
        Broadcast(body);
        ProstheticsPlugin.Log?.LogInfo($"[Prion] cured {removed} → {p.Stage}");
        if (p.Stage <= 0)
        {
            // Cure effect on the body.
            GallanixMPBridge.RouteBodyFx(body, FxPrionCured);
            // Destroy is deferred to the end of the frame, so p.Stage is still readable on the
            // return line; OnDestroy clears the shake.
            Destroy(p);
        }
        return removed - p.Stage;
    }

    private void Awake()
    {
        if (_body == null) _body = GetComponent<Body>();
    }

    /// <summary>The simulating peer: always offline, otherwise only the local player's body.</summary>
    private bool RunsHere()
    {
        // Offline every body simulates. Online only the local player's body does, and other copies
        // only mirror the stage.
        if (!ProstheticsPlugin.GallanixEnabled) return true;
        var cp = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        return cp != null && ReferenceEquals(cp, _body);
    }

    private void Update()
    {
        if (_body == null || !_body.alive || Stage <= 0) return;
        if (!RunsHere()) return;

        // Re-push the stage occasionally (clients only).
        if (ProstheticsPlugin.GallanixEnabled && GallanixMPBridge.IsClient())
        {
            _heartbeatT += Time.deltaTime;
            if (_heartbeatT >= HeartbeatSeconds)
            {
                _heartbeatT = 0f;
                Broadcast(_body);
            }
        }

        if (Stage < MaxStage)
        {
            _stageTimer += Time.deltaTime;
            if (_stageTimer >= StageMinutes * 60f)
            {
                _stageTimer = 0f;
                Stage++;
                _tickTimer = 0f; // the new stage's first tick comes a full interval later
                Broadcast(_body);
                ProstheticsPlugin.Log?.LogInfo($"[Prion] advanced to stage {Stage}");
            }
        }

        _tickTimer += Time.deltaTime;
        // Stage 2 ticks every 120 s; a stage below 2, 0 included, maps to 300 s.
        if (_tickTimer < TickSecondsFor(Stage)) return;

        // The timer resets when the warning starts, so the next interval counts from here. If a
        // warning is still running, this tick is dropped.
        _tickTimer = 0f;
        if (_warning == null) _warning = StartCoroutine(WarnThenTick());
    }

    /// <summary>2 s of increasing brain shake, then the stage's tick.</summary>
    private IEnumerator WarnThenTick()
    {
        float t = 0f;
        while (t < WarningSeconds)
        {
            // A cure or death mid-warning aborts with no tick and clears the shake.
            if (Stage <= 0 || _body == null || !_body.alive)
            {
                if (_body != null) _body.brainShakeIntensity = 0f;
                _warning = null;
                yield break;
            }
            t += Time.deltaTime;
            // Ramps linearly to 2 × 0.1 = 0.2 at the end of the warning.
            _body.brainShakeIntensity = t * ShakeRampPerSecond;
            yield return null;
        }
        _body.brainShakeIntensity = 0f;
        _warning = null;
        Tick();
    }

    private void OnDestroy()
    {
        if (_body != null) _body.brainShakeIntensity = 0f;
    }

    private void Tick()
    {
        Vitals.Apply(_body, -BrainPerTick, 0f, 0f, 0f, 0f, 0f);

        // Stage 2 drops held items; stage 3 also burns INT experience.
        bool drop = Stage >= 2, burnInt = Stage >= 3;
        if (drop || burnInt)
        {
            // The stage-2/3 symptoms are sent to the body's owner; when they
            // can't be sent they apply here.
            if (!GallanixMPBridge.SendPrionSymptom(_body, drop, burnInt))
                ApplySymptoms(_body, drop, burnInt);
        }
        ProstheticsPlugin.Log?.LogInfo(
            $"[Prion] stage {Stage} tick: -{BrainPerTick} brain (next in {TickSecondsFor(Stage) / 60f:0.#} min)");
    }

    /// <summary>The stage-2/3 symptoms, applied on the body's own peer.</summary>
    internal static void ApplySymptoms(Body body, bool drop, bool burnInt)
    {
        if (body == null) return;
        if (drop) DropEverythingHeld(body);
        if (burnInt) BurnIntExperience(body);
    }

    /// <summary>Drop every item in every hand slot.</summary>
    private static void DropEverythingHeld(Body body)
    {
        var slots = body.slots;
        if (slots == null) return;
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i] == null || !slots[i].isHand) continue;
            if (!body.HoldingItem(i)) continue;
            body.DropItem(i);
        }
    }

    /// <summary>Stage 3: remove 20% of the current INT level's experience
    /// band, dropping INT a level whenever the experience runs past the
    /// level's floor (never below 1).</summary>
    private static void BurnIntExperience(Body body)
    {
        Skills skills = body.skills;
        if (skills == null) return;

        // Example: minINT 100 and maxINT 200 give a band of 100, so 20 experience is removed per
        // tick.
        float span = Mathf.Max(0, skills.maxINT - skills.minINT);
        float toRemove = span * Stage3XpLossFraction;
        if (toRemove <= 0f) return;

        int oldInt = skills.INT;
        // Each pass takes what lies above the level's floor. If more remains, INT drops and the
        // rest comes off the top of the lower level's band. The amount stays sized by the starting
        // band.
        while (toRemove > 0f)
        {
            float intoLevel = skills.expINT - skills.minINT;
            if (toRemove <= intoLevel)
            {
                skills.expINT -= toRemove; // partial: ends up between thresholds
                break;
            }
            toRemove -= intoLevel;
            skills.expINT = skills.minINT;
            // At INT 1 the experience stays at the floor and the remainder is discarded.
            if (skills.INT <= 1) break; // floor: INT never drops below 1
            skills.INT--;
            skills.UpdateExpBoundaries();
        }
        if (skills.INT != oldInt)
        {
            // Tell the body's peers about the demotion.
            GallanixMPBridge.RouteBodyFx(body, FxSkillDrop);
            ProstheticsPlugin.Log?.LogInfo($"[Prion] INT demoted {oldInt} → {skills.INT}");
        }

        // Sent on every burn, whether or not INT was demoted.
        GallanixMPBridge.RouteBodyFx(body, FxLevelUp);
    }
}

/// <summary>No brain regeneration while diseased.</summary>
[HarmonyPatch(typeof(Body), "Update")]
internal static class PrionBrainRegenSuppressionPatch
{
    private static void Prefix(Body __instance, out float __state)
    {
        // Brain health before Update runs; the postfix puts it back if it rose.
        __state = __instance != null ? __instance.brainHealth : 0f;
    }

    // Last: brain health raised by other Body.Update postfixes is also undone
    // while diseased.
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Body __instance, float __state)
    {
        if (__instance == null || !PrionDisease.Active(__instance)) return;
        // Only increases are undone, so brain damage taken during the frame stays.
        if (__instance.brainHealth > __state)
            __instance.brainHealth = __state;
    }
}
