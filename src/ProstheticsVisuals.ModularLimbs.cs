/*
 * Draws a grappling-hook overlay, rope and hook head on a body's limbs from state passed in from
 * outside, with no hook physics of its own. Apply adds or reuses a RemoteHookVisual on the body
 * and creates or removes one slot per limb index. UpdateRope only stores the fired flag and hook
 * position on an existing slot, and Update reads them each frame to place the rope and head. The
 * component destroys itself when its last slot is removed. The classes after it only hold
 * references for a limb and body, with no logic.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

public class RemoteHookVisual : MonoBehaviour
{
    // Per-slot visual state.
    private class SlotVisual
    {
        /// <summary>
        /// Key for GetSlot; SetInstalled keeps at most one slot per index by returning early when
        /// one exists.
        /// </summary>
        public int   limbIdx;
        public GameObject  overlayGo;
        public SpriteRenderer overlaySr;
        public GameObject  hookGo;
        public LineRenderer line;
        public Transform   barrelTf;
        /// <summary>
        /// World-space hook position written by UpdateRope; z is forced to 0 when drawn.
        /// </summary>
        public Vector2     hookPos;
        public bool        fired;
    }
    private readonly List<SlotVisual> _slots = new List<SlotVisual>();
    private Body _body;

    private void Awake()
    {
        // When Apply adds this component to an active object, Unity runs Awake inside
        // AddComponent, so _body is set before SetInstalled runs.
        _body = GetComponent<Body>();
    }

    public static void Apply(Body body, int limbIdx, bool installed)
    {
        if (body == null) { ProstheticsPlugin.Log?.LogWarning("[HookMP] RemoteHookVisual.Apply called with null body"); return; }
        bool hadComp = body.GetComponent<RemoteHookVisual>() != null;
        // Reusing the existing component lets several limbs share one slot list.
        var vis = body.GetComponent<RemoteHookVisual>() ?? body.gameObject.AddComponent<RemoteHookVisual>();
        bool spriteOk = GrapplingHookArm.DefaultSprite != null;
        ProstheticsPlugin.Log?.LogInfo($"[HookMP] RemoteHookVisual.Apply body={body.name} limb={limbIdx} installed={installed} hadVisComp={hadComp} defaultSpriteOk={spriteOk}");
        vis.SetInstalled(limbIdx, installed);
    }

    public static void UpdateRope(Body body, int limbIdx, bool fired, Vector2 hookPos)
    {
        var vis  = body.GetComponent<RemoteHookVisual>();
        if (vis == null) return;
        // Does nothing until Apply has installed this limb index, so Apply must come first.
        var slot = vis.GetSlot(limbIdx);
        if (slot == null) return;
        slot.fired   = fired;
        slot.hookPos = hookPos;
    }

    private void SetInstalled(int limbIdx, bool installed)
    {
        var slot = GetSlot(limbIdx);
        if (installed)
        {
            // Installing the same index twice is a no-op.
            if (slot != null) return;

            slot = new SlotVisual { limbIdx = limbIdx };

            // Create overlay on the barrel tip limb
            if (_body?.limbs != null && limbIdx < _body.limbs.Length)
            {
                Limb baseLimb = _body.limbs[limbIdx];
                if (baseLimb != null)
                {
                    // Walk the chain to find barrel tip
                    Limb barrel = baseLimb;
                    // Takes the first downstream node whose name contains "Hand", ignoring case;
                    // if there is none, the base limb is used.
                    foreach (Limb node in ProstheticLimb.GetDownstreamChain(baseLimb))
                        if (node.gameObject.name.IndexOf("Hand", StringComparison.OrdinalIgnoreCase) >= 0)
                        { barrel = node; break; }
                    slot.barrelTf = barrel.transform;

                    if (GrapplingHookArm.DefaultSprite != null)
                    {
                        slot.overlayGo = new GameObject("RemoteHookOverlay");
                        slot.overlayGo.transform.SetParent(barrel.transform, false);
                        slot.overlayGo.transform.localPosition = Vector3.zero;
                        slot.overlayGo.transform.localRotation = Quaternion.identity;
                        slot.overlaySr = slot.overlayGo.AddComponent<SpriteRenderer>();
                        slot.overlaySr.sprite = GrapplingHookArm.DefaultSprite;
                        var bodySr = barrel.GetComponent<SpriteRenderer>();
                        // Drawing two orders above the barrel sprite keeps the overlay in front,
                        // e.g. barrel order 5 gives overlay 7.
                        if (bodySr != null) { slot.overlaySr.sortingLayerID = bodySr.sortingLayerID; slot.overlaySr.sortingOrder = bodySr.sortingOrder + 2; }
                    }
                }
            }

            // Create rope line
            var lineGo = new GameObject("RemoteHookLine");
            // The line is a child of the body, but with world-space positions its points are not
            // moved by the parent.
            lineGo.transform.SetParent(transform, false);
            slot.line = lineGo.AddComponent<LineRenderer>();
            slot.line.positionCount = 2;
            slot.line.useWorldSpace = true;
            if (GrapplingHookArm.LineMaterial != null) slot.line.sharedMaterial = GrapplingHookArm.LineMaterial;
            else { slot.line.material = new Material(Shader.Find("Sprites/Default")); }
            if (GrapplingHookArm.LineColorGradient != null) slot.line.colorGradient = GrapplingHookArm.LineColorGradient;
            else { slot.line.startColor = GrapplingHookArm.LineStartColor; slot.line.endColor = GrapplingHookArm.LineEndColor; }
            if (GrapplingHookArm.LineWidthCurve != null) slot.line.widthCurve = GrapplingHookArm.LineWidthCurve;
            else { slot.line.startWidth = GrapplingHookArm.LineStartWidth; slot.line.endWidth = GrapplingHookArm.LineEndWidth; }
            slot.line.enabled = false;

            // Create hook-head dot
            slot.hookGo = new GameObject("RemoteHookHead");
            var dotSr = slot.hookGo.AddComponent<SpriteRenderer>();
            if (GrapplingHookArm.HookSprite != null) dotSr.sprite = GrapplingHookArm.HookSprite;
            slot.hookGo.SetActive(false);

            _slots.Add(slot);
        }
        else
        {
            if (slot == null) return;
            if (slot.overlayGo != null) Destroy(slot.overlayGo);
            if (slot.hookGo   != null) Destroy(slot.hookGo);
            if (slot.line     != null) Destroy(slot.line.gameObject);
            _slots.Remove(slot);

            // Self-destruct when no slots remain
            if (_slots.Count == 0) Destroy(this);
        }
    }

    private void Update()
    {
        if (_body == null) return;
        foreach (var slot in _slots)
        {
            // A slot with no line is skipped, so its overlay sprite is not updated either.
            if (slot.line == null) continue;

            // --- Overlay: sprite + flipX every frame ---
            if (slot.overlaySr != null && _body.limbs != null && slot.limbIdx < _body.limbs.Length)
            {
                var limb = _body.limbs[slot.limbIdx];
                var baseSr = limb?.GetComponent<SpriteRenderer>();
                if (baseSr != null) slot.overlaySr.flipX = baseSr.flipX;
                // If there is no launched sprite, the default sprite is shown while fired.
                slot.overlaySr.sprite = slot.fired
                    ? (GrapplingHookArm.LaunchedSprite ?? GrapplingHookArm.DefaultSprite)
                    : GrapplingHookArm.DefaultSprite;
            }

            // --- Rope: show/hide and track hookPos ---
            if (slot.fired && slot.barrelTf != null)
            {
                // The rope runs from the barrel's current world position to the stored hook
                // position, so it follows the limb as it moves.
                slot.line.SetPosition(0, slot.barrelTf.position);
                slot.line.SetPosition(1, new Vector3(slot.hookPos.x, slot.hookPos.y, 0f));
                slot.line.enabled = true;

                if (slot.hookGo != null)
                {
                    slot.hookGo.transform.position = new Vector3(slot.hookPos.x, slot.hookPos.y, 0f);
                    slot.hookGo.SetActive(true);
                }
            }
            else
            {
                slot.line.enabled = false;
                if (slot.hookGo != null) slot.hookGo.SetActive(false);
            }
        }
    }

    private void OnDestroy()
    {
        // Hook heads have no parent, so they are destroyed explicitly here.
        foreach (var slot in _slots)
            if (slot.hookGo != null) Destroy(slot.hookGo);
    }

    private SlotVisual GetSlot(int limbIdx)
    {
        // Linear search that returns the first slot with this index, or null.
        foreach (var s in _slots) if (s.limbIdx == limbIdx) return s;
        return null;
    }
}

/// <summary>
/// Holds a slot list, an index and the arm and body it belongs to; it has no behaviour of its own.
/// </summary>
public class ModSlotDropHandler : MonoBehaviour
{
    public string[] slots;
    public int      idx;
    public Limb     armLimb;
    public Body     body;
}

/// <summary>
/// Holds a prosthetic limb with its arm limb and body; it has no logic of its own.
/// </summary>
public class SteadyHandBatteryDropHandler : MonoBehaviour
{
    public ProstheticLimb pl;
    public Limb armLimb;
    public Body body;
}

public class PowergripBatteryDropHandler : MonoBehaviour
{
    public ProstheticLimb pl;
    public Limb armLimb;
    public Body body;
}

public class HackingBatteryDropHandler : MonoBehaviour
{
    public ProstheticLimb pl;
    public Limb armLimb;
    public Body body;
}

public class PowerstepsBatteryDropHandler : MonoBehaviour
{
    public ProstheticLimb pl;
    public Limb armLimb;
    public Body body;
}

/// <summary>
/// Same fields as the other battery holders above, with no logic.
/// </summary>
public class TreadmillBatteryDropHandler : MonoBehaviour
{
    public ProstheticLimb pl;
    public Limb armLimb;
    public Body body;
}

public class HookBatteryDropHandler : MonoBehaviour
{
    /// <summary>
    /// Unlike the other holders, this one refers to a GrapplingHookArm instead of a ProstheticLimb.
    /// </summary>
    public GrapplingHookArm gha;
    public Limb armLimb;
    public Body body;
}
