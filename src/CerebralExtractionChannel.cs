/*
 * Runs one timed brain draw from a trader target. Begin attaches the component to the extracting
 * body, snaps it into reach and starts the sucking sound, and that clip's length sets how long the
 * draw lasts once it loads. Each frame Update aims at the target's head and cancels if the leash
 * breaks or the body moves. Once rates exist, Update moves fluid from the target's budget into the
 * item and wears down the target's building health, routing the damage in batches. The static
 * Active and ForcedLookPos are shared by all instances, so only one channel runs at a time and
 * Stop or OnDestroy must clear them.
 */
using UnityEngine;

internal class CerebralExtractionChannel : MonoBehaviour
{
    private Body _body;
    private Item _item;
    private TraderScript _target;
    private BuildingEntity _targetBuild;
    private BrainExtractionBudget _budget;
    private AudioSource _sfx;
    private float _elapsed;
    /// <summary>
    /// Fallback length in seconds, kept when the sound fails to load or its clip is 0.05 s or
    /// shorter.
    /// </summary>
    private float _duration = 3f;
    private float _mlPerSecond;
    private float _dmgPerSecond;
    private bool _started;
    private float _prevSlowdown;
    /// <summary>
    /// Damage already subtracted locally but not yet routed through GallanixMPBridge; it is sent
    /// every DamageFlushInterval seconds and on Stop.
    /// </summary>
    private float _pendingDmg;
    private float _flushT;
    private bool _stopped;
    private const float DamageFlushInterval = 0.3f;

    // GallanixMP: ONLY the displayed targetLookPos (head aim)
    public static bool Active { get; private set; }
    public static Vector3? ForcedLookPos { get; private set; }

    public static void Begin(Body body, Item item, TraderScript target)
    {
        if (Active) return;
        if (body == null) return;
        var ch = body.gameObject.AddComponent<CerebralExtractionChannel>();
        ch._body = body;
        ch._item = item;
        ch._target = target;
        ch._targetBuild = target.GetComponent<BuildingEntity>();
        ch._budget = BrainExtractionBudget.For(target);
        ch._prevSlowdown = body.temporarySlowdown;
        SnapToReach(body, target);
        Active = true;
        // Rates are computed only in this callback, so until the sound starts, or is known to be
        // missing, Update aims but drains nothing.
        ExtractorAudio.Play(CerebralExtractor.SuckingPath, target.transform.position, src =>
        {
            if (ch == null) return;
            ch._sfx = src;
            if (src != null && src.clip != null && src.clip.length > 0.05f) ch._duration = src.clip.length;
            ch.ComputeRates();
        }, loop: false);
    }

    private static void SnapToReach(Body body, TraderScript target)
    {
        var head = CerebralExtractor.HeadOf(target);
        var hand = CerebralExtractor.HandOf(body);
        var bodyPos = body.transform.position;
        var dir = hand - head;
        if (dir.sqrMagnitude < 0.0001f) dir = Vector2.left;
        // Worked case: head at x=5, hand at x=3 and a TipReach of 1 give dir (-1,0) and want x=4,
        // so the body shifts 1 to the right. The y position never changes, and a spot that
        // overlaps Ground within 0.3 leaves the body where it was.
        var want = head + dir.normalized * CerebralExtractor.TipReach;
        var newPos = new Vector3(bodyPos.x + (want.x - hand.x), bodyPos.y, bodyPos.z);
        if (Physics2D.OverlapCircle(newPos, 0.3f, LayerMask.GetMask("Ground")) != null) return;
        body.transform.position = newPos;
    }

    private void ComputeRates()
    {
        if (_targetBuild == null || _budget == null) return;
        // Spreading the current health over the duration makes it reach zero as the sound ends;
        // the 0.01 floor keeps the rate positive.
        _dmgPerSecond = Mathf.Max(0.01f, _targetBuild.health) / _duration;
        _mlPerSecond = Mathf.Max(0f, _budget.RemainingMl) / _duration;
        _started = true;
    }

    private void Update()
    {
        if (_body == null || _item == null || _target == null || _targetBuild == null) { Stop(false); return; }
        if (_targetBuild.health <= 0f) { Stop(false); return; }

        if (Vector2.Distance(CerebralExtractor.HandOf(_body), CerebralExtractor.HeadOf(_target))
            > CerebralExtractor.LeashRange)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.extraction_interrupted"), false);
            Stop(true);
            return;
        }

        if (_body.moveDir.sqrMagnitude > 0.01f)
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.extraction_interrupted"), false);
            Stop(true);
            return;
        }

        ApplyAim();
        if (!_started) return;

        var dt = Time.deltaTime;
        var amt = Mathf.Min(_mlPerSecond * dt, _budget.RemainingMl);
        if (amt > 0f) { _budget.RemainingMl -= amt; CerebralExtractor.Deposit(_item, amt); }
        var dmg = _dmgPerSecond * dt;
        _targetBuild.health -= dmg;
        _pendingDmg += dmg;
        _flushT += dt;
        if (_flushT >= DamageFlushInterval) FlushDamage();
        _elapsed += dt;
        // The draw finishes when the sound's time is up or the budget is spent, whichever comes
        // first.
        if (_elapsed < _duration && _budget.RemainingMl > 0.01f) return;

        // Pending damage is dropped rather than flushed because the float.MaxValue route below
        // covers it, so Stop's flush sends nothing.
        _targetBuild.health = 0f;
        _pendingDmg = 0f;
        GallanixMPBridge.RouteTraderCorpseDamage(_targetBuild, float.MaxValue);
        ProstheticsPlugin.Log?.LogInfo("[Extractor] extraction complete — corpse destroyed");
        Stop(false);
    }

    private void ApplyAim()
    {
        var head = CerebralExtractor.HeadOf(_target);
        if ((_body.isRight && head.x < _body.transform.position.x)
            || (!_body.isRight && head.x > _body.transform.position.x)) _body.SwitchDir();
        _body.targetLookPos = head;
        ForcedLookPos = head;       // only the head aim — NOT lookDir
        _body.temporarySlowdown = CerebralExtractor.SuckingSlowdown;
    }

    private void FlushDamage()
    {
        if (_pendingDmg > 0f && _targetBuild != null) GallanixMPBridge.RouteTraderCorpseDamage(_targetBuild, _pendingDmg);
        _pendingDmg = 0f;
        _flushT = 0f;
    }

    private void Stop(bool interrupted)
    {
        FlushDamage();
        // Only an interrupt cuts the sound; a completed draw lets it play out, and the one-shot
        // object removes itself.
        if (interrupted && _sfx != null) Destroy(_sfx.gameObject);
        if (_body != null) _body.temporarySlowdown = _prevSlowdown;
        ForcedLookPos = null;
        Active = false;
        _stopped = true;
        Destroy(this);
    }

    private void OnDestroy()
    {
        if (_stopped) return;
        ForcedLookPos = null;
        Active = false;
    }
}
