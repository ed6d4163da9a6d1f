using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Marker component for limbs in the prosthetics overhaul. Drives kind-based
/// sprite/tint visuals on start, kind damage scaling, chain breaking and the
/// battery-powered augment slots.
/// </summary>
public class ProstheticLimb : MonoBehaviour
{
    // Set by BuildLimbChain when the limb is created. Stored as the kind ID
    // string (e.g. "wood"). The kind definition carries multipliers, sprite
    // subfolder, etc.
    public string kindId = "scrap";

    // Augment slot data, kept as parallel arrays indexed by slot.
    public string[] modSlots = new string[1];
    /// <summary>
    /// Defaults describe one empty slot: full condition, no battery, max 0, inactive. The arrays
    /// must stay the same length; EnsureModSlotCount resizes them together.
    /// </summary>
    public float[] modConditions = new float[] { 1f };
    public string[] modBatteryTypes = new string[] { "" };
    public float[] modBatteryMaxes = new float[] { 0f };
    public bool[] modActives = new bool[] { false };

    // Root of this prosthetic chain (the limb closest to the torso).
    public Limb rootLimb;

    // Items parked under this limb, keyed by augment slot.
    [NonSerialized]
    public Dictionary<int, Item> parkedModItems;

    /// <summary>
    /// Once set, Break and RemoveCleanly return immediately on this limb.
    /// </summary>
    private bool _breaking;

    // Body registered with ProstheticsBodyPatch in Start, unregistered in OnDestroy.
    [NonSerialized]
    private int _trackedBodyId;

    // Kind definition resolved from kindId.
    public ProstheticKind Kind => ProstheticKinds.Get(kindId);

    /// <summary>
    /// Returns the Item parked under the given slot of this limb, if any.
    /// </summary>
    public Item GetParkedItem(int slot)
    {
        if (parkedModItems == null) return null;
        Item it;
        return parkedModItems.TryGetValue(slot, out it) ? it : null;
    }

    public void SetParkedItem(int slot, Item it)
    {
        // Created on first use. It is NonSerialized, so Unity serialization does not keep it.
        if (parkedModItems == null) parkedModItems = new System.Collections.Generic.Dictionary<int, Item>();
        // A null item removes the slot's entry instead of storing null.
        if (it == null) parkedModItems.Remove(slot);
        else parkedModItems[slot] = it;
    }

    // ----- Augment slots (data-driven array) -----
    // Titanium has 2 augment slots, everything else 1. Arrays are sized to
    // DesiredModSlotCount via EnsureModSlotCount.

    public int DesiredModSlotCount => kindId == "titanium" ? 2 : 1;

    /// <summary>
    /// Keeps the leading entries and trims or pads to the kind's count. Switching from titanium (2
    /// slots) to any other kind drops everything in slot 1 from all five arrays.
    /// </summary>
    public void EnsureModSlotCount()
    {
        int n = DesiredModSlotCount;
        if (modSlots == null)
        {
            modSlots = new string[n];
        }
        if (modSlots.Length != n)
        {
            string[] old = modSlots;
            modSlots = new string[n];
            int m = Mathf.Min(old.Length, n);
            for (int i = 0; i < m; i++) modSlots[i] = old[i];
        }
        ResizeParallel(ref modConditions, n, 1f);
        ResizeParallel(ref modBatteryTypes, n, "");
        ResizeParallel(ref modBatteryMaxes, n, 0f);
        ResizeParallel(ref modActives, n, false);
    }

    /// <summary>
    /// New cells are filled with defaultVal rather than default(T). This keeps, for example, a new
    /// slot's condition at 1 instead of 0.
    /// </summary>
    private static void ResizeParallel<T>(ref T[] arr, int n, T defaultVal)
    {
        if (arr == null)
        {
            arr = new T[n];
            for (int i = 0; i < n; i++) arr[i] = defaultVal;
            return;
        }
        if (arr.Length == n) return;
        var old = arr;
        arr = new T[n];
        int m = Mathf.Min(old.Length, n);
        for (int i = 0; i < m; i++) arr[i] = old[i];
        for (int i = m; i < n; i++) arr[i] = defaultVal;
    }

    /// <summary>
    /// Out-of-range or negative slots return 0, "" or false instead of throwing. That is why the
    /// *For helpers can pass FindModSlot's -1 straight through.
    /// </summary>
    public float GetModCondition(int slot) =>
        modConditions != null && slot >= 0 && slot < modConditions.Length ? modConditions[slot] : 0f;
    public string GetModBatteryType(int slot) =>
        modBatteryTypes != null && slot >= 0 && slot < modBatteryTypes.Length ? modBatteryTypes[slot] : "";
    public float GetModBatteryMax(int slot) =>
        modBatteryMaxes != null && slot >= 0 && slot < modBatteryMaxes.Length ? modBatteryMaxes[slot] : 0f;
    public bool GetModActive(int slot) =>
        modActives != null && slot >= 0 && slot < modActives.Length && modActives[slot];

    public void SetModActive(int slot, bool v) {
        if (modActives == null || slot < 0 || slot >= modActives.Length) return;
        modActives[slot] = v;
    }

    public void SetModCondition(int slot, float v) {
        if (modConditions == null || slot < 0 || slot >= modConditions.Length) return;
        // Condition is always kept in [0, 1].
        modConditions[slot] = Mathf.Clamp01(v);
    }

    public void SetModBatteryType(int slot, string v) {
        if (modBatteryTypes == null || slot < 0 || slot >= modBatteryTypes.Length) return;
        // Null is stored as "", so the empty-battery tests only need to check for an empty string.
        modBatteryTypes[slot] = v ?? "";
    }

    public void SetModBatteryMax(int slot, float v) {
        if (modBatteryMaxes == null || slot < 0 || slot >= modBatteryMaxes.Length) return;
        // Stored as given; the insert methods only pass values already checked against their
        // limits.
        modBatteryMaxes[slot] = v;
    }

    // Convenience accessors keyed by mod id, so callers don't hardcode
    // array indices.
    public float ConditionFor(string modId) => GetModCondition(FindModSlot(modId));
    public string BatteryTypeFor(string modId) => GetModBatteryType(FindModSlot(modId));
    public float BatteryMaxFor(string modId) => GetModBatteryMax(FindModSlot(modId));

    /// <summary>True if any slot currently holds the given mod id.</summary>
    public bool HasMod(string id) {
        if (modSlots == null) return false;
        // Compared with ==, so a null id matches an unset (null) slot, while "" matches only a
        // slot explicitly set to "".
        for (int i = 0; i < modSlots.Length; i++) if (modSlots[i] == id) return true;
        return false;
    }

    /// <summary>Returns the slot index holding the given mod id, or -1 if absent.</summary>
    public int FindModSlot(string id) {
        if (modSlots == null) return -1;
        for (int i = 0; i < modSlots.Length; i++) if (modSlots[i] == id) return i;
        return -1;
    }

    /// <summary>Returns the index of the first empty slot, or -1 if none.</summary>
    public int FirstEmptyModSlot() {
        if (modSlots == null) return -1;
        // Both null and "" count as empty here.
        for (int i = 0; i < modSlots.Length; i++) if (string.IsNullOrEmpty(modSlots[i])) return i;
        return -1;
    }

    /// <summary>True if any slot is occupied.</summary>
    public bool HasAnyMod() {
        if (modSlots == null) return false;
        for (int i = 0; i < modSlots.Length; i++) if (!string.IsNullOrEmpty(modSlots[i])) return true;
        return false;
    }

    // Sprites directory. Per-kind subfolders selected by Kind.spriteSubfolder:
    // "<Sprites>/<subfolder>/<name>.png" is probed first, then "<Sprites>/<name>.png".
    public static string SpritesFolder;

    // The vanilla sprite/color on the prefab. Restored in OnDestroy.
    private Color _origColor;
    private Sprite _origSprite;

    // Tint applied on top of the kind's replaced sprite.
    private static readonly Color ProstheticTint = Color.white;

    private static readonly int Prop_BloodDark = Shader.PropertyToID("_BloodDark");
    private static readonly int Prop_BloodLight = Shader.PropertyToID("_BloodLight");

    // Jaw overlay GameObject parented to the head Limb, drawn just above the
    // face sprite.
    private GameObject _attachedSprite;

    // Cached pristine blood colours, captured on first kind-apply and restored
    // on destroy.
    private bool _bloodColorsCached;
    private Color _origBloodDark;
    private Color _origBloodLight;

    // Pristine blood colours per shared material, captured by the first limb
    // that changes it, with the number of limbs relying on that entry.
    private class PristineBlood
    {
        public Color dark, light;
        public int users;
    }
    private static readonly Dictionary<Material, PristineBlood> _pristineBlood = new Dictionary<Material, PristineBlood>();

    // Jaw variant cache. Loaded the first time the head overlay is built and
    // reused afterwards.
    //   jaw.png               = closed mouth
    //   jaw_mouth.png         = wide-open mouth
    //   jaw_mouthhalf.png     = half-open mouth
    // Missing open/half variants fall back to the closed one.
    private Texture2D _jawTexClosed;
    private Texture2D _jawTexMouth;
    private Texture2D _jawTexHalf;
    private Sprite _jawSprClosed;
    private Sprite _jawSprMouth;
    private Sprite _jawSprHalf;
    private FacialExpression _faceCache;

    /// <summary>
    /// Load the replacement sprite named after this GameObject from disk.
    /// Per-kind sprite subfolder is probed first, then the flat folder.
    /// Returns null when nothing is on disk.
    /// </summary>
    private Sprite ResolveSprite(float refPpu, Vector2 refPivot01)
    {
        if (SpritesFolder == null) return null;
        ProstheticKind k = Kind;
        if (!string.IsNullOrEmpty(k.spriteSubfolder))
        {
            string sub = System.IO.Path.Combine(SpritesFolder, k.spriteSubfolder, gameObject.name + ".png");
            if (System.IO.File.Exists(sub)) return LoadSpriteFile(sub, refPpu, refPivot01);
        }
        string flat = System.IO.Path.Combine(SpritesFolder, gameObject.name + ".png");
        return System.IO.File.Exists(flat) ? LoadSpriteFile(flat, refPpu, refPivot01) : null;
    }

    /// <summary>
    /// Load the texture for a head attachment (e.g. "jaw.png" / "jaw_mouth.png")
    /// from disk. Per-kind sprite subfolder is probed first, with a flat
    /// fallback. Returns null when nothing is on disk.
    /// </summary>
    private Texture2D LoadAttachmentTexture(string filename)
    {
        if (SpritesFolder == null) return null;
        ProstheticKind k = Kind;
        string path = null;
        if (!string.IsNullOrEmpty(k.spriteSubfolder))
        {
            string sub = System.IO.Path.Combine(SpritesFolder, k.spriteSubfolder, filename);
            if (System.IO.File.Exists(sub)) path = sub;
        }
        if (path == null)
        {
            string flat = System.IO.Path.Combine(SpritesFolder, filename);
            if (System.IO.File.Exists(flat)) path = flat;
        }
        if (path == null) return null;
        // The 2×2 size is only a placeholder; LoadImage resizes the texture to the file's
        // dimensions.
        var tex = new Texture2D(2, 2);
        ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path));
        // Point filtering keeps the pixel art hard-edged when scaled.
        tex.filterMode = FilterMode.Point;
        return tex;
    }

    /// <summary>
    /// Visuals and native data are applied first. The limb is then exempted from starvation and
    /// strokes, and the body is registered so body-level patches count it.
    /// </summary>
    private void Start()
    {
        ApplyKindSprite();
        Limb lb = GetComponent<Limb>();
        if (lb != null)
        {
            // No starvation health loss and no stroke effects on prosthetic limbs.
            lb.starvationHealthLossMult = 0f;
            lb.strokeAffected = false;
        }
        // Track this body so body-level patches know it carries a prosthetic.
        Body b = GetComponentInParent<Body>();
        if (b != null)
        {
            // A zero id means no body was registered, and OnDestroy then skips the matching
            // removal.
            _trackedBodyId = b.GetInstanceID();
            ProstheticsBodyPatch.OnProstheticAdded(_trackedBodyId);
        }
    }

    /// <summary>
    /// Keep a matching native prosthetic snapshot on this Limb, in step with
    /// kindId/rootLimb. A native snapshot is only rewritten if
    /// NativeProsthetics.IsOurs confirms it is ours; anything else on the
    /// same limb is left untouched.
    /// </summary>
    public void SyncNative()
    {
        Limb lb = GetComponent<Limb>();
        // Heads and head-rooted chains never get a native prosthetic snapshot.
        if (lb == null || lb.isHead || rootLimb == null || rootLimb.isHead) return;

        if (lb.prostheticInfo.hasProsthetic && !NativeProsthetics.IsOurs(lb))
        {
            return; // someone else owns this limb's native prosthetic slot
        }

        // Only the root limb is built with the root flag.
        lb.prostheticInfo = NativeProsthetics.Build(Kind, lb == rootLimb);
        NativeProsthetics.HideVanillaOverlay(lb);

        // Reapplied because rebuilding the native data can run after Start.
        lb.starvationHealthLossMult = 0f;
    }

    /// <summary>
    /// Apply the prosthetic kind's sprite/tint, blood colours and native data
    /// to this limb. The head gets a jaw overlay instead of a sprite swap.
    /// </summary>
    public void ApplyKindSprite()
    {
        SyncNative();

        Limb lb = GetComponent<Limb>();
        bool isHead = lb != null && lb.isHead;
        if (isHead)
        {
            // Head: skip base-sprite swap (preserves the face) and instead
            // attach a child overlay so the jaw area shows the prosthetic.
            EnsureAttachedSprite("jaw.png");
            return;
        }

        SpriteRenderer sr = GetComponent<SpriteRenderer>();
        if (sr == null) return;

        // The vanilla look is captured only while no original is stored. Later calls, after the
        // sprite has been swapped, do not record the prosthetic sprite as the original.
        if (_origSprite == null) _origColor = sr.color;
        if (_origSprite == null) _origSprite = sr.sprite;

        float refPpu = _origSprite != null ? _origSprite.pixelsPerUnit : 0f;
        Vector2 refPivot01 = new Vector2(0.5f, 0.5f);
        if (_origSprite != null && _origSprite.rect.size.x > 0 && _origSprite.rect.size.y > 0)
        {
            // The pivot is normalised to 0–1 so the replacement lines up with the original. For
            // example, a 32×64 rect with pivot (16, 8) gives (0.5, 0.125).
            refPivot01 = new Vector2(_origSprite.pivot.x / _origSprite.rect.size.x,
                                     _origSprite.pivot.y / _origSprite.rect.size.y);
        }

        Sprite prosthetic = ResolveSprite(refPpu, refPivot01);
        if (prosthetic != null) sr.sprite = prosthetic;
        sr.color = ProstheticTint;

        ApplyKindBloodColors(sr);
    }

    private void ApplyKindBloodColors(SpriteRenderer sr)
    {
        // sharedMaterial is shared by every renderer using it, so these blood colours affect all
        // of them, not just this limb.
        Material mat = sr != null ? sr.sharedMaterial : null;
        if (mat == null) return;

        // Pristine colours are captured before the first change so OnDestroy can put them back.
        if (!_bloodColorsCached)
        {
            PristineBlood pristine;
            if (!_pristineBlood.TryGetValue(mat, out pristine))
            {
                pristine = new PristineBlood { dark = mat.GetColor(Prop_BloodDark), light = mat.GetColor(Prop_BloodLight) };
                _pristineBlood[mat] = pristine;
            }
            pristine.users++;
            _origBloodDark = pristine.dark;
            _origBloodLight = pristine.light;
            _bloodColorsCached = true;
        }

        Color dark, light;
        switch (kindId)
        {
            case "wood":
                dark  = new Color(0.35f, 0.2f, 0.08f);
                light = new Color(0.8f, 0.55f, 0.25f);
                break;
            case "scrap":
                dark  = new Color(0.18f, 0.18f, 0.2f);
                light = new Color(0.95f, 0.55f, 0.2f);
                break;
            case "titanium":
                dark  = new Color(0.18f, 0.18f, 0.2f);
                light = new Color(0.95f, 0.55f, 0.2f);
                break;
            // Unknown kinds leave the material's blood colours as they are.
            default:
                return;
        }
        mat.SetColor(Prop_BloodDark, dark);
        mat.SetColor(Prop_BloodLight, light);
    }

    /// <summary>
    /// Lazy-create the head jaw overlay child GameObject.
    /// First call loads the three jaw PNGs and caches them in the _jawTex*
    /// fields. Without a closed jaw texture no overlay is shown.
    /// </summary>
    private void EnsureAttachedSprite(string baseFilename)
    {
        // Only missing textures are loaded, so an absent file is looked for again on every call.
        if (_jawTexClosed == null)
        {
            _jawTexClosed = LoadAttachmentTexture(baseFilename);
        }
        if (_jawTexMouth == null)
        {
            _jawTexMouth = LoadAttachmentTexture("jaw_mouth.png");
        }
        if (_jawTexHalf == null)
        {
            _jawTexHalf = LoadAttachmentTexture("jaw_mouthhalf.png");
        }

        // If the jaw sprite is missing, kill any previous attached
        // sprite and bail out.
        if (_jawTexClosed == null)
        {
            if (_attachedSprite != null)
            {
                UnityEngine.Object.Destroy(_attachedSprite);
                _attachedSprite = null;
            }
            return;
        }

        if (_attachedSprite == null)
        {
            // A child at local identity follows the head's position, rotation and scale. The name
            // takes the kind at creation time.
            _attachedSprite = new GameObject("prosthetic_" + kindId + "_attached");
            _attachedSprite.transform.SetParent(transform, false);
            _attachedSprite.transform.localPosition = Vector3.zero;
            _attachedSprite.transform.localRotation = Quaternion.identity;
            _attachedSprite.transform.localScale = Vector3.one;
            _attachedSprite.AddComponent<SpriteRenderer>();
        }
        SyncAttachedToHead();
    }

    /// <summary>
    /// Pick the jaw variant matching the head's current mouth sprite and mirror
    /// sorting + flipX onto the attached overlay. Called every frame the
    /// overlay is alive.
    /// </summary>
    private void SyncAttachedToHead()
    {
        if (_attachedSprite == null || _jawTexClosed == null) return;
        SpriteRenderer hsr = GetComponent<SpriteRenderer>();
        SpriteRenderer jsr = _attachedSprite.GetComponent<SpriteRenderer>();
        if (jsr == null) return;

        if (_faceCache == null) _faceCache = GetComponent<FacialExpression>();
        Sprite headSprite = hsr != null ? hsr.sprite : null;

        Texture2D desiredTex = _jawTexClosed;
        if (_faceCache != null && headSprite != null)
        {
            // The variant is chosen by comparing the head's current sprite with FacialExpression's
            // default mouth sprites. Any other face, or a missing variant, uses the closed jaw.
            if (headSprite == _faceCache.defaultHeadMouth && _jawTexMouth != null)
                desiredTex = _jawTexMouth;
            else if (headSprite == _faceCache.defaultHeadMouthHalf && _jawTexHalf != null)
                desiredTex = _jawTexHalf;
        }

        Sprite variantSprite = GetOrBuildVariantSprite(desiredTex, headSprite);
        if (variantSprite != null && jsr.sprite != variantSprite)
            jsr.sprite = variantSprite;
        if (hsr != null)
        {
            jsr.sortingLayerID = hsr.sortingLayerID;
            // Two sorting orders above the head keeps the jaw drawn over the face. flipX is
            // mirrored so it turns with the head.
            jsr.sortingOrder = hsr.sortingOrder + 2;
            jsr.flipX = hsr.flipX;
        }
    }

    private Sprite GetOrBuildVariantSprite(Texture2D tex, Sprite headSprite)
    {
        if (tex == null) return null;
        Sprite cached = tex == _jawTexMouth ? _jawSprMouth
                      : tex == _jawTexHalf  ? _jawSprHalf
                      : _jawSprClosed;
        // With no head sprite, pixels per unit falls back to the texture width, making the jaw one
        // unit wide.
        float refPpu = headSprite != null ? headSprite.pixelsPerUnit : tex.width;
        // A cached variant is reused only while the head's pixels-per-unit is unchanged; otherwise
        // a new sprite is built and cached.
        if (cached != null && Mathf.Approximately(cached.pixelsPerUnit, refPpu))
            return cached;
        // Use the head sprite's pivot so the variant is anchored identically.
        Vector2 pivot = new Vector2(0.5f, 0.5f);
        if (headSprite != null && headSprite.rect.size.x > 0 && headSprite.rect.size.y > 0)
        {
            pivot = new Vector2(headSprite.pivot.x / headSprite.rect.size.x,
                                headSprite.pivot.y / headSprite.rect.size.y);
        }
        Sprite sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, refPpu);
        if (tex == _jawTexMouth) _jawSprMouth = sp;
        else if (tex == _jawTexHalf) _jawSprHalf = sp;
        else _jawSprClosed = sp;
        return sp;
    }

    private void Update()
    {
        // Head-only: keep the jaw overlay synced to the head's pose every
        // frame. Only runs while the overlay is alive.
        if (_attachedSprite == null) return;

        // Only do this for the head Limb.
        Limb lb = GetComponent<Limb>();
        // Only the head builds an overlay, but this check keeps other limbs from syncing one.
        if (lb == null || !lb.isHead) return;

        SyncAttachedToHead();
    }

    // Last-seen health values, used to block healing and scale damage by
    // the kind's damage multiplier.
    internal float _lastSeenMuscle = -1f;
    internal float _lastSeenSkin = -1f;

    /// <summary>
    /// Runs every frame on every prosthetic limb. Broken bones are cleared first, even on head
    /// chains. Then, for the local body, health is held at its last-seen value so it cannot rise,
    /// and any drop is scaled by the kind's damage multiplier.
    /// </summary>
    private void LateUpdate()
    {
        Limb lb = GetComponent<Limb>();
        if (lb == null || rootLimb == null) return;

        // Non-metal, non-head prosthetics don't keep broken bones.
        if (!lb.isHead && lb.broken && !LimbUpdateProstheticPatch.IsMetalKind(this))
        {
            lb.broken = false;
            Transform broken = lb.transform.Find("BrokenBone");
            if (broken != null) UnityEngine.Object.Destroy(broken.gameObject);
        }

        // Head-rooted chains get the broken-bone clear above but no health tracking.
        if (rootLimb.isHead) return;

        // When the multiplayer bridge is on, bodies other than the local player's are only
        // recorded here. Healing is not blocked and damage is not scaled for them.
        if (ProstheticsPlugin.GallanixEnabled && lb.body != PlayerCamera.main?.body)
        {
            // Remote bodies: only track, no clamp/scale here.
            _lastSeenMuscle = lb.muscleHealth;
            _lastSeenSkin = lb.skinHealth;
        }
        else if (_lastSeenMuscle < 0)
        {
            // A last-seen value of -1 means nothing has been recorded yet. The first frame only
            // captures the current health, so no clamp or scaling runs on it.
            _lastSeenMuscle = lb.muscleHealth;
            _lastSeenSkin = lb.skinHealth;
        }
        else
        {
            // Health may only fall between frames. RepairSkin and RepairMuscle update the
            // last-seen values themselves, so their increase survives this clamp. Any other rise
            // is pulled back to last frame's value.
            if (lb.muscleHealth > _lastSeenMuscle) lb.muscleHealth = _lastSeenMuscle;
            if (lb.skinHealth > _lastSeenSkin) lb.skinHealth = _lastSeenSkin;

            // A drop is scaled from last frame's value. For example, muscle last 80, now 70,
            // multiplier 1.5: drop 10 × 1.5 = 15, so muscle becomes 65. A multiplier of 1 leaves
            // the drop untouched.
            float m_dmg = Kind.damageMultiplier;
            if (m_dmg != 1f)
            {
                if (lb.muscleHealth < _lastSeenMuscle)
                {
                    float drop = (_lastSeenMuscle - lb.muscleHealth);
                    // Titanium is floored at 1, so scaled damage never takes it to zero. Other
                    // kinds floor at 0, which triggers the break below.
                    lb.muscleHealth = Mathf.Max(kindId == "titanium" ? 1f : 0f, _lastSeenMuscle - drop * m_dmg);
                }
                if (lb.skinHealth < _lastSeenSkin)
                {
                    float drop = (_lastSeenSkin - lb.skinHealth);
                    lb.skinHealth = Mathf.Max(kindId == "titanium" ? 1f : 0f, _lastSeenSkin - drop * m_dmg);
                }
            }

            // Destroy prosthetic if health hits zero (unless titanium)
            if (kindId != "titanium" && (lb.muscleHealth <= 0f || lb.skinHealth <= 0f))
            {
                Break(false);
            }

            // Recorded after scaling, so next frame's drop is measured from the scaled value
            // rather than the raw one.
            _lastSeenMuscle = lb.muscleHealth;
            _lastSeenSkin = lb.skinHealth;
        }
    }

    private void OnDestroy()
    {
        // Undoes Start and the kind visuals: the body is unregistered, the overlay removed, and
        // the limb flags restored.
        if (_trackedBodyId != 0) ProstheticsBodyPatch.OnProstheticRemoved(_trackedBodyId);
        if (_attachedSprite != null)
        {
            UnityEngine.Object.Destroy(_attachedSprite);
            _attachedSprite = null;
        }
        Limb lb = GetComponent<Limb>();
        if (lb != null)
        {
            lb.starvationHealthLossMult = 1f;
            lb.strokeAffected = true;
            // A native snapshot built elsewhere is left in place.
            if (NativeProsthetics.IsOurs(lb))
                lb.prostheticInfo = default(Limb.ProstheticInfo);
        }
        // The head's base sprite and material were never changed, so nothing is restored for it.
        if (lb != null && lb.isHead) return;
        SpriteRenderer sr = GetComponent<SpriteRenderer>();
        if (sr == null) return;
        sr.color = _origColor;
        if (_origSprite != null) sr.sprite = _origSprite;
        // Blood colours are restored only if they were captured before being overwritten.
        if (_bloodColorsCached)
        {
            Material mat = sr.sharedMaterial;
            if (mat != null)
            {
                PristineBlood pristine;
                if (_pristineBlood.TryGetValue(mat, out pristine) && --pristine.users <= 0)
                    _pristineBlood.Remove(mat);
                mat.SetColor(Prop_BloodDark, _origBloodDark);
                mat.SetColor(Prop_BloodLight, _origBloodLight);
            }
        }
    }

    private static Sprite LoadSpriteFile(string path, float refPpu, Vector2 refPivot01)
    {
        var tex = new Texture2D(2, 2);
        ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path));
        tex.filterMode = FilterMode.Point;
        // With no reference sprite, pixels per unit equals the texture width. For example, a 64 px
        // wide texture becomes one unit wide.
        float ppu = refPpu > 0f ? refPpu : tex.width;
        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), refPivot01, ppu);
    }

    /// <summary>Restore skin health, clamping to max 100.</summary>
    public void RepairSkin(float amount)
    {
        Limb lb = GetComponent<Limb>();
        if (lb == null) return;
        lb.skinHealth = Mathf.Clamp(lb.skinHealth + amount, 0f, 100f);
        _lastSeenSkin = lb.skinHealth;
    }

    /// <summary>Restore muscle health, clamping to max 100.</summary>
    public void RepairMuscle(float amount)
    {
        Limb lb = GetComponent<Limb>();
        if (lb == null) return;
        lb.muscleHealth = Mathf.Clamp(lb.muscleHealth + amount, 0f, 100f);
        _lastSeenMuscle = lb.muscleHealth;
    }

    /// <summary>
    /// Returns true if every prosthetic in this chain is at a healthy
    /// state — muscle and skin both >= 90.
    /// </summary>
    public bool IsRemovable()
    {
        // Only limbs carrying a ProstheticLimb are checked. Values of exactly 90 pass.
        if (rootLimb == null) return false;
        List<Limb> chain = GetDownstreamChain(rootLimb);
        foreach (Limb l in chain)
        {
            if (l == null) continue;
            ProstheticLimb pl = l.GetComponent<ProstheticLimb>();
            if (pl == null) continue;
            if (l.muscleHealth < 90f) return false;
            if (l.skinHealth < 90f) return false;
        }
        return true;
    }

    /// <summary>
    /// Variant of IsRemovable that uses a caller-supplied threshold. Same
    /// per-limb muscle/skin check.
    /// </summary>
    public bool IsHealthyEnoughToRemove(float threshold)
    {
        if (rootLimb == null) return false;
        List<Limb> chain = GetDownstreamChain(rootLimb);
        foreach (Limb l in chain)
        {
            if (l == null) continue;
            ProstheticLimb pl = l.GetComponent<ProstheticLimb>();
            if (pl == null) continue;
            // Health equal to the threshold passes.
            if (l.muscleHealth < threshold) return false;
            if (l.skinHealth < threshold) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns true if this limb and all downstream prosthetics are still attached (not dismembered).
    /// </summary>
    public bool IsChainIntact()
    {
        if (rootLimb == null) return false;
        List<Limb> chain = GetDownstreamChain(rootLimb);
        foreach (Limb l in chain)
        {
            if (l == null) continue;
            ProstheticLimb pl = l.GetComponent<ProstheticLimb>();
            if (pl == null) continue;
            if (l.dismembered) return false;
        }
        return true;
    }

    /// <summary>
    /// True when this is a titanium limb whose chain is intact and every
    /// prosthetic in it has muscle and skin above 50.
    /// </summary>
    public bool IsTitaniumActive()
    {
        if (kindId != "titanium") return false;
        if (!IsChainIntact()) return false;
        List<Limb> chain = GetDownstreamChain(rootLimb);
        foreach (Limb l in chain)
        {
            if (l == null) continue;
            ProstheticLimb pl = l.GetComponent<ProstheticLimb>();
            if (pl == null) continue;
            // The limit is strict: health of exactly 50 makes titanium inactive.
            if (l.muscleHealth <= 50f) return false;
            if (l.skinHealth <= 50f) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the inventory item ID for this prosthetic:
    /// "prosthetic_jaw_KIND", "prosthetic_arm_KIND" or "prosthetic_leg_KIND".
    /// </summary>
    public string ItemId()
    {
        // The part name comes from the root. For example, an arm root with kind "wood" gives
        // "prosthetic_arm_wood", and a missing root counts as a leg.
        if (rootLimb != null && rootLimb.isHead) return "prosthetic_jaw_" + kindId;
        bool isArm = rootLimb != null && rootLimb.isArm;
        return "prosthetic_" + (isArm ? "arm" : "leg") + "_" + kindId;
    }

    /// <summary>
    /// Removes this limb and all downstream prosthetics without any break
    /// damage or loot.
    /// </summary>
    public void RemoveCleanly()
    {
        if (_breaking) return;
        _breaking = true;

        Limb limb = GetComponent<Limb>();
        if (limb == null || limb.body == null || rootLimb == null) return;

        List<Limb> chain = GetDownstreamChain(rootLimb);
        // Held items are dropped before the loop below deactivates the limbs.
        DropItemsHeldByChain(chain, limb.body);

        foreach (Limb l in chain)
        {
            ProstheticLimb pl = l.GetComponent<ProstheticLimb>();
            if (pl == null) continue;

            // A head ends the clean removal as it does in Break: the face is disfigured, only the
            // component goes, and no sound plays.
            if (l.isHead)
            {
                l.body.disfigured = true;
                UnityEngine.Object.Destroy(pl);
                return;
            }

            l.dismembered = true;
            l.muscleHealth = 0f;
            l.skinHealth = 0f;
            l.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(pl);
        }

        Sound.Play("scrapmetal", limb.body.transform.position, randomizePitch: true, pitch: 1.1f);
    }

    // ---- Drop-on-detach helper ------------------------------------------------
    // Drops every inventory slot item held by a limb of the detaching chain.
    internal static void DropItemsHeldByChain(List<Limb> chain, Body body)
    {
        // Slots are matched to chain limbs by instance ID. Slots without a limb are skipped.
        if (body?.slots == null || chain == null) return;
        var ids = new List<int>();
        foreach (var l in chain) if (l != null) ids.Add(l.GetInstanceID());
        for (int s = 0; s < body.slots.Length; s++)
        {
            var slot = body.slots[s];
            if (slot?.limb == null) continue;
            if (ids.Contains(slot.limb.GetInstanceID())) body.DropItem(s);
        }
    }

    /// <summary>
    /// Breaks this limb and all downstream prosthetics off the body.
    /// Drops kind-specific loot; a non-wrench break adds the kind's shrapnel
    /// to the nearest healthy upstream limb.
    /// If fromVanillaDismember is true, limbs preserved by the titanium
    /// dismember patch stay in place.
    /// </summary>
    public void Break(bool byWrench = false, bool fromVanillaDismember = false)
    {
        if (_breaking) return;
        _breaking = true;

        Limb limb = GetComponent<Limb>();
        if (limb == null || limb.body == null || rootLimb == null) return;

        ProstheticKind kind = Kind;

        // Mark every prosthetic in the chain as already-breaking so they don't
        // recursively re-enter this method.
        List<Limb> chain = GetDownstreamChain(rootLimb);
        // Every prosthetic in the chain is flagged before anything is dismembered or destroyed.
        // OnDismember on those limbs then returns early instead of starting a second Break.
        foreach (Limb l in chain)
        {
            ProstheticLimb pl = l != null ? l.GetComponent<ProstheticLimb>() : null;
            if (pl != null) pl._breaking = true;
        }

        // Drop carried items with the detach.
        DropItemsHeldByChain(chain, limb.body);

        // Limbs below the titanium dismember point stay attached.
        List<Limb> preservedChain = (fromVanillaDismember && NativeTitaniumNoWearDismemberPatch.Current != null)
            ? TourniquetScript.GetLowerLimbs(NativeTitaniumNoWearDismemberPatch.Current)
            : new List<Limb>();

        // Local player: eject a grappling hook held by the chain.
        if (limb.body == PlayerCamera.main?.body)
        {
            var chainIDs = new List<int>();
            foreach (Limb l in chain) if (l != null) chainIDs.Add(l.GetInstanceID());
            ProstheticItemBlockPatch.EjectGrapplingHookIfPresent(this, limb.body, limb.body, chainIDs);
        }
        foreach (Limb l in chain)
        {
            ProstheticLimb pl = l.GetComponent<ProstheticLimb>();
            if (pl == null) continue;

            if (l.isHead)
            {
                // A head in the chain only marks the body disfigured and removes the component;
                // the head limb itself stays. Returning here also skips the shrapnel, the loot,
                // the second break message and the sound below.
                l.body.disfigured = true;
                UnityEngine.Object.Destroy(pl);
                if (ProstheticsPlugin.GallanixEnabled)
                {
                    int shatterIdx = System.Array.IndexOf(l.body.limbs, rootLimb);
                    if (shatterIdx >= 0) GallanixMPBridge.SendBreak(l.body, shatterIdx, byWrench);
                }
                return;
            }

            // Limbs in the preserved list stay attached and keep their health and native snapshot.
            // Only their ProstheticLimb component is removed at the end of this loop.
            if (!fromVanillaDismember || !preservedChain.Contains(l))
            {
                if (fromVanillaDismember)
                {
                    // Wearables are dropped only on the vanilla-dismember path.
                    foreach (Item w in l.GetLimbWearables())
                        l.body.DropWearable(w);
                }
                l.prostheticInfo = default(Limb.ProstheticInfo);
                l.dismembered = true;
                l.muscleHealth = 0f;
                l.skinHealth = 0f;
                l.gameObject.SetActive(false);
            }
            UnityEngine.Object.Destroy(pl);
        }

        if (!byWrench && kind.breakShrapnel > 0)
        {
            // Only a non-wrench break adds shrapnel. It goes to the nearest upstream limb that is
            // attached and not a prosthetic. When no such limb exists, no shrapnel is added.
            Limb damageDest = FindNearestHealthyUpstream(rootLimb);
            if (damageDest != null) damageDest.shrapnel += kind.breakShrapnel;
        }

        if (ProstheticsPlugin.GallanixEnabled)
        {
            int idx = System.Array.IndexOf(limb.body.limbs, rootLimb);
            if (idx >= 0) GallanixMPBridge.SendBreak(limb.body, idx, byWrench);
        }

        // Loot and sound are placed at the body's position, not at the broken limb.
        Vector2 breakPos = limb.body.transform.position;

        // Skip loot when the root itself was preserved by a vanilla dismember.
        if (!fromVanillaDismember || !preservedChain.Contains(rootLimb))
        {
            // Loot is skipped only when the root itself stayed attached through a vanilla
            // dismember.
            DropBreakLoot(kindId, byWrench, breakPos);
        }

        Sound.Play("scrapmetal", breakPos, randomizePitch: true, pitch: 0.75f);
    }

    private void OnDismember()
    {
        // Ignored while a Break is already running on this chain, and for head chains. It also
        // does nothing when the native prosthetic snapshot on this limb was not built by
        // NativeProsthetics.
        if (_breaking || rootLimb == null) return;
        if (rootLimb.isHead) return;
        Limb limb = GetComponent<Limb>();
        if (limb == null) return;
        // Only tear down when the native prosthetic snapshot is ours.
        if (!NativeProsthetics.IsOurs(limb)) return;
        Break(byWrench: false, fromVanillaDismember: true);
    }

    // ---- Kind-aware break loot ------------------------------------------------
    // Drops the kind's salvage items in the world at the break point.
    private static void DropBreakLoot(string kindId, bool byWrench, Vector2 pos)
    {
        // Salvage per kind. A wrench break returns full-condition parts, while a forced break
        // drops scraps. Titanium drops the same sheet either way. Any other kind drops nothing.
        if (kindId == "scrap")
        {
            if (byWrench)
            {
                DropItem("scrapmetal", pos, 1f);
                DropItem("bundleofwires", pos, 1f);
            }
            else
            {
                // Condition is random in [0.1, 0.45], so a forced scrap break yields a badly worn
                // piece.
                DropItem("scrapmetal", pos, UnityEngine.Random.Range(0.1f, 0.45f));
            }
            return;
        }

        if (kindId == "wood")
        {
            if (byWrench)
            {
                DropItem("woodpanel", pos, 1f);
                DropItem("stick", pos, 1f);
            }
            else
            {
                DropItem("woodscraps", pos, 1f);
            }
            return;
        }

        if (kindId == "titanium")
        {
            DropItem("titaniumsheet", pos, 1f);
            return;
        }
    }

    // Spawns a ground item near pos with the given condition.
    private static void DropItem(string id, Vector2 pos, float condition)
    {
        // Scattered within 0.4 units of pos, so several drops do not stack on one point.
        GameObject go = ProstheticsSpawn.Create(id, pos + UnityEngine.Random.insideUnitCircle * 0.4f, 0f);
        Item item = go?.GetComponent<Item>();
        if (item != null) item.condition = Mathf.Clamp01(condition);
    }

    // BFS upward (toward heart) to find the first non-dismembered, non-prosthetic upstream Limb.
    private static Limb FindNearestHealthyUpstream(Limb from)
    {
        // Starts only from neighbours strictly closer to the heart, and `from` itself is never
        // tested. Because each step must lower distanceToHeart, the walk cannot cycle. It returns
        // null when every upstream limb is dismembered or is itself a prosthetic.
        if (from == null || from.connectedLimbs == null) return null;

        List<int> visited = new List<int>();
        Queue<Limb> queue = new Queue<Limb>();

        foreach (Limb c in from.connectedLimbs)
        {
            if (c != null && c.distanceToHeart < from.distanceToHeart)
                queue.Enqueue(c);
        }

        while (queue.Count > 0)
        {
            Limb curr = queue.Dequeue();
            int currId = curr.GetInstanceID();
            if (visited.Contains(currId)) continue;
            visited.Add(currId);

            bool isHealthy = !curr.dismembered;
            bool isAlsoProsthetic = curr.GetComponent<ProstheticLimb>() != null;
            if (isHealthy && !isAlsoProsthetic)
                return curr;

            if (curr.connectedLimbs == null) continue;
            foreach (Limb neighbor in curr.connectedLimbs)
            {
                if (neighbor == null) continue;
                if (neighbor.distanceToHeart < curr.distanceToHeart)
                    queue.Enqueue(neighbor);
            }
        }

        return null;
    }

    // BFS outward (toward extremities) from root to collect all limbs in this prosthetic chain.
    public static List<Limb> GetDownstreamChain(Limb root)
    {
        // The root is always first in the result, and a null root gives an empty list. Only
        // neighbours strictly farther from the heart are followed, so a neighbour at equal
        // distance is not part of the chain.
        List<Limb> result = new List<Limb>();
        List<int> visited = new List<int>();
        Queue<Limb> queue = new Queue<Limb>();
        queue.Enqueue(root);

        while (queue.Count > 0)
        {
            Limb curr = queue.Dequeue();
            if (curr == null) continue;
            int currId = curr.GetInstanceID();
            if (visited.Contains(currId)) continue;
            visited.Add(currId);
            result.Add(curr);

            if (curr.connectedLimbs == null) continue;
            foreach (Limb neighbor in curr.connectedLimbs)
            {
                if (neighbor == null) continue;
                if (neighbor.distanceToHeart > curr.distanceToHeart)
                    queue.Enqueue(neighbor);
            }
        }
        return result;
    }

    // ---- Steady Hand augment API ----------------------------------------
    //   IsSteadyHandPowered()                   — battery present + enough charge
    //   InsertSteadyHandBattery(Item)           — store battery type/charge, consume the item
    //   EjectSteadyHandBattery()                — clear the slot and hand the battery back
    // The mod condition slot is reused as battery charge.

    public bool IsSteadyHandPowered()
    {
        // The condition slot holds battery charge as a fraction from 0 to 1. Below 0.005 (0.5%),
        // the augment counts as unpowered even with a battery present.
        int slot = FindModSlot("augment_steadyhand");
        if (slot < 0) return false;
        return !string.IsNullOrEmpty(GetModBatteryType(slot))
            && GetModBatteryMax(slot) > 0f
            && GetModCondition(slot) >= 0.005f;
    }

    public bool InsertSteadyHandBattery(Item batteryItem)
    {
        if (batteryItem == null) return false;
        int slot = FindModSlot("augment_steadyhand");
        if (slot < 0) return false;
        if (!string.IsNullOrEmpty(GetModBatteryType(slot))) return false;
        BatteryInfo bi = batteryItem.Stats as BatteryInfo;
        if (bi == null) return false;
        // Batteries with max charge outside (0, 100] are refused for this augment. Power Steps and
        // Treadmill accept up to 300.
        if (bi.maxCharge <= 0f || bi.maxCharge > 100f) return false;

        // The battery's type, max charge and clamped condition are copied into the slot before the
        // item is destroyed. Ejecting later rebuilds it from these values.
        SetModBatteryType(slot, batteryItem.id);
        SetModBatteryMax(slot, bi.maxCharge);
        SetModCondition(slot, Mathf.Clamp01(batteryItem.condition));

        // The multiplayer bridge is told to remove the item before the local object is destroyed.
        if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendDestroyItemAndUnregisterLocal(batteryItem);
        UnityEngine.Object.Destroy(batteryItem.gameObject);
        return true;
    }

    public bool EjectSteadyHandBattery()
    {
        int slot = FindModSlot("augment_steadyhand");
        if (slot < 0) return false;
        string batType = GetModBatteryType(slot);
        if (string.IsNullOrEmpty(batType)) return false;

        // The body is found through the chain root, falling back to this limb. Without a body
        // nothing is cleared, so the battery stays in the slot.
        Limb lb = rootLimb != null ? rootLimb : GetComponent<Limb>();
        Body bd = lb != null ? lb.body : null;
        if (bd == null) return false;

        float batCond = GetModCondition(slot);
        float batMax = GetModBatteryMax(slot);
        // The slot is emptied before the battery is routed or spawned. batMax is read only for the
        // log line below.
        SetModBatteryType(slot, "");
        SetModBatteryMax(slot, 0f);
        SetModCondition(slot, 0f);
        ProstheticsPlugin.Log?.LogInfo("[BatEject] EjectSteadyHandBattery slot=" + slot
            + " batType=" + batType
            + " batCond=" + batCond.ToString("F3")
            + " batMax=" + batMax.ToString("F2"));

        GallanixMPBridge.RouteOrSpawnBatteryEject(bd, batType, batCond);
        return true;
    }

    // ---- Grip augment API ------
    // Mirror of SteadyHand, plus an on/off toggle.

    public bool IsPowergripPowered()
    {
        int slot = FindModSlot("augment_powergrip");
        if (slot < 0) return false;
        return !string.IsNullOrEmpty(GetModBatteryType(slot))
            && GetModBatteryMax(slot) > 0f
            && GetModCondition(slot) >= 0.005f;
    }

    // On/Off state for Grip mod.
    // Battery identity persists (re-toggle doesn't require a reinsert).
    public bool IsPowergripOn()
    {
        int slot = FindModSlot("augment_powergrip");
        if (slot < 0) return false;
        // The on/off flag is separate from the battery. Both the flag and a powered battery are
        // needed for ON, so a toggled-on grip with a flat battery reports off.
        if (!GetModActive(slot)) return false;
        return !string.IsNullOrEmpty(GetModBatteryType(slot))
            && GetModBatteryMax(slot) > 0f
            && GetModCondition(slot) >= 0.005f;
    }

    // Toggle the grip mod ON<->OFF. No-op when no Grip slot occupied.
    // Returns the new state (true = ON).
    public bool TogglePowergrip()
    {
        int slot = FindModSlot("augment_powergrip");
        if (slot < 0) return false;
        // Returns false both when the grip is not installed and when it was just switched off.
        bool now = !GetModActive(slot);
        SetModActive(slot, now);
        return GetModActive(slot);
    }

    public bool InsertPowergripBattery(Item batteryItem)
    {
        if (batteryItem == null) return false;
        int slot = FindModSlot("augment_powergrip");
        if (slot < 0) return false;
        if (!string.IsNullOrEmpty(GetModBatteryType(slot))) return false;
        BatteryInfo bi = batteryItem.Stats as BatteryInfo;
        if (bi == null) return false;
        if (bi.maxCharge <= 0f || bi.maxCharge > 100f) return false;

        SetModBatteryType(slot, batteryItem.id);
        SetModBatteryMax(slot, bi.maxCharge);
        SetModCondition(slot, Mathf.Clamp01(batteryItem.condition));

        if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendDestroyItemAndUnregisterLocal(batteryItem);
        UnityEngine.Object.Destroy(batteryItem.gameObject);
        return true;
    }

    public bool EjectPowergripBattery()
    {
        int slot = FindModSlot("augment_powergrip");
        if (slot < 0) return false;
        string batType = GetModBatteryType(slot);
        if (string.IsNullOrEmpty(batType)) return false;

        Limb lb = rootLimb != null ? rootLimb : GetComponent<Limb>();
        Body bd = lb != null ? lb.body : null;
        if (bd == null) return false;

        float batCond = GetModCondition(slot);
        float batMax = GetModBatteryMax(slot);
        SetModBatteryType(slot, "");
        SetModBatteryMax(slot, 0f);
        SetModCondition(slot, 0f);

        GallanixMPBridge.RouteOrSpawnBatteryEject(bd, batType, batCond);
        return true;
    }

    // ---- Hacking augment API ---

    public bool IsHackingPowered()
    {
        int slot = FindModSlot("augment_hacking");
        if (slot < 0) return false;
        return !string.IsNullOrEmpty(GetModBatteryType(slot))
            && GetModBatteryMax(slot) > 0f
            && GetModCondition(slot) >= 0.005f;
    }

    public bool InsertHackingBattery(Item batteryItem)
    {
        if (batteryItem == null) return false;
        int slot = FindModSlot("augment_hacking");
        if (slot < 0) return false;
        if (!string.IsNullOrEmpty(GetModBatteryType(slot))) return false;
        BatteryInfo bi = batteryItem.Stats as BatteryInfo;
        if (bi == null) return false;
        if (bi.maxCharge <= 0f || bi.maxCharge > 100f) return false;

        SetModBatteryType(slot, batteryItem.id);
        SetModBatteryMax(slot, bi.maxCharge);
        SetModCondition(slot, Mathf.Clamp01(batteryItem.condition));

        if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendDestroyItemAndUnregisterLocal(batteryItem);
        UnityEngine.Object.Destroy(batteryItem.gameObject);
        return true;
    }

    public bool EjectHackingBattery()
    {
        int slot = FindModSlot("augment_hacking");
        if (slot < 0) return false;
        string batType = GetModBatteryType(slot);
        if (string.IsNullOrEmpty(batType)) return false;

        Limb lb = rootLimb != null ? rootLimb : GetComponent<Limb>();
        Body bd = lb != null ? lb.body : null;
        if (bd == null) return false;

        float batCond = GetModCondition(slot);
        float batMax = GetModBatteryMax(slot);
        SetModBatteryType(slot, "");
        SetModBatteryMax(slot, 0f);
        SetModCondition(slot, 0f);
        ProstheticsPlugin.Log?.LogInfo("[BatEject] EjectHackingBattery slot=" + slot
            + " batType=" + batType
            + " batCond=" + batCond.ToString("F3")
            + " batMax=" + batMax.ToString("F2"));

        GallanixMPBridge.RouteOrSpawnBatteryEject(bd, batType, batCond);
        return true;
    }

    // ---- Power Steps augment API -------

    public bool IsPowerstepsPowered()
    {
        int slot = FindModSlot("augment_powersteps");
        if (slot < 0) return false;
        return !string.IsNullOrEmpty(GetModBatteryType(slot))
            && GetModBatteryMax(slot) > 0f
            && GetModCondition(slot) >= 0.005f;
    }

    public bool IsPowerstepsOn()
    {
        int slot = FindModSlot("augment_powersteps");
        if (slot < 0) return false;
        if (!GetModActive(slot)) return false;
        return !string.IsNullOrEmpty(GetModBatteryType(slot))
            && GetModBatteryMax(slot) > 0f
            && GetModCondition(slot) >= 0.005f;
    }

    public bool TogglePowersteps()
    {
        int slot = FindModSlot("augment_powersteps");
        if (slot < 0) return false;
        bool now = !GetModActive(slot);
        SetModActive(slot, now);
        return GetModActive(slot);
    }

    public bool InsertPowerstepsBattery(Item batteryItem)
    {
        if (batteryItem == null) return false;
        int slot = FindModSlot("augment_powersteps");
        if (slot < 0) return false;
        if (!string.IsNullOrEmpty(GetModBatteryType(slot))) return false;
        BatteryInfo bi = batteryItem.Stats as BatteryInfo;
        if (bi == null) return false;
        // Power Steps accepts batteries with max charge up to 300, unlike the 100 limit of the
        // hand augments.
        if (bi.maxCharge <= 0f || bi.maxCharge > 300f) return false;

        SetModBatteryType(slot, batteryItem.id);
        SetModBatteryMax(slot, bi.maxCharge);
        SetModCondition(slot, Mathf.Clamp01(batteryItem.condition));

        if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendDestroyItemAndUnregisterLocal(batteryItem);
        UnityEngine.Object.Destroy(batteryItem.gameObject);
        return true;
    }

    public bool EjectPowerstepsBattery()
    {
        int slot = FindModSlot("augment_powersteps");
        if (slot < 0) return false;
        string batType = GetModBatteryType(slot);
        if (string.IsNullOrEmpty(batType)) return false;

        Limb lb = rootLimb != null ? rootLimb : GetComponent<Limb>();
        Body bd = lb != null ? lb.body : null;
        if (bd == null) return false;

        float batCond = GetModCondition(slot);
        float batMax = GetModBatteryMax(slot);
        SetModBatteryType(slot, "");
        SetModBatteryMax(slot, 0f);
        SetModCondition(slot, 0f);
        ProstheticsPlugin.Log?.LogInfo("[BatEject] EjectPowerstepsBattery slot=" + slot
            + " batType=" + batType
            + " batCond=" + batCond.ToString("F3")
            + " batMax=" + batMax.ToString("F2"));

        GallanixMPBridge.RouteOrSpawnBatteryEject(bd, batType, batCond);
        return true;
    }

    // ---- Treadmill augment API -

    public bool IsTreadmillActivatable()
    {
        // The charge test is inverted here. The treadmill counts only while charge is below 0.999,
        // so a battery at full condition (1.0) does not qualify and an empty one does.
        int slot = FindModSlot("augment_treadmill");
        if (slot < 0) return false;
        return !string.IsNullOrEmpty(GetModBatteryType(slot))
            && GetModBatteryMax(slot) > 0f
            && GetModCondition(slot) < 0.999f;
    }

    public bool IsTreadmillOn()
    {
        int slot = FindModSlot("augment_treadmill");
        if (slot < 0) return false;
        if (!GetModActive(slot)) return false;
        return !string.IsNullOrEmpty(GetModBatteryType(slot))
            && GetModBatteryMax(slot) > 0f
            && GetModCondition(slot) < 0.999f;
    }

    public bool InsertTreadmillBattery(Item batteryItem)
    {
        if (batteryItem == null) return false;
        int slot = FindModSlot("augment_treadmill");
        if (slot < 0) return false;
        if (!string.IsNullOrEmpty(GetModBatteryType(slot))) return false;
        BatteryInfo bi = batteryItem.Stats as BatteryInfo;
        if (bi == null) return false;
        if (bi.maxCharge <= 0f || bi.maxCharge > 300f) return false;

        SetModBatteryType(slot, batteryItem.id);
        SetModBatteryMax(slot, bi.maxCharge);
        SetModCondition(slot, Mathf.Clamp01(batteryItem.condition));

        if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendDestroyItemAndUnregisterLocal(batteryItem);
        UnityEngine.Object.Destroy(batteryItem.gameObject);
        return true;
    }

    public bool EjectTreadmillBattery()
    {
        int slot = FindModSlot("augment_treadmill");
        if (slot < 0) return false;
        string batType = GetModBatteryType(slot);
        if (string.IsNullOrEmpty(batType)) return false;

        Limb lb = rootLimb != null ? rootLimb : GetComponent<Limb>();
        Body bd = lb != null ? lb.body : null;
        if (bd == null) return false;

        float batCond = GetModCondition(slot);
        float batMax = GetModBatteryMax(slot);
        SetModBatteryType(slot, "");
        SetModBatteryMax(slot, 0f);
        SetModCondition(slot, 0f);
        ProstheticsPlugin.Log?.LogInfo("[BatEject] EjectTreadmillBattery slot=" + slot
            + " batType=" + batType
            + " batCond=" + batCond.ToString("F3")
            + " batMax=" + batMax.ToString("F2"));

        GallanixMPBridge.RouteOrSpawnBatteryEject(bd, batType, batCond);
        return true;
    }
}
