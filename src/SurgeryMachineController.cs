using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;

// Surgery Servitor runtime / greeting / authority logic plus the surgery
// UI controller. With multiplayer on, one side runs the authoritative logic
// and broadcasts state; the others mirror it.

internal class SurgeryMachineController : MonoBehaviour
{
    // ---- greeting / wake ------------------------------------------------
    private const float GreetRange = 7f;          // Servitor's greeting range
    private bool _greeted;                        // sent once per wake up
    // The machine reacts to whoever wakes it before it talks. Expie gets a
    // jump-scare + a reaction line; Bolt and Dunestalker just stare at the
    // machine. The greeting waits until the reaction line has played out.
    private bool _expieReacted;
    private bool _expieSpeaking;
    private float _expieWaitT;
    private const float MaxExpieWait = 8f;

    // ---- wake ------------------------------------------------------------
    private const float WakeDur = 0.5f;
    private bool _awoke;                          // true once the machine is awake
    private bool _waking;                         // sleep-over intro playing
    private float _wakeT;

    // Phases shared between the authoritative broadcast and local state.
    //  Asleep  -> SleepSprite (or OpenSprite if sleep art missing)
    //  Waking  -> SleepOverSprite (or SleepSprite ?? OpenSprite)
    //  Open    -> OpenSprite (or ClosedSprite if open art missing)
    //  Spent   -> ClosedSprite (or OpenSprite)
    private enum Phase { Asleep, Waking, Open, Spent }

    // Interval-blink overlay support.
    private const float BlinkPeriod = 15f;
    private const float BlinkDur = 0.5f;
    private SpriteRenderer _sr;
    private BuildingEntity _be;
    private Light2D _light;
    private SpriteRenderer _overlaySr;
    private float _blinkT;
    private bool _burst;

    private void Awake()
    {
        _sr = GetComponent<SpriteRenderer>();
        _be = GetComponent<BuildingEntity>();
        // Art-less machines use no SleepSprite, so they must start awoken.
        _awoke = SurgeryMachine.SleepSprite == null;
    }

    private void EnsureOverlay()
    {
        // Returns without creating anything when the overlay art or the main renderer is missing,
        // so callers must still null-check _overlaySr.
        if (_overlaySr != null || SurgeryMachine.OpenSometimesSprite == null || _sr == null) return;
        GameObject go = new GameObject("OpenSometimesOverlay");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.zero;
        _overlaySr = go.AddComponent<SpriteRenderer>();
        _overlaySr.sprite = SurgeryMachine.OpenSometimesSprite;
        _overlaySr.sortingLayerID = _sr.sortingLayerID;
        // One above the main renderer on the same layer, so the overlay draws on top of it.
        _overlaySr.sortingOrder = _sr.sortingOrder + 1;
        _overlaySr.enabled = false;
    }

    private void UpdateOverlayBlink()
    {
        bool live = _awoke && usesLeft > 0 && !_burst;
        if (!live)
        {
            // Asleep, spent or burst machines stop blinking: hide the overlay.
            if (_overlaySr != null) _overlaySr.enabled = false;
            return;
        }
        EnsureOverlay();
        if (_overlaySr == null) return;
        _blinkT += Time.deltaTime;
        // Subtracting keeps the leftover time, e.g. 15.52 s wraps to 0.02 s rather than 0.
        if (_blinkT >= BlinkPeriod + BlinkDur) _blinkT -= BlinkPeriod + BlinkDur;
        // Visible only during the last 0.5 s of each 15.5 s cycle.
        _overlaySr.enabled = _blinkT >= BlinkPeriod;
    }

    // ---- Light2D point light ----
    private static readonly Color LightOpen = new Color(0.027f, 0.980f, 0.988f);
    // Light emitter origin as a fraction of the sprite's bounds (centre
    // 0.5,0.5, bottom-left = 0,0).
    private static readonly Vector2 LightOriginFrac = new Vector2(0.92f, 0.87f);

    private void EnsureLight()
    {
        // Needs a sprite for its bounds, so the light is not created until one is assigned.
        if (_light != null || _sr == null || _sr.sprite == null) return;
        GameObject go = new GameObject("SurgeryLight");
        go.transform.SetParent(transform, false);
        Bounds b = _sr.sprite.bounds;
        // Example: sprite bounds min (-1,-1) and size (2,2) put the light at (-1+2*0.92,
        // -1+2*0.87) = (0.84, 0.74) in local space.
        go.transform.localPosition = new Vector3(b.min.x + b.size.x * LightOriginFrac.x,
                                                 b.min.y + b.size.y * LightOriginFrac.y, 0f);
        _light = go.AddComponent<Light2D>();
        _light.lightType = Light2D.LightType.Point;
        _light.pointLightInnerRadius = 0.30f;
        _light.pointLightOuterRadius = 4.5f;
        _light.intensity = 1.2f;
    }

    private void Update()
    {
        UpdateOverlayBlink();
        // Blink handling runs first so a burst machine still hides its overlay; after a burst
        // there is no UI range check, no authority logic and no broadcast.
        if (_burst) return;
        // Walking away closes the machine's UI for the local player.
        if (SurgeryUI.Active == this)
        {
            Body me = PlayerCamera.main?.body;
            if (me == null || me.sleeping || !me.conscious
                || Vector2.Distance(transform.position, me.transform.position) >= GreetRange)
                SurgeryUI.Close();
        }
        // With multiplayer off, every machine runs the authoritative logic itself.
        if (!ProstheticsPlugin.GallanixEnabled || GallanixMPBridge.SurgeryAuthoritative())
        {
            UpdateAuthoritative();
            BroadcastState();
        }
        else
        {
            UpdateMirror();
        }
    }

    // ---- greet / wake -------------------------------
    // Authoritative logic run every frame. It drives the wake/greet and the
    // Expie reaction off whoever is near.
    private void UpdateAuthoritative()
    {
        // While the machine is fully asleep the authority re-reads the starting count every frame,
        // so uses are fixed only once waking begins.
        if (!_awoke && !_waking) usesLeft = SurgeryMachine.InitialUses();
        // The branch order matters: a wake in progress always finishes, a spent machine neither
        // wakes nor greets, and a remote player's proximity is checked before the local one.
        if (_waking)
        {
            _wakeT += Time.deltaTime;
            // Greets at the end of the wake only if the local player is in range; a wake started
            // by a remote player alone stays silent here.
            if (_wakeT >= WakeDur) { _waking = false; _awoke = true; RefreshSprite(); if (!_greeted && LocalNear()) { GreetPlayer(); _greeted = true; } }
        }
        else if (usesLeft <= 0) { }
        else if (!_awoke && GallanixMPBridge.SurgeryAnyRemotePlayerNear(transform.position, GreetRange))
        {
            // A remote player near wakes the machine for everyone.
            BeginWake();
        }
        else
        {
            Body body = PlayerCamera.main?.body;
            if (body == null || !body.alive) return;
            if (_expieSpeaking)
            {
                _expieWaitT += Time.deltaTime;
                // The greeting goes ahead once the reaction line finishes, or after MaxExpieWait
                // seconds if the talker never reports it finished.
                if ((body.talker == null || body.talker.FinishedTalking()) || _expieWaitT >= MaxExpieWait)
                { _expieSpeaking = false; WakeOrGreet(); }
            }
            else if (Vector2.Distance(transform.position, body.transform.position) >= GreetRange) { }
            else if (!_expieReacted) { ExpieReact(body); _expieReacted = true; _expieSpeaking = true; _expieWaitT = 0f; }
            else WakeOrGreet();
        }
    }

    // Non-authoritative side: the wake comes from the broadcast state; only the
    // local reaction and greeting run here.
    private void UpdateMirror()
    {
        // A mirror never starts a wake itself: it waits for the broadcast phase to set _awoke,
        // then runs only the local reaction and greeting.
        if (usesLeft <= 0 || !_awoke) return;
        Body body = PlayerCamera.main?.body;
        if (body == null || !body.alive) return;
        if (_expieSpeaking)
        {
            _expieWaitT += Time.deltaTime;
            if ((body.talker == null || body.talker.FinishedTalking()) || _expieWaitT >= MaxExpieWait)
            {
                _expieSpeaking = false;
                if (!_greeted) { GreetPlayer(); _greeted = true; }
            }
        }
        else if (Vector2.Distance(transform.position, body.transform.position) >= GreetRange) { }
        else if (!_expieReacted) { ExpieReact(body); _expieReacted = true; _expieSpeaking = true; _expieWaitT = 0f; }
        else if (!_greeted) { GreetPlayer(); _greeted = true; }
    }

    // Proximity check for locals.
    private bool LocalNear()
    {
        Body me = PlayerCamera.main?.body;
        return me != null && me.alive && Vector2.Distance(transform.position, me.transform.position) < GreetRange;
    }

    // Change detection for the broadcast.
    private int _lastSentUses = -1;
    /// <summary>
    /// -1 matches no real count or phase, so the first BroadcastState always sends.
    /// </summary>
    private int _lastSentPhase = -1;

    // The machine's current phase.
    private int CurrentPhase()
    {
        // Spent is tested first, so a machine with no uses reports Spent even while _awoke is
        // true; ApplyNetState relies on this because it has no Spent case.
        if (usesLeft <= 0) return (int)Phase.Spent;
        if (_awoke) return (int)Phase.Open;
        if (_waking) return (int)Phase.Waking;
        return (int)Phase.Asleep;
    }

    // Re-broadcast on a change plus a ~2 s heartbeat so a late-joining client converges.
    private const float SyncInterval = 2f;
    private float _syncT;
    private void BroadcastState()
    {
        if (!ProstheticsPlugin.GallanixEnabled) return;
        int phase = CurrentPhase();
        _syncT += Time.deltaTime;
        // Sends only on a change in uses or phase, or once _syncT reaches SyncInterval since the
        // last send.
        if (usesLeft == _lastSentUses && phase == _lastSentPhase && _syncT < SyncInterval) return;
        GallanixMPBridge.SendSurgeryState(gameObject, usesLeft, phase);
        _lastSentUses = usesLeft;
        _lastSentPhase = phase;
        _syncT = 0f;
    }

    /// <summary>
    /// -1 matches no index, so the first depleted line can be any of them.
    /// </summary>
    private int _lastDepleted = -1;

    // Visual state the UI may read.
    public int usesLeft = 2;

    // ---- greeting line sets ---------------------------
    private static string[] GreetDefault => new[] {
        ModLocale.T("servitor.idle_1"),
        ModLocale.T("servitor.idle_2"),
        ModLocale.T("servitor.idle_3"),
        ModLocale.T("servitor.idle_4"),
        ModLocale.T("servitor.idle_5"),
    };
    /// <summary>
    /// Each access builds a new array through ModLocale.T, so the lines follow the current locale.
    /// </summary>
    private static string[] GreetInjured => new[] {
        ModLocale.T("servitor.hurt_1"),
        ModLocale.T("servitor.hurt_2"),
        ModLocale.T("servitor.hurt_3"),
        ModLocale.T("servitor.hurt_4"),
        ModLocale.T("servitor.hurt_5"),
        ModLocale.T("servitor.hurt_6"),
    };
    /// <summary>
    /// With a single entry, augmented players always get the same greeting.
    /// </summary>
    private static string[] GreetProsthetic => new[] {
        ModLocale.T("servitor.augmented_1"),
    };
    // "Empty" answers for a spent machine — never the per-condition sets.
    private static string[] Depleted => new[] {
        ModLocale.T("servitor.empty_1"),
        ModLocale.T("servitor.empty_2"),
        ModLocale.T("servitor.empty_3"),
        ModLocale.T("servitor.empty_4"),
        ModLocale.T("servitor.empty_5"),
        ModLocale.T("servitor.empty_6"),
    };
    private string NextDepletedLine()
    {
        if (Depleted.Length == 0) return "";
        int i = UnityEngine.Random.Range(0, Depleted.Length);
        // Avoids repeating the previous line: with 6 lines, a roll equal to the last index 5
        // becomes 0.
        if (Depleted.Length > 1 && i == _lastDepleted) i = (i + 1) % Depleted.Length;
        _lastDepleted = i;
        return Depleted[i];
    }
    private static bool HasProstheticLimbs(Body body)
    {
        if (body?.limbs == null) return false;
        foreach (Limb limb in body.limbs) if (limb != null && limb.GetComponent<ProstheticLimb>() != null) return true;
        return false;
    }
    /// <summary>
    /// Injured means any limb dismembered, broken, infected, bleeding above 0.5, or with muscle or
    /// skin health below 75; otherwise the body's disfigured flag decides.
    /// </summary>
    private static bool IsInjured(Body body)
    {
        // A body with no limbs list counts as uninjured, even if disfigured.
        if (body?.limbs == null) return false;
        foreach (Limb limb in body.limbs)
        {
            if (limb == null) continue;
            if (limb.dismembered) return true;
            if (limb.broken || limb.infected || limb.bleedAmount > 0.5f) return true;
            if (limb.muscleHealth < 75f || limb.skinHealth < 75f) return true;
        }
        return body.disfigured;
    }

    private void Start()
    {
        // Only the authority seeds the count; a mirror keeps the field's default until
        // ApplyNetState.
        if (!ProstheticsPlugin.GallanixEnabled || GallanixMPBridge.SurgeryAuthoritative()) usesLeft = SurgeryMachine.InitialUses();
        RefreshSprite();
        // Ambient sound source on the machine.
        AudioSource src = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
        SurgeryMachine.ConfigureAmbientSource(src);
    }

    // Art per phase, with a fallback chain:
    // Phase.Asleep   -> SleepSprite (or OpenSprite if sleep art missing).
    // Phase.Waking   -> SleepOverSprite (or SleepSprite ?? OpenSprite).
    // Phase.Open     -> OpenSprite (or ClosedSprite if open art missing).
    // Phase.Spent    -> ClosedSprite (or OpenSprite).
    // Single source of truth for the current state's art + physics + light.
    public void RefreshSprite()
    {
        // Without a renderer nothing else is refreshed either: no colliders and no light.
        if (_sr == null) return;
        Sprite sprite; bool blocking, lit;
        var phase = CurrentPhase();
        switch (phase)
        {
            case (int)Phase.Spent:
                sprite = SurgeryMachine.ClosedSprite ?? SurgeryMachine.OpenSprite;
                blocking = false; lit = false;
                break;
            case (int)Phase.Waking:
                sprite = SurgeryMachine.SleepOverSprite ?? SurgeryMachine.SleepSprite ?? SurgeryMachine.OpenSprite;
                blocking = false; lit = false;
                break;
            case (int)Phase.Asleep:
                sprite = SurgeryMachine.SleepSprite ?? SurgeryMachine.OpenSprite;
                blocking = false; lit = false;
                break;
            default: // Phase.Open
                sprite = SurgeryMachine.OpenSprite ?? SurgeryMachine.ClosedSprite;
                // Only the Open phase blocks movement and lights up.
                blocking = true; lit = true;
                break;
        }
        // If every fallback sprite is null, the current sprite stays.
        if (sprite != null) _sr.sprite = sprite;
        SurgeryMachine.BuildColliders(gameObject, blocking);
        // The light is created after the sprite is assigned, so its position uses that sprite's
        // bounds.
        EnsureLight();
        if (_light != null) { _light.color = LightOpen; _light.enabled = lit; }
    }

    // Spend one use. On the authority this decrements locally and the next
    // broadcast carries it; on a non-authoritative client it forwards the
    // request instead of decrementing directly.
    public void ConsumeUse()
    {
        // A non-authoritative client only forwards the request; its own count changes when the
        // authority's broadcast arrives.
        if (ProstheticsPlugin.GallanixEnabled && !GallanixMPBridge.SurgeryAuthoritative())
        {
            GallanixMPBridge.SendSurgeryUse(gameObject);
            return;
        }
        // Clamped so extra uses on a spent machine leave the count at 0.
        usesLeft = Mathf.Max(0, usesLeft - 1);
        RefreshSprite();
    }

    // ---- burst ------------------------------------------
    // Called from BuildingEntity.CheckDamage, which may run several times for
    // one hit — the flag makes it fire exactly once.
    public bool TryBurst()
    {
        // The flag is set before closing the UI and bursting, so a repeat call from the same
        // damage check returns at once.
        if (_burst) return false;
        _burst = true;
        if (SurgeryUI.Active == this) SurgeryUI.Close();
        SurgeryMachine.Burst(transform.position);
        return true;
    }

    // ---- speech + UI ------------------------------
    // Say shows the line locally and sends it to peers; SayLocal only shows it.
    public void Say(string line)
    {
        // Empty lines are dropped and never sent to peers.
        if (string.IsNullOrEmpty(line)) return;
        SayLocal(line);
        GallanixMPBridge.SendSurgerySay(gameObject, line);
    }
    public void SayLocal(string line)
    {
        if (string.IsNullOrEmpty(line)) return;
        // The machine's own bubble carries the lines: the first one borrows a
        // body talker's bubble prefab, later ones reuse it. The text is
        // revealed out of binary as the line plays.
        TextMeshPro bubble = EnsureBubble();
        // Falls back to a camera alert when no bubble can be made.
        if (bubble != null) SurgeryDecodeText.Play(bubble, transform, line);
        else PlayerCamera.main?.DoAlert(line, false);
    }

    // Own bubble: cloned once from a body talker's textPrefab (the game's
    // native bubble), parented so it leaves with the machine.
    private TextMeshPro _bubble;
    private TextMeshPro EnsureBubble()
    {
        if (_bubble != null) return _bubble;
        Talker talker = PlayerCamera.main?.body?.talker;
        GameObject prefab = talker != null
            ? (talker.text != null ? talker.text.gameObject : talker.textPrefab) : null;
        // Without a local body talker no bubble is made; the next line tries again.
        if (prefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(prefab, transform.position, Quaternion.identity);
        if (go == null) return null;
        go.transform.SetParent(transform, true);
        _bubble = go.GetComponent<TextMeshPro>();
        // Cleared so any text carried over from the cloned talker bubble does not show.
        if (_bubble != null) _bubble.text = "";
        return _bubble;
    }

    public void OnUse()
    {
        if (ProstheticsPlugin.GallanixEnabled && !GallanixMPBridge.SurgeryAuthoritative())
            ProstheticsPlugin.Log?.LogInfo($"[Surgery] client OnUse on {name}: awoke={_awoke} waking={_waking} uses={usesLeft} burst={_burst}");
        // Order of checks: burst, spent, asleep, another game UI open, then open the surgery UI.
        if (_burst) return; // a burst machine no longer initiates anything
        // A spent machine answers with a depleted line even if it never woke.
        if (usesLeft <= 0) { Say(NextDepletedLine()); return; }
        // An asleep machine must wake first before offering prosthetics.
        if (!_awoke) { BeginWake(); return; }
        if (ProstheticEye.IsAnyGameUIOpen()) return;
        SurgeryUI.Open(this);
    }

    private void GreetPlayer()
    {
        Body body = PlayerCamera.main?.body;
        // E.g. specimenId 42 gives "#42".
        string specimenLabel = "#" + WoundView.specimenId.ToString();
        string[] pool = GreetDefault;
        if (body != null)
        {
            // Prosthetic limbs take priority over injuries when choosing the pool.
            if (HasProstheticLimbs(body)) pool = GreetProsthetic;
            else if (IsInjured(body)) pool = GreetInjured;
        }
        string line = Pick(pool);
        // Only lines containing {0} go through string.Format; other lines pass through unchanged.
        line = line.Contains("{0}") ? string.Format(line, specimenLabel) : line;
        Say(line);
        bool pendant = body != null && body.FindByIdThorough("pandora_box", out _);
        if (body != null && !RelicChipInstall.AlreadyInstalled(body))
            StartCoroutine(SayLater(pendant ? ReliquaryLine : RelicHint, SurgeryDecodeText.Duration(line)));
        CerebralExtractorRecipe.Unlock("servitor greeting");
        // The promise is granted only when the player does not already carry a pandora_box.
        if (!pendant) PandoraPromise.Grant("servitor greeting");
    }

    // Hint line — says how the Relic is used.
    private static string RelicHint => ModLocale.T("servitor.relic_hint");
    private static string ReliquaryLine => ModLocale.T("servitor.reliquary");
    public static string RelicReadyLine => ModLocale.T("servitor.relic_ready");
    private static string DuneReactLine => ModLocale.T("servitor.dune_react");
    private System.Collections.IEnumerator SayLater(string line, float delay)
    {
        yield return new WaitForSeconds(delay);
        // Skipped if the machine burst during the delay.
        if (!_burst) Say(line);
    }

    /// <summary>
    /// Returns "" for an empty pool, which Say ignores.
    /// </summary>
    private static string Pick(string[] arr) => (arr == null || arr.Length == 0) ? "" : arr[Random.Range(0, arr.Length)];

    // Begin the sleep-over wake-up — idempotent starter for the actual wake.
    private void BeginWake()
    {
        if (_waking || _awoke) return;
        _waking = true;
        _wakeT = 0f;
        SurgeryMachine.PlayWakeSound(transform.position);
        RefreshSprite();
    }

    // ---- authoritative-state network application -------------------

    // Apply a broadcast state snapshot.
    public void ApplyNetState(int uses, int phase)
    {
        // A Spent phase touches no flags; the received usesLeft alone makes CurrentPhase report
        // Spent.
        usesLeft = uses;
        switch (phase)
        {
        case (int)Phase.Waking:
            _awoke = false;
            // The wake sound plays only on the transition into Waking, not again for each
            // heartbeat that repeats the same phase.
            if (!_waking) { _waking = true; SurgeryMachine.PlayWakeSound(transform.position); }
            break;
        case (int)Phase.Open:
            _waking = false; _awoke = true; break;
        case (int)Phase.Asleep:
            _waking = false; _awoke = false; break;
        }
        RefreshSprite();
    }

    public void NetConsumeUse()
    {
        usesLeft = Mathf.Max(0, usesLeft - 1);
        RefreshSprite();
    }

    // Wake the machine if asleep, otherwise greet once.
    private void WakeOrGreet()
    {
        // Calls during the wake are ignored by BeginWake; the greeting comes from a later call
        // once _awoke is set.
        if (!_awoke) BeginWake();
        else if (!_greeted) { GreetPlayer(); _greeted = true; }
    }

    // The body walks into view of the machine → Expie gets a jump-scare, a
    // reaction line and a small vitals hit; Bolt and Dunestalker only turn
    // towards it.
    private void ExpieReact(Body body)
    {
        float happyBefore;
        string line;
        if (body.charType == (int)Character.BOLT || body.charType == (int)Character.DUNESTALKER)
        {
            // Bolt and Dunestalker: a sudden turn towards the machine and a
            // short reaction line.
            body.overrideLookTime = 0.6f;
            body.overrideLookPos = transform.position;
            // Bolt gets only "...".
            string reaction = body.charType == (int)Character.DUNESTALKER ? DuneReactLine : "...";
            if (body.talker != null) GallanixMPBridge.SayOwn(body, reaction, true);
        }
        else
        {
            // Mood is read before Vitals.Apply, so the reaction line reflects the player before
            // the scare.
            happyBefore = body.totalHappiness;
            Vitals.Apply(body, 0f, 10f, 0f, -6f, 0f, 0f);
            body.eyeScareTime = 5.0f;
            body.overrideLookTime = 0.6f;
            body.overrideLookPos = transform.position;
            // Bands: above 20, 0 to 20, -20 up to 0, below -20.
            line = happyBefore > 20f ? ModLocale.T("servitor.react_1")
                : happyBefore >= 0f ? ModLocale.T("servitor.react_2")
                : happyBefore >= -20f ? ModLocale.T("servitor.react_3")
                : ModLocale.T("servitor.react_4");
            if (body.talker != null) GallanixMPBridge.SayOwn(body, line, true);
            else PlayerCamera.main?.DoAlert(line, false);
        }
    }
}
