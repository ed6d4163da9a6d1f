/*
 * Drives self-extraction in two stages. SuicideExtractionPose holds the player in an arms pose
 * with forced walking while the item stays in hand. On a commit with that same item, TryCommit
 * turns the pose into a SuicideExtractionChannel sized by the reservoir's yield. The channel
 * destroys the eyes at once, then, over a duration set from the sound's clip, drains the starting
 * brain health plus fixed amounts of head skin and muscle, keeping consciousness at no less than
 * 100 and banking fluid in proportion to brain drained. Each stage keeps static state that it
 * clears on exit or destroy, so one of each runs at a time.
 */
using UnityEngine;

internal class SuicideExtractionPose : MonoBehaviour
{
    private Body _body;
    private Limb _head;
    private Item _item;
    private float _elapsed;
    private bool _prevForceWalk;

    private const string AnimState = "ArmsGunSuicide";
    public const float HoldSeconds = 20f;

    /// <summary>
    /// Set by Enter and cleared by Exit or OnDestroy; a second Enter while it is set does nothing.
    /// </summary>
    private static SuicideExtractionPose _active;

    public static void Enter(Body body, Limb head, Item item)
    {
        if (body == null || head == null || item == null) return;
        if (_active != null) return;
        var pose = body.gameObject.AddComponent<SuicideExtractionPose>();
        pose._body = body;
        pose._head = head;
        pose._item = item;
        pose._prevForceWalk = body.forceWalk;
        _active = pose;
        body.forceWalk = true;
        pose.PlayPose();
        PlayerCamera.main?.DoAlert(ModLocale.T("alert.click_to_go_through_with_it"), false);
        ProstheticsPlugin.Log?.LogInfo("[Extractor] suicide pose entered");
    }

    public static bool TryCommit(Body body, Item item)
    {
        var pose = _active;
        // Returns false only when no pose matches this body and this exact item instance; every
        // other path returns true, even when it only ends the pose.
        if (pose == null || pose._body != body || !ReferenceEquals(pose._item, item)) return false;

        var container = CerebralExtractor.Container(item);
        if (container == null) { pose.Exit(); return true; }

        var bank = CerebralExtractor.SuicideYieldFor(container);
        // A yield of 0.01 mL or less ends the pose with a full-reservoir alert instead of starting
        // the drain.
        if (bank <= 0.01f)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.the_reservoir_is_full"), false);
            pose.Exit();
            return true;
        }

        var head = pose._head;
        var b = pose._body;
        b.eyeCloseTime = 2f;
        GallanixMPBridge.SayOwn(b, "...", true);
        // Exiting first restores forceWalk before the channel takes over.
        pose.Exit();
        SuicideExtractionChannel.Begin(b, head, item, bank);
        return true;
    }

    private void PlayPose()
    {
        if (_body == null || _body.armsAnimator == null) return;
        _body.armsAnimator.Play(AnimState);
    }

    private void Update()
    {
        if (_body == null || _item == null || !_body.alive || !_body.HoldingItem(_item)
            || _body.GetItem(_body.handSlot) != _item)
        {
            Exit();
            return;
        }

        if (_body.moveDir.sqrMagnitude > 0.01f)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.you_lower_it"), false);
            Exit();
            return;
        }

        _elapsed += Time.deltaTime;
        // The pose lapses on its own after HoldSeconds (20 s) without a commit.
        if (_elapsed >= HoldSeconds) { Exit(); return; }

        // Re-assert the pose whenever another arm state replaces it.
        var anim = _body.armsAnimator;
        // Waiting out transitions keeps this from restarting the pose while the animator is still
        // blending toward it.
        if (anim != null && !anim.IsInTransition(0) && !anim.GetCurrentAnimatorStateInfo(0).IsName(AnimState))
            PlayPose();
    }

    private void Exit()
    {
        if (_body != null) _body.forceWalk = _prevForceWalk;
        if (_active == this) _active = null;
        Destroy(this);
    }

    private void OnDestroy()
    {
        if (_active == this) _active = null;
    }
}

// Left-click while holding the pose → drain.
internal class SuicideExtractionChannel : MonoBehaviour
{
    public const float SoundTailSeconds = 0.35f;
    public const float FallbackDuration = 2.3f;
    public const float TotalSkinDamage = 75f;
    public const float TotalMuscleDamage = 50f;
    public const float PinnedConsciousness = 100f;

    private Body _body;
    private Limb _head;
    private Item _item;
    private float _bankMl;
    private float _startBrain;
    private float _prevSlowdown;
    private float _duration;
    private float _brainPerSecond;
    private float _skinPerSecond;
    private float _musclePerSecond;
    private bool _started;
    private bool _stopped;

    // Coalesce the per-frame Limb RPCs into ~3/s (see Flush).
    private const float FlushInterval = 0.3f;
    private float _drained;
    private float _pendingBrain;
    private float _pendingSkin;
    private float _pendingMuscle;
    private float _flushTimer;

    public static bool Active { get; private set; }

    public static void Begin(Body body, Limb head, Item item, float bankMl)
    {
        if (Active) return;
        if (body == null || head == null) return;

        var ch = body.gameObject.AddComponent<SuicideExtractionChannel>();
        ch._body = body;
        ch._head = head;
        ch._item = item;
        ch._bankMl = bankMl;
        // The 0.01 floor keeps the per-second rate and the bank share finite, since both divide by
        // this value.
        ch._startBrain = Mathf.Max(0.01f, body.brainHealth);
        ch._prevSlowdown = body.temporarySlowdown;
        Active = true;
        ch.DestroyEyes();
        ExtractorAudio.Play(CerebralExtractor.SuckingPath, body.transform.position, src =>
        {
            if (ch == null) return;
            var clipLength = src != null && src.clip != null ? src.clip.length : 0f;
            ch.ComputeRates(clipLength);
        }, loop: false);
        PlayerCamera.main?.DoAlert(ModLocale.T("alert.you_put_the_probe_in_yourself"), false);
        ProstheticsPlugin.Log?.LogInfo($"[Extractor] suicide extraction started (brain {ch._startBrain:0.#}, banking +{bankMl:0.#} mL)");
    }

    private void ComputeRates(float clipLength)
    {
        // Example: a 2 s clip gives 2.35 s, so 100 brain drains at about 42.6/s, skin at about
        // 31.9/s and muscle at about 21.3/s. A missing clip uses 2.3 s instead.
        _duration = clipLength > 0.05f ? clipLength + SoundTailSeconds : FallbackDuration;
        _brainPerSecond = _startBrain / _duration;
        _skinPerSecond = TotalSkinDamage / _duration;
        _musclePerSecond = TotalMuscleDamage / _duration;
        _started = true;
        ProstheticsPlugin.Log?.LogInfo($"[Extractor] suicide timing: {_duration:0.##}s, {_brainPerSecond:0.#} brain/s");
    }

    private void DestroyEyes()
    {
        var eye = _head.GetComponent<ProstheticEye>();
        if (eye != null) eye.EjectForExtraction();

        var limb = _head.GetComponent<ProstheticLimb>();
        if (limb != null && limb.kindId == "copper")
        {
            // If Disfigure left the flag unset, it is set here, and a random disfigured head is
            // picked when the face has any.
            _body.Disfigure();
            if (!_body.disfigured)
            {
                _body.disfigured = true;
                var face = _body.GetComponentInChildren<FacialExpression>();
                if (face != null && face.disfiguredHead != null && face.disfiguredHead.Length > 0)
                    face.disfiguredIndex = UnityEngine.Random.Range(0, face.disfiguredHead.Length);
            }
            _body.consciousness = PinnedConsciousness;
            Sound.Play("scrapmetal", _body.transform.position);
        }

        // Pain is set to the same value on both passes, while bleeding grows by 20 each time, 40
        // in all.
        for (int i = 0; i < 2; i++)
        {
            _head.pain = PinnedConsciousness;
            _head.bleedAmount += 20f;
        }
        Vitals.Apply(_body, consciousness: 0f, bloodloss: 0f,
            breathingProblem: 70f, heartProblem: 0f, brainDamage: 0f, shockAdd: 0f);
        _body.eyeGone = true;
        _body.bothEyesGone = true;

        // Neither eye is revivable — blindness already follows from the two flags above,
        // so this only strips a surviving transplant.
        if (eye != null)
        {
            eye.biologicalMissing = 2;
            eye.ApplyVisionFlags();
        }

        Sound.Play("explosion", _body.transform.position);
    }

    private void Update()
    {
        if (_body == null || _head == null) { Stop(); return; }

        if (_body.consciousness < PinnedConsciousness) _body.consciousness = PinnedConsciousness;
        _body.temporarySlowdown = CerebralExtractor.SuckingSlowdown;
        if (!_started) return;

        var dt = Time.deltaTime;
        var brain = _brainPerSecond * dt;
        // Clamping the last step stops the total drained at _startBrain, so the banked shares
        // below add up to _bankMl.
        if (_drained + brain > _startBrain) brain = _startBrain - _drained;
        _drained += brain;
        _pendingBrain += brain;
        _pendingSkin += _skinPerSecond * dt;
        _pendingMuscle += _musclePerSecond * dt;

        // Example: a 30 mL bank with 100 starting brain deposits 1.5 mL in a frame that drains 5.
        var bank = _bankMl * (brain / _startBrain);
        if (bank > 0f) CerebralExtractor.Deposit(_item, bank);

        _flushTimer += dt;
        // The small tolerance lets float rounding still count as finished, and finishing forces a
        // last Flush so nothing stays pending.
        var finished = _drained >= _startBrain - 0.0001f;
        if (_flushTimer >= FlushInterval || finished) Flush();
        if (!finished) return;

        // Uses Flush's negative brainDamage convention, sized to the brain health still left plus
        // one.
        Vitals.Apply(_body, brainDamage: -(Mathf.Max(0f, _body.brainHealth) + 1f));
        ProstheticsPlugin.Log?.LogInfo("[Extractor] suicide extraction complete");
        Stop();
    }

    private void Flush()
    {
        _flushTimer = 0f;
        if (_pendingBrain <= 0f && _pendingSkin <= 0f && _pendingMuscle <= 0f) return;
        if (_head != null)
        {
            // Skin and muscle are floored at zero, while brain loss and a full shock add go
            // through Vitals.Apply once per flush.
            _head.skinHealth = Mathf.Max(0f, _head.skinHealth - _pendingSkin);
            _head.muscleHealth = Mathf.Max(0f, _head.muscleHealth - _pendingMuscle);
        }
        Vitals.Apply(_body, brainDamage: -_pendingBrain, shockAdd: PinnedConsciousness);
        _pendingBrain = _pendingSkin = _pendingMuscle = 0f;
    }

    private void Stop()
    {
        if (_body != null)
        {
            _body.temporarySlowdown = _prevSlowdown;
            // The item is dropped and its sprite refreshed; the sound is left to finish on its
            // own.
            if (_item != null) _body.DropItem(_item);
        }
        if (_item != null) CerebralExtractor.RefreshSprite(_item);
        Active = false;
        _stopped = true;
        Destroy(this);
    }

    private void OnDestroy()
    {
        // Clears Active only when Stop did not, so a channel destroyed mid-drain still lets a new
        // one start.
        if (!_stopped) Active = false;
    }
}
