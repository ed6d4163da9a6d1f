/*
 * Attaches grappling hook items to a body's arm limbs and keeps one state record per arm. Each
 * item is hidden and parented to its arm, and the rope barrel is anchored at the hand. The hook's
 * condition and battery data live on the arm's ProstheticLimb mod slot, or else on its
 * BioAugmentSlot; the prosthetic is checked first. Update runs only for the body the camera
 * follows. It reads GrapplingHook's private fired flag by reflection to swap overlay sprites,
 * drain condition on each launch and start a cooldown on retraction. In Gallanix mode it also
 * sends rope state, and the component destroys itself when its last hook is detached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class GrapplingHookArm : MonoBehaviour
{
    /// <summary>
    /// These are null if GrapplingHook has no such field; every read uses ?. and ?? false, so a
    /// missing field reads as not fired and writes are skipped.
    /// </summary>
    private static readonly FieldInfo FiredField   = typeof(GrapplingHook).GetField("fired",       BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo LatchedField = typeof(GrapplingHook).GetField("hookLatched", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo PullingField = typeof(GrapplingHook).GetField("pulling",     BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// Sprites shared by all instances; Init creates an overlay only when DefaultSprite is set.
    /// </summary>
    public static Sprite   DefaultSprite;
    public static Sprite   LaunchedSprite;
    public static Sprite   HookSprite;
    public static Material LineMaterial;
    /// <summary>
    /// Defaults that CaptureLineConfigFrom overwrites with the first captured LineRenderer's
    /// settings.
    /// </summary>
    public static Color    LineStartColor = new Color(0.70f, 0.70f, 0.70f, 1f);
    public static Color    LineEndColor   = new Color(0.70f, 0.70f, 0.70f, 1f);
    public static float    LineStartWidth = 0.04f;
    public static float    LineEndWidth   = 0.04f;
    public static Gradient        LineColorGradient;
    public static AnimationCurve  LineWidthCurve;

    private class HookState
    {
        public Item           HookItem;
        public Limb           ArmLimb;
        public GrapplingHook  Hook;
        // Overlay lives as a child of the hand limb so it follows the arm's transform chain.
        public GameObject     OverlayGo;
        public SpriteRenderer OverlaySr;
        /// <summary>
        /// WasFired is the fired value seen in the last Update, used to find launch and retract
        /// edges; LastSyncFired is the last value sent over the network; CooldownUntil is the
        /// Time.time before which a launch is refused.
        /// </summary>
        public bool           WasFired;
        public bool           LastSyncFired;
        public float          CooldownUntil;
    }

    private const float RetractCooldownSeconds = 1.0f;

    private readonly List<HookState> _hooks = new List<HookState>();
    private Body _body;
    /// <summary>
    /// Frame counter, advanced only in Gallanix mode, that drives the every-third-frame rope
    /// resend.
    /// </summary>
    private int  _syncTick;

    /// <summary>
    /// Captures only once: after LineMaterial is set, later calls return early, so the first hook's
    /// line settings win; if that renderer's sharedMaterial is null, a later call captures again.
    /// </summary>
    internal static void CaptureLineConfigFrom(LineRenderer lr)
    {
        if (lr == null || LineMaterial != null) return;
        LineMaterial    = lr.sharedMaterial;
        LineStartColor  = lr.startColor;
        LineEndColor    = lr.endColor;
        LineStartWidth  = lr.startWidth;
        LineEndWidth    = lr.endWidth;
        LineColorGradient = lr.colorGradient;
        LineWidthCurve    = lr.widthCurve;
    }

    /// <summary>
    /// An arm whose name ends in "B" (any case) maps to the second hotbar slot id, so "UpperArmB"
    /// gives "grapplinghook2" and every other name gives "grapplinghook".
    /// </summary>
    private static string HotbarSlotIdForArm(Limb armLimb)
    {
        string n = armLimb?.gameObject.name ?? "";
        if (n.EndsWith("B", StringComparison.OrdinalIgnoreCase)) return "grapplinghook2";
        return "grapplinghook";
    }

    /// <summary>
    /// Sets the local launch deadline and the hotbar chip timer from the same one-second constant.
    /// </summary>
    private static void StartRetractCooldown(HookState s)
    {
        s.CooldownUntil = Time.time + RetractCooldownSeconds;
        ChipCooldown.Start(HotbarSlotIdForArm(s.ArmLimb), RetractCooldownSeconds);
    }

    /// <summary>
    /// Returns -1 when there is no arm or the arm carries no grappling hook mod or augment; a
    /// prosthetic mod slot is read before the bio slot.
    /// </summary>
    public static float ReadHookCondition(Limb armLimb)
    {
        if (armLimb == null) return -1f;
        ProstheticLimb pl = armLimb.GetComponent<ProstheticLimb>();
        if (pl != null)
        {
            int i = pl.FindModSlot("grapplinghook");
            if (i >= 0) return pl.GetModCondition(i);
        }
        BioAugmentSlot slot = armLimb.GetComponent<BioAugmentSlot>();
        if (slot != null && slot.HasAugment("grapplinghook")) return slot.condition;
        return -1f;
    }

    /// <summary>
    /// Clamps to 0..1 and returns true only when one of the two stores was written.
    /// </summary>
    public static bool WriteHookCondition(Limb armLimb, float v)
    {
        if (armLimb == null) return false;
        v = Mathf.Clamp01(v);
        ProstheticLimb pl = armLimb.GetComponent<ProstheticLimb>();
        if (pl != null)
        {
            int i = pl.FindModSlot("grapplinghook");
            if (i >= 0) { pl.SetModCondition(i, v); return true; }
        }
        BioAugmentSlot slot = armLimb.GetComponent<BioAugmentSlot>();
        if (slot != null && slot.HasAugment("grapplinghook")) { slot.condition = v; return true; }
        return false;
    }

    /// <summary>
    /// 0 means no battery capacity; Update uses this value to scale the per-launch drain.
    /// </summary>
    public static float ReadHookBatteryMax(Limb armLimb)
    {
        if (armLimb == null) return 0f;
        ProstheticLimb pl = armLimb.GetComponent<ProstheticLimb>();
        if (pl != null)
        {
            int i = pl.FindModSlot("grapplinghook");
            if (i >= 0) return pl.GetModBatteryMax(i);
        }
        BioAugmentSlot slot = armLimb.GetComponent<BioAugmentSlot>();
        if (slot != null && slot.HasAugment("grapplinghook")) return slot.batteryMax;
        return 0f;
    }

    /// <summary>
    /// Adds delta to the condition, capped at 1, and mirrors the result onto the hook item. It
    /// refuses when there is no capacity, no hook store (-1), or the hook is already at 0.999 or
    /// above; for example 0.95 plus 0.1 gives 1.0.
    /// </summary>
    public bool ChargeHookForLimb(Limb armLimb, float delta)
    {
        if (armLimb == null || ReadHookBatteryMax(armLimb) <= 0f) return false;
        float cond = ReadHookCondition(armLimb);
        if (cond < 0f || cond >= 0.999f) return false;
        float next = Mathf.Min(1f, cond + delta);
        WriteHookCondition(armLimb, next);
        Item it = GetHookItemForLimb(armLimb);
        if (it != null) it.condition = next;
        return true;
    }

    /// <summary>
    /// Runs only in Gallanix mode and skips arms missing from body.limbs, because the message
    /// identifies the arm by that index. A prosthetic sends condition with battery type and
    /// maximum, while a bio slot sends its whole slot state.
    /// </summary>
    public static void SyncHookCondition(Body body, Limb armLimb, float v)
    {
        if (!ProstheticsPlugin.GallanixEnabled || body == null || armLimb == null) return;
        int li = Array.IndexOf(body.limbs, armLimb);
        if (li < 0) return;
        ProstheticLimb pl = armLimb.GetComponent<ProstheticLimb>();
        if (pl != null)
        {
            int mi = pl.FindModSlot("grapplinghook");
            if (mi >= 0)
            {
                string bt = pl.GetModBatteryType(mi) ?? "";
                float  bm = pl.GetModBatteryMax(mi);
                GallanixMPBridge.SendHookCondition(body, li, v, bt, bm);
                return;
            }
        }
        BioAugmentSlot slot = armLimb.GetComponent<BioAugmentSlot>();
        if (slot != null && slot.HasAugment("grapplinghook"))
            GallanixMPBridge.SendBioSlot(body, li, true, slot.modId, slot.condition, slot.batteryType,
                slot.batteryMax, slot.modActive);
    }

    /// <summary>
    /// Writes clamped condition, battery type and maximum to the item's battery, if it has one, and
    /// then to the prosthetic mod slot, or else to the bio slot; a null type is stored as an empty
    /// string.
    /// </summary>
    private static void WriteHookBatteryState(Limb armLimb, Item hookItem, string batType, float batMax, float cond)
    {
        cond = Mathf.Clamp01(cond);
        if (hookItem != null && hookItem.battery != null)
        {
            hookItem.battery.batteryType = batType ?? "";
            hookItem.battery.maxCharge   = batMax;
            hookItem.condition           = cond;
        }
        ProstheticLimb pl = armLimb?.GetComponent<ProstheticLimb>();
        if (pl != null)
        {
            int mi = pl.FindModSlot("grapplinghook");
            if (mi >= 0)
            {
                pl.SetModCondition(mi, cond);
                pl.SetModBatteryType(mi, batType ?? "");
                pl.SetModBatteryMax(mi, batMax);
                return;
            }
        }
        BioAugmentSlot slot = armLimb?.GetComponent<BioAugmentSlot>();
        if (slot != null && slot.HasAugment("grapplinghook"))
        {
            slot.batteryType = batType ?? "";
            slot.batteryMax  = batMax;
            slot.condition   = cond;
        }
    }

    // Compatibility shims - external callers still expect a single hook's properties.
    public Item HookItem  => _hooks.Count > 0 ? _hooks[0].HookItem : null;
    public Limb ArmLimb   => _hooks.Count > 0 ? _hooks[0].ArmLimb  : null;

    public bool HasHookFor(Limb limb) => GetState(limb) != null;
    public Item GetHookItemForLimb(Limb limb) => GetState(limb)?.HookItem;

    public bool IsDeployedFor(Limb limb)
    {
        HookState s = GetState(limb);
        // False when the arm has no state, its item has no GrapplingHook, or the fired field is
        // missing.
        return s?.Hook != null && (bool)(FiredField?.GetValue(s.Hook) ?? false);
    }

    public bool IsDeployed => _hooks.Exists(s => s.Hook != null && (bool)(FiredField?.GetValue(s.Hook) ?? false));

    /// <summary>
    /// A hook that is already fired always reaches Use, so it can be recalled during cooldown or at
    /// zero charge. A launch is blocked during cooldown or when the condition is exactly zero.
    /// </summary>
    public void ToggleDeploy(Limb limb)
    {
        HookState s = GetState(limb);
        if (s?.Hook == null || _body == null) return;
        bool fired = (bool)(FiredField?.GetValue(s.Hook) ?? false);
        if (!fired)
        {
            if (Time.time < s.CooldownUntil) return;
            float cond = ReadHookCondition(limb);
            // This is true only for exactly 0, so an arm with no recorded store (-1) is not
            // blocked.
            if (cond >= 0f && cond <= 0f) return;
        }
        s.Hook.Use(_body);
    }

    /// <summary>
    /// Acts on the first registered hook only.
    /// </summary>
    public void ToggleDeploy()
    {
        if (_hooks.Count > 0) ToggleDeploy(_hooks[0].ArmLimb);
    }

    /// <summary>
    /// Without a Body on this object, Update and ToggleDeploy do nothing.
    /// </summary>
    private void Awake()
    {
        _body = GetComponent<Body>();
    }

    /// <summary>
    /// Calling this again for the same arm retracts and discards the old state first, so _hooks
    /// holds at most one state per arm.
    /// </summary>
    public void Init(Item hookItem, Limb armLimb)
    {
        HookState existing = GetState(armLimb);
        if (existing != null)
        {
            RetractState(existing);
            if (existing.OverlayGo != null) Destroy(existing.OverlayGo);
            _hooks.Remove(existing);
        }

        HookState s = new HookState
        {
            HookItem = hookItem,
            ArmLimb  = armLimb,
            Hook     = hookItem.GetComponent<GrapplingHook>(),
        };

        // The barrel anchors the rope at the first hand-named limb downstream of the arm.
        Limb hand = armLimb;
        foreach (Limb d in ProstheticLimb.GetDownstreamChain(armLimb))
            if (d.gameObject.name.IndexOf("Hand", StringComparison.OrdinalIgnoreCase) >= 0) { hand = d; break; }
        if (s.Hook != null) s.Hook.barrel = hand.transform;

        CaptureLineConfigFrom(hookItem.GetComponent<LineRenderer>());

        // The overlay sits at the hand's origin, and its sorting is taken from the hand's
        // renderer.
        if (DefaultSprite != null)
        {
            s.OverlayGo = new GameObject("GrapplingHookOverlay");
            s.OverlayGo.transform.SetParent(hand.transform, false);
            s.OverlayGo.transform.localPosition = Vector3.zero;
            s.OverlayGo.transform.localRotation = Quaternion.identity;
            s.OverlaySr         = s.OverlayGo.AddComponent<SpriteRenderer>();
            s.OverlaySr.sprite  = DefaultSprite;
            SyncOverlaySorting(s, hand);
        }

        // The item keeps its world position but loses physics, its component and its sprite, so
        // only the overlay shows it on the arm.
        hookItem.transform.SetParent(armLimb.transform, true);
        hookItem.rb.simulated       = false;
        hookItem.enabled            = false;
        SpriteRenderer sr           = hookItem.GetComponent<SpriteRenderer>();
        if (sr != null) sr.enabled  = false;

        // An item with a battery type copies its full battery state onto the arm; otherwise only
        // its condition is stored.
        if (hookItem.battery != null && !string.IsNullOrEmpty(hookItem.battery.batteryType))
            WriteHookBatteryState(armLimb, hookItem, hookItem.battery.batteryType, hookItem.battery.maxCharge, hookItem.condition);
        else
            WriteHookCondition(armLimb, hookItem.condition);

        _hooks.Add(s);

        // Rebuilds an open cybernetics panel so the new hook appears in it.
        if (CyberneticsUIController.IsOpen) CyberneticsUIController.Instance?.RebuildContent();
    }

    /// <summary>
    /// Retracts, which may start a cooldown, removes the overlay and returns the item to the world
    /// with physics and sprite restored. Removing the last hook destroys this component.
    /// </summary>
    public void DetachLimb(Limb limb)
    {
        HookState s = GetState(limb);
        if (s == null) return;
        RetractState(s);
        if (s.OverlayGo != null) Destroy(s.OverlayGo);
        if (s.HookItem != null)
        {
            s.HookItem.transform.SetParent(null);
            s.HookItem.rb.simulated = true;
            s.HookItem.enabled      = true;
            SpriteRenderer sr = s.HookItem.GetComponent<SpriteRenderer>();
            if (sr != null) sr.enabled = true;
        }
        _hooks.Remove(s);
        if (_hooks.Count == 0) Destroy(this);
    }

    /// <summary>
    /// Without Gallanix the old item is handed back directly. With Gallanix a fresh hook is spawned
    /// at the wielder, given the old condition and battery values, and picked up through the
    /// bridge. The old item is destroyed only after the new one exists, and it is returned instead
    /// if the spawn fails.
    /// </summary>
    internal static void ReturnHookToWielder(Body wielder, Item oldHook, float cond, string batT, float batMax)
    {
        if (wielder == null) return;
        if (!ProstheticsPlugin.GallanixEnabled)
        {
            // Vanilla path: no MP, so the old hook is handed back directly.
            if (oldHook != null) wielder.AutoPickUpItem(oldHook);
            return;
        }

        GameObject recreated = ProstheticsSpawn.Create("grapplinghook", (Vector2)wielder.transform.position, 0f);
        Item newHook = recreated != null ? recreated.GetComponent<Item>() : null;
        if (newHook == null)
        {
            if (oldHook != null) wielder.AutoPickUpItem(oldHook);
            return;
        }

        if (oldHook != null) UnityEngine.Object.Destroy(oldHook.gameObject);

        if (newHook.battery != null)
        {
            newHook.battery.batteryType = batT ?? "";
            // With no battery type the capacity is zeroed whatever batMax says.
            newHook.battery.maxCharge   = string.IsNullOrEmpty(batT) ? 0f : batMax;
        }
        newHook.condition = Mathf.Clamp01(cond);
        GallanixMPBridge.DeferredBatteryItemPickup(wielder, newHook, -1, Mathf.Clamp01(cond), batT ?? "", batMax);
    }

    public void Detach()
    {
        // Iterates backwards because DetachLimb removes entries from _hooks.
        for (int i = _hooks.Count - 1; i >= 0; i--) DetachLimb(_hooks[i].ArmLimb);
    }

    public void ForceRetract()
    {
        foreach (HookState s in _hooks) RetractState(s);
    }

    /// <summary>
    /// Saves the battery type and clamped condition before clearing the hook to an empty type, zero
    /// maximum and zero condition. It then hands the saved values to the bridge for the wielder and
    /// retracts the hook.
    /// </summary>
    public bool EjectBatteryForLimb(Limb limb, Body wielder)
    {
        HookState s = GetState(limb);
        if (s?.HookItem == null) return false;
        BatteryItem bat = s.HookItem.battery;
        if (bat == null || !bat.hasBattery) return false;
        string bt = bat.batteryType;
        float c = Mathf.Clamp01(s.HookItem.condition);
        WriteHookBatteryState(limb, s.HookItem, "", 0f, 0f);
        if (wielder != null) GallanixMPBridge.RouteOrSpawnBatteryEject(wielder, bt, c);
        RetractState(s);
        return true;
    }

    /// <summary>
    /// Accepts only into an empty hook, and only from a BatteryInfo item with maxCharge in (0,
    /// 100]. The battery's id becomes the hook's battery type and its condition the hook's
    /// condition, and then the battery item is destroyed.
    /// </summary>
    public bool InsertBatteryForLimb(Limb limb, Item batteryItem)
    {
        HookState s = GetState(limb);
        if (s?.HookItem == null || batteryItem == null) return false;
        BatteryItem hb = s.HookItem.battery;
        if (hb == null || hb.hasBattery) return false;
        BatteryInfo info = batteryItem.Stats as BatteryInfo;
        if (info == null) return false;
        if (info.maxCharge <= 0f || info.maxCharge > 100f) return false;
        WriteHookBatteryState(limb, s.HookItem, batteryItem.id, info.maxCharge, batteryItem.condition);
        if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendDestroyItemAndUnregisterLocal(batteryItem);
        Destroy(batteryItem.gameObject);
        return true;
    }

    /// <summary>
    /// Clears the projectile, the three private flags, the rope line and the overlay sprite. The
    /// cooldown starts if either the reflected flag or the cached WasFired says the hook was out.
    /// </summary>
    private void RetractState(HookState s)
    {
        if (s.Hook == null) return;
        bool wasFired = (bool)(FiredField?.GetValue(s.Hook) ?? false) || s.WasFired;
        if (s.Hook.hook != null) Destroy(s.Hook.hook.gameObject);
        FiredField?.SetValue(s.Hook, false);
        LatchedField?.SetValue(s.Hook, false);
        PullingField?.SetValue(s.Hook, false);
        LineRenderer lr = s.HookItem?.GetComponent<LineRenderer>();
        if (lr != null) lr.enabled = false;
        if (s.OverlaySr != null && DefaultSprite != null) s.OverlaySr.sprite = DefaultSprite;
        // Clearing WasFired here keeps the next Update from seeing a retract edge and starting a
        // second cooldown.
        s.WasFired = false;
        if (wasFired) StartRetractCooldown(s);
    }

    private void SyncOverlaySorting(HookState s, Limb limb)
    {
        if (s.OverlaySr == null || limb == null) return;
        SpriteRenderer armSr = limb.GetComponent<SpriteRenderer>();
        if (armSr == null) return;
        s.OverlaySr.sortingLayerID = armSr.sortingLayerID;
        // Two orders above the arm keeps the overlay drawn over it; Update keeps flipX in step
        // afterwards.
        s.OverlaySr.sortingOrder   = armSr.sortingOrder + 2;
        s.OverlaySr.flipX          = armSr.flipX;
    }

    private HookState GetState(Limb limb)
    {
        foreach (HookState h in _hooks)
            if (h.ArmLimb == limb) return h;
        return null;
    }

    private void Update()
    {
        if (_body == null) return;

        // Only the body the camera follows reads input and drives its hooks, and nothing runs
        // while the console is open.
        Body local = PlayerCamera.main?.body;
        if (local != _body) return;

        if (ConsoleScript.instance?.active ?? false) return;

        foreach (HookState s in _hooks)
        {
            if (s.HookItem == null || s.Hook == null) continue;

            // A dead body is retracted again on every frame.
            if (!_body.alive)
            {
                RetractState(s);
                continue;
            }

            bool fired = (bool)(FiredField?.GetValue(s.Hook) ?? false);
            // Reacts only on a change from the last frame: a launch drains condition, and a
            // retraction starts the cooldown.
            if (fired != s.WasFired)
            {
                bool launched = fired && !s.WasFired;
                bool retracting = !fired && s.WasFired;
                s.WasFired = fired;
                if (s.OverlaySr != null) s.OverlaySr.sprite = fired ? (LaunchedSprite ?? DefaultSprite) : DefaultSprite;

                if (retracting) StartRetractCooldown(s);

                if (launched)
                {
                    float cond = ReadHookCondition(s.ArmLimb);
                    if (cond >= 0f)
                    {
                        float maxB = ReadHookBatteryMax(s.ArmLimb);
                        // The drain is 2 / maxB, so a 100-capacity battery loses 0.02 per launch
                        // and a 50-capacity one loses 0.04; with no capacity the drain is a flat
                        // 0.04.
                        float decayPerLaunch = maxB > 0f ? 0.02f / (maxB * 0.01f) : 0.04f;
                        float newCond = Mathf.Max(0f, cond - decayPerLaunch);
                        WriteHookCondition(s.ArmLimb, newCond);
                        // Only non-server peers send the new condition.
                        if (ProstheticsPlugin.GallanixEnabled && !GallanixMPBridge.IsServer())
                            SyncHookCondition(_body, s.ArmLimb, newCond);
                    }
                }
            }

            // Replaces the projectile's sprite whenever it differs from HookSprite while the hook
            // is out.
            if (fired && HookSprite != null && s.Hook.hook != null)
            {
                SpriteRenderer sr = s.Hook.hook.GetComponent<SpriteRenderer>();
                if (sr != null && sr.sprite != HookSprite) sr.sprite = HookSprite;
            }

            if (s.OverlaySr != null && s.ArmLimb != null)
            {
                SpriteRenderer armSr = s.ArmLimb.GetComponent<SpriteRenderer>();
                if (armSr != null) s.OverlaySr.flipX = armSr.flipX;
            }
        }

        // The key bind toggles only the first hook.
        if (Input.GetKeyDown(HookKeyBind.Key()) && _hooks.Count > 0)
            ToggleDeploy(_hooks[0].ArmLimb);

        if (ProstheticsPlugin.GallanixEnabled)
        {
            _syncTick++;
            foreach (HookState s in _hooks)
            {
                if (s.Hook == null) continue;
                bool fired = (bool)(FiredField?.GetValue(s.Hook) ?? false);
                // Sends on every change of the fired flag and, while fired, on every third frame.
                // The hook position is sent as zero when the hook is not out.
                if (fired != s.LastSyncFired || (fired && _syncTick % 3 == 0))
                {
                    s.LastSyncFired = fired;
                    int li = Array.IndexOf(_body.limbs, s.ArmLimb);
                    if (li >= 0)
                    {
                        Vector2 hookPos = fired && s.Hook.hook != null ? (Vector2)s.Hook.hook.transform.position : Vector2.zero;
                        GallanixMPBridge.SendHookRope(_body, li, fired, hookPos);
                    }
                }
            }
        }
    }
}
