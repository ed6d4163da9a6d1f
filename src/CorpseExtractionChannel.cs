/*
 * Runs the same timed draw as the trader channel, but from a dead player's head limb. Fluid moves
 * from that body's extraction budget into the item over the sucking sound's length, and no damage
 * is dealt along the way. It follows the same pattern of snapping into reach, aiming each frame,
 * cancelling on leash break or movement, and clearing its static Active and ForcedLookPos on Stop
 * or OnDestroy. These flags are separate from CerebralExtractionChannel's.
 */
using UnityEngine;

internal class CorpseExtractionChannel : MonoBehaviour
{
    private Body _body;
    private Item _item;
    private Limb _head;
    private Body _target;
    private BrainExtractionBudget _budget;
    private AudioSource _sfx;
    private float _elapsed;
    private float _duration = 3f;
    private float _mlPerSecond;
    private bool _started;
    private float _prevSlowdown;
    private bool _stopped;

    // GallanixMP: ONLY the displayed targetLookPos (head aim)
    public static bool Active { get; private set; }
    public static Vector3? ForcedLookPos { get; private set; }

    public static void Begin(Body body, Item item, Limb head)
    {
        if (Active) return;
        // The head must still belong to a body, since that body owns the budget and receives the
        // finishing call.
        if (body == null || head == null || head.body == null) return;
        var ch = body.gameObject.AddComponent<CorpseExtractionChannel>();
        ch._body = body;
        ch._item = item;
        ch._head = head;
        ch._target = head.body;
        ch._budget = BrainExtractionBudget.ForBody(head.body);
        ch._prevSlowdown = body.temporarySlowdown;
        SnapToReach(body, head);
        Active = true;
        ExtractorAudio.Play(CerebralExtractor.SuckingPath, head.transform.position, src =>
        {
            if (ch == null) return;
            ch._sfx = src;
            if (src != null && src.clip != null && src.clip.length > 0.05f) ch._duration = src.clip.length;
            ch.ComputeRates();
        }, loop: false);
        // With a null budget, ComputeRates returns before setting _started, so the channel only
        // aims until something stops it.
        ProstheticsPlugin.Log?.LogInfo($"[Extractor] dead-player extraction started ({ch._budget?.RemainingMl:0.#} mL left in this one)");
    }

    private static void SnapToReach(Body body, Limb head)
    {
        var headPos = (Vector2)head.transform.position;
        var hand = CerebralExtractor.HandOf(body);
        var bodyPos = body.transform.position;
        var dir = hand - headPos;
        if (dir.sqrMagnitude < 0.0001f) dir = Vector2.left;
        var want = headPos + dir.normalized * CerebralExtractor.TipReach;
        var newPos = new Vector3(bodyPos.x + (want.x - hand.x), bodyPos.y, bodyPos.z);
        if (Physics2D.OverlapCircle(newPos, 0.3f, LayerMask.GetMask("Ground")) != null) return;
        body.transform.position = newPos;
    }

    private void ComputeRates()
    {
        if (_budget == null) return;
        // Example: 45 mL left over a 3 s clip drains 15 mL/s, and each frame's amount is still
        // clamped to what remains.
        _mlPerSecond = Mathf.Max(0f, _budget.RemainingMl) / _duration;
        _started = true;
    }

    private void Update()
    {
        if (_body == null || _item == null || _head == null || _target == null) { Stop(false); return; }
        // A revived body, or a head cut off after the draw began, counts as an interrupt, which
        // also cuts the sound.
        if (_head.dismembered || _target.alive) { Stop(true); return; }   // re-corpsed / re-dismembered

        if (Vector2.Distance(CerebralExtractor.HandOf(_body), (Vector2)_head.transform.position)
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
        _elapsed += dt;
        if (_elapsed < _duration && _budget.RemainingMl > 0.01f) return;

        // The local corpse extraction runs only when the bridge reports that it did not send the
        // request.
        if (!GallanixMPBridge.SendCorpseExtract(_target))
            CerebralExtractor.ApplyCorpseExtractionLocal(_target);
        Stop(false);
    }

    private void ApplyAim()
    {
        var head = (Vector2)_head.transform.position;
        if ((_body.isRight && head.x < _body.transform.position.x)
            || (!_body.isRight && head.x > _body.transform.position.x)) _body.SwitchDir();
        _body.targetLookPos = head;
        ForcedLookPos = head;       // only the head aim — NOT lookDir
        _body.temporarySlowdown = CerebralExtractor.SuckingSlowdown;
    }

    private void Stop(bool interrupted)
    {
        // Unlike the trader channel there is no pending damage to flush, so stopping only restores
        // state.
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
