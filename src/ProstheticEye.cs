/*
 * Models up to two prosthetic eye sockets on a head limb, each optionally holding a battery, and
 * turns their state into the body's eye-loss flags, head overlay sprites and a cone-shaped
 * flashlight. Start loads the overlay textures once from the sprites folder and creates the
 * overlay children. Each frame Update reads the toggle key, drains batteries, updates the
 * flashlight, syncs the overlays and rewrites the vision flags, in that order. The public install,
 * remove and absorb methods change a socket, then call ApplyVisionFlags and SendStateToNetwork.
 * Once no socket is installed, the flashlight, the overlay children and the component itself are
 * destroyed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using BepInEx;

public class ProstheticEye : MonoBehaviour
{
    /// <summary>
    /// Requested flashlight state. It only lights while at least one socket is powered, and
    /// DrainBatteries clears it when every powered socket has run dry.
    /// </summary>
    public bool flashlightMode;
    /// <summary>
    /// Count of natural eyes lost, set from outside. ApplyVisionFlags subtracts powered sockets
    /// from it, and a value of 2 or more with one socket switches SyncAttachedToHead to the
    /// single-survivor layout.
    /// </summary>
    public int biologicalMissing;

    private Limb _limb;
    private Body _body;
    private GameObject _attachedSpriteFront;
    private GameObject _attachedSpriteBack;
    private GameObject _flashlightGO;
    private Light2D _flashlightLight;

    private Texture2D _texNormal;
    private Texture2D _texDead;
    private Texture2D _texFlash;
    private Texture2D _texBack;
    private Sprite _sprNormal;
    private Sprite _sprDead;
    private Sprite _sprFlash;
    private Sprite _sprBack;

    /// <summary>
    /// 100/3600 ≈ 0.0278 per second, divided by maxCharge in DrainBatteries. At maxCharge 100, one
    /// hour removes 100/100 = 1.0 condition; with the flashlight on, both rates add, so 1.0 is gone
    /// in 30 minutes.
    /// </summary>
    private const float PassiveDrainPerSec = 100f / (60f * 60f);
    private const float FlashlightDrainPerSec = 100f / (60f * 60f);
    /// <summary>
    /// Multiplied by SocketsPowered each frame: a radius of 25 with one powered socket, 50 with
    /// two.
    /// </summary>
    private const float FlashlightBaseRange = 25f;
    private const float FlashlightInnerAngle = 30f;
    private const float FlashlightOuterAngle = 60f;

    /// <summary>
    /// Dune overlays gain this many rows of eye height and move this many pixels right; see
    /// StretchForDune.
    /// </summary>
    private const int DuneEyeExtraPx = 1;
    private const int DuneEyeShiftX = 1;
    /// <summary>
    /// InsertBatteryIntoFirstEmptySocket refuses any battery whose maxCharge is above this.
    /// </summary>
    private const float MaxBatteryCharge = 100f;
    /// <summary>
    /// Per-instance Dune sprites, keyed by source texture and rebuilt when the head's
    /// pixels-per-unit changes.
    /// </summary>
    private readonly Dictionary<Texture2D, Sprite> _duneSprites = new Dictionary<Texture2D, Sprite>();

    /// <summary>
    /// State of one socket. The installed flag and the battery fields are independent, so a socket
    /// can be installed with no cell; every removal path resets all four fields together.
    /// </summary>
    public class Socket
    {
        public bool installed = false;
        // Battery stats captured from whatever cell was inserted. Empty/null
        // batteryType means the socket is installed but unpowered (no cell).
        public string batteryType = "";
        public float maxCharge = 0f;
        public float condition = 0f;
        /// <summary>
        /// A positive maxCharge is required, which also keeps the division by maxCharge in
        /// DrainBatteries away from zero.
        /// </summary>
        public bool HasBattery => !string.IsNullOrEmpty(batteryType) && maxCharge > 0f;
        public bool HasCharge => HasBattery && condition > 0f;
        // Socket provides vision only when both installed and powered.
        public bool IsPowered => installed && HasCharge;
    }
    /// <summary>
    /// SocketsInstalled and SocketsPowered read indices 0 and 1 directly, so the array must keep
    /// exactly two entries. In the normal layout socket 0 drives the front overlay and socket 1 the
    /// back one.
    /// </summary>
    public Socket[] sockets = new Socket[] { new Socket(), new Socket() };

    // Per-socket mod chips; "" means no chip.
    public string[] modSlots = new string[2];

    public int SocketsInstalled
        => (sockets[0].installed ? 1 : 0) + (sockets[1].installed ? 1 : 0);

    public int SocketsPowered
        => (sockets[0].IsPowered ? 1 : 0) + (sockets[1].IsPowered ? 1 : 0);

    /// <summary>
    /// Lowest index not yet installed, or -1 when both sockets are taken.
    /// </summary>
    public int OpenSocketIndex()
    {
        for (int i = 0; i < sockets.Length; i++)
            if (!sockets[i].installed) return i;
        return -1;
    }

    /// <summary>
    /// Highest installed index, or -1 when none is. Removal paths use it, so socket 1 is taken
    /// before socket 0.
    /// </summary>
    public int LastInstalledSocketIndex()
    {
        for (int i = sockets.Length - 1; i >= 0; i--)
            if (sockets[i].installed) return i;
        return -1;
    }

    // Whether any game UI is holding the player's cursor. Used by Update's
    // flashlight-toggle key guard so typing into the console, crafting,
    // trade menu, wound view, etc. doesn't flip the flashlight.
    public static bool IsAnyGameUIOpen()
    {
        if (ConsoleScript.instance != null && ConsoleScript.instance.active) return true;
        PlayerCamera pc = PlayerCamera.main;
        if (pc != null)
        {
            if (pc.woundView != null && pc.woundView.activeSelf) return true;
            if (pc.craftingPanel != null && pc.craftingPanel.activeSelf) return true;
            if (pc.tradeMenu != null && pc.tradeMenu.activeSelf) return true;
            if (pc.radialOpen) return true;
        }
        if (MinigameBase.main != null && MinigameBase.main.currentMinigame != null) return true;
        if (CyberneticsUIController.IsOpen) return true;
        return false;
    }

    /// <summary>
    /// Textures come back null when the sprites folder is unset or a file is missing.
    /// EnsureAttachedSprite then builds no overlays if the normal, dead and flashlight images are
    /// all absent.
    /// </summary>
    void Start()
    {
        _limb = GetComponent<Limb>();
        _body = _limb != null ? _limb.body : null;
        // Files live in <sprites folder>/eye/.
        _texNormal = LoadAttachmentTexture(Path.Combine("eye", "eye.png"));
        _texDead   = LoadAttachmentTexture(Path.Combine("eye", "eye_dead.png"));
        _texFlash  = LoadAttachmentTexture(Path.Combine("eye", "eye_flashlight.png"));
        _texBack   = LoadAttachmentTexture(Path.Combine("eye", "eye_back.png"));
        EnsureAttachedSprite();
    }

    void Update()
    {
        // Limb and body are re-resolved every frame so that values missing at Start are picked up
        // later. Non-head limbs do nothing.
        if (_limb == null) _limb = GetComponent<Limb>();
        if (_limb == null || !_limb.isHead) return;
        if (_body == null) _body = _limb.body;

        // Flashlight toggle key — only for the player's own body and when
        // no game UI is open. The key comes from FlashlightKeyBind.
        if (_body != null
            && _body == PlayerCamera.main?.body
            && Input.GetKeyDown(FlashlightKeyBind.Key())
            && !IsAnyGameUIOpen())
        {
            ToggleFlashlight();
        }

        // Draining first lets a socket that empties this frame clear flashlightMode before
        // UpdateFlashlight reads it. ApplyVisionFlags runs last, so the flags reflect this frame's
        // drained state.
        DrainBatteries();
        UpdateFlashlight();
        SyncAttachedToHead();
        ApplyVisionFlags();
    }

    public void ToggleFlashlight()
    {
        // Toggling needs an installed socket but not a powered one. With no power the light stays
        // hidden, and for the local player's body the next DrainBatteries sets the mode back to
        // false.
        if (SocketsInstalled == 0 || _body == null) return;

        flashlightMode = !flashlightMode;
        Sound.Play("flashlighttoggle", (Vector2)_body.transform.position);
        SendStateToNetwork();
    }

    void DrainBatteries()
    {
        // Only the body the camera follows drains its batteries here.
        if (_body == null || _body != PlayerCamera.main?.body) return;
        float dt = Time.deltaTime;
        // A zero delta, for example under a time scale of 0, skips the loop, so nothing drains
        // while time is stopped.
        if (dt <= 0f) return;

        for (int i = 0; i < sockets.Length; i++)
        {
            Socket s = sockets[i];
            // Skipping cells that are missing or already empty also guarantees maxCharge > 0 for
            // the division below.
            if (!s.installed || !s.HasBattery || s.condition <= 0f) continue;

            // The flashlight cost is charged in full to each powered socket, not split between
            // them.
            float drainRatePerSec = PassiveDrainPerSec
                + (flashlightMode ? FlashlightDrainPerSec : 0f);

            // `condition` drains scaled down by the battery's max charge,
            // so larger batteries last longer.
            s.condition = Mathf.Max(0f,
                s.condition - (drainRatePerSec * dt) / s.maxCharge);
        }

        // With every cell flat, the mode is switched off and the change is sent once, so the
        // toggle does not stay on invisibly.
        if (flashlightMode && SocketsPowered == 0)
        {
            flashlightMode = false;
            SendStateToNetwork();
        }
    }

    void UpdateFlashlight()
    {
        bool shouldShow = flashlightMode && SocketsPowered > 0;
        if (!shouldShow)
        {
            if (_flashlightGO != null) _flashlightGO.SetActive(false);
            return;
        }

        // The light object is created the first time it is needed and reused after that; hiding
        // only deactivates it.
        if (_flashlightGO == null) BuildFlashlight();
        if (_flashlightGO == null) return;
        if (!_flashlightGO.activeSelf) _flashlightGO.SetActive(true);

        if (_flashlightLight != null)
            _flashlightLight.pointLightOuterRadius =
                FlashlightBaseRange * SocketsPowered;

        if (_limb != null)
        {
            // Without a body the aim defaults to facing right. The limb's right axis is mirrored
            // when the body faces left, and assigning transform.up turns the light's cone toward
            // that direction.
            bool flipped = _body != null ? _body.isRight : true;
            Vector3 localAim = _limb.transform.right * (flipped ? 1f : -1f);
            _flashlightGO.transform.up = localAim;
        }

        // Position the beam onto the visible eye overlay. The overlays share
        // the head pivot, so the local offset is just "eye minus pivot".
        SpriteRenderer activeRenderer = ActiveEyeRenderer();
        // Mirroring x follows the overlay's flipX. If no centroid can be found, the previous
        // localPosition stays, which is zero right after BuildFlashlight.
        if (activeRenderer != null && TryEyeCenter(activeRenderer.sprite, out Vector2 eyeCenter))
        {
            _flashlightGO.transform.localPosition = new Vector3(
                activeRenderer.flipX ? -eyeCenter.x : eyeCenter.x,
                eyeCenter.y,
                0f);
        }
    }

    // Renderer of whichever socket overlay is currently shown. Flashlight
    // follows the same socket.
    SpriteRenderer ActiveEyeRenderer()
    {
        // SyncOneOverlay shows the front only when facing right and the back only when facing
        // left, so at most one of these is enabled at a time.
        SpriteRenderer f = _attachedSpriteFront != null
            ? _attachedSpriteFront.GetComponent<SpriteRenderer>() : null;
        if (f != null && f.enabled && f.sprite != null) return f;
        SpriteRenderer b = _attachedSpriteBack != null
            ? _attachedSpriteBack.GetComponent<SpriteRenderer>() : null;
        if (b != null && b.enabled && b.sprite != null) return b;
        return null;
    }

    // Local offset of the sprite's opaque content centroid from its own
    // pivot, in units. Cached per sprite.
    static readonly Dictionary<Sprite, Vector2> _eyeCenters = new Dictionary<Sprite, Vector2>();
    /// <summary>
    /// Shared by every instance: maps each source texture to its Dune variant, or to itself when
    /// stretching was skipped or failed.
    /// </summary>
    static readonly Dictionary<Texture2D, Texture2D> _duneStretched
        = new Dictionary<Texture2D, Texture2D>();

    /// <summary>
    /// Averages the centers of all pixels with alpha above 0.01, then converts to units from the
    /// pivot. Example: a 32x32 texture whose only opaque pixels are (20,16) and (21,16) gives the
    /// centroid (21, 16.5); with pivot (16,16) and 32 PPU, that becomes (0.156, 0.016).
    /// </summary>
    static bool TryEyeCenter(Sprite s, out Vector2 center)
    {
        center = Vector2.zero;
        if (s == null || s.texture == null) return false;
        if (_eyeCenters.TryGetValue(s, out center)) return true;
        try
        {
            Texture2D tex = s.texture;
            int w = tex.width, h = tex.height;
            // The whole texture is scanned rather than the sprite rect, which matches here because
            // the overlay sprites are built from the full texture.
            Color[] px = tex.GetPixels();
            float sx = 0f, sy = 0f;
            int n = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (px[y * w + x].a > 0.01f) { sx += x + 0.5f; sy += y + 0.5f; n++; }
            // A fully transparent texture is not cached, so it is scanned again on every call.
            if (n == 0) return false;
            center = (new Vector2(sx / n, sy / n) - s.pivot) / s.pixelsPerUnit;
            _eyeCenters[s] = center;
            return true;
        }
        catch (Exception)
        {
            // Texture not readable.
            return false;
        }
    }

    void BuildFlashlight()
    {
        // Parented to the head with a zero offset. UpdateFlashlight sets its rotation and position
        // every frame it is shown.
        _flashlightGO = new GameObject("prosthetic_eye_flashlight");
        _flashlightGO.transform.SetParent(transform, false);
        _flashlightGO.transform.localPosition = Vector3.zero;
        _flashlightGO.transform.localScale = Vector3.one;

        // A yellow point light whose inner and outer angles narrow it to a cone; the outer radius
        // is rescaled in UpdateFlashlight.
        _flashlightLight = _flashlightGO.AddComponent<Light2D>();
        _flashlightLight.lightType = Light2D.LightType.Point;
        _flashlightLight.color = Color.yellow;
        _flashlightLight.intensity = 2.5f;
        _flashlightLight.pointLightInnerRadius = 0.5f;
        _flashlightLight.pointLightOuterRadius = FlashlightBaseRange;
        _flashlightLight.pointLightInnerAngle = FlashlightInnerAngle;
        _flashlightLight.pointLightOuterAngle = FlashlightOuterAngle;
    }

    /// <summary>
    /// Returns null when the folder setting or the file is missing. The 2x2 texture is resized by
    /// LoadImage to the PNG's size, and point filtering keeps the pixels sharp.
    /// </summary>
    Texture2D LoadAttachmentTexture(string filename)
    {
        if (ProstheticLimb.SpritesFolder == null) return null;
        string path = Path.Combine(ProstheticLimb.SpritesFolder, filename);
        if (!File.Exists(path)) return null;
        Texture2D tex = new Texture2D(2, 2);
        ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
        tex.filterMode = FilterMode.Point;
        return tex;
    }

    /// <summary>
    /// Each child is created only if missing, so calling this again from SyncAttachedToHead
    /// rebuilds just what is absent.
    /// </summary>
    void EnsureAttachedSprite()
    {
        // Two empty child objects, each with its own SpriteRenderer, carry
        // the socket overlays — see SyncAttachedToHead.
        if (_texNormal == null && _texDead == null && _texFlash == null) return;
        if (_attachedSpriteFront == null)
            _attachedSpriteFront = BuildOverlayChild("prosthetic_eye_attached_front");
        if (_attachedSpriteBack == null)
            _attachedSpriteBack = BuildOverlayChild("prosthetic_eye_attached_back");
    }

    /// <summary>
    /// A zero local transform makes the child share the head's pivot, which the flashlight offset
    /// in UpdateFlashlight depends on.
    /// </summary>
    GameObject BuildOverlayChild(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        go.AddComponent<SpriteRenderer>();
        return go;
    }

    // One SpriteRenderer child is one socket's overlay. Both share a
    // sortingOrder resolved against the head's child renderers.
    void SyncAttachedToHead()
    {
        if (_attachedSpriteFront == null || _attachedSpriteBack == null)
        {
            EnsureAttachedSprite();
            if (_attachedSpriteFront == null || _attachedSpriteBack == null)
                return;
        }

        SpriteRenderer headSr = GetComponent<SpriteRenderer>();
        SpriteRenderer frontSr = _attachedSpriteFront.GetComponent<SpriteRenderer>();
        SpriteRenderer backSr = _attachedSpriteBack.GetComponent<SpriteRenderer>();
        if (frontSr == null || backSr == null) return;

        Sprite headSprite = headSr != null ? headSr.sprite : null;

        // World-facing side decides which overlay shows.
        bool facingRight = _body != null ? _body.isRight : true;

        // Overlays sit just above the head (and its eyes), but below the
        // next child renderer stacked higher on the same sorting layer.
        int overlayOrder = headSr != null ? headSr.sortingOrder + 1 : 0;
        // Picks an order above both the head and its eyes but below the next renderer on the same
        // layer, never at or below the head. Example: head 5, eyes 6, another child 7 gives 7,
        // clamped to 6. Head 5, eyes 5, a child at 6 gives 6, then 5, and the head floor raises it
        // back to 6.
        if (headSr != null)
        {
            SpriteRenderer eyesSr = GetComponent<FacialExpression>()?.eyes;
            int wanted = headSr.sortingOrder;
            if (eyesSr != null && eyesSr.sortingLayerID == headSr.sortingLayerID && eyesSr.sortingOrder > wanted) wanted = eyesSr.sortingOrder;
            int nextAbove = int.MaxValue;
            // The true argument includes inactive children, so hidden renderers still take part in
            // the choice of order.
            foreach (SpriteRenderer child in transform.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (child == headSr || child == frontSr || child == backSr || child == eyesSr) continue;
                if (child.sortingLayerID != headSr.sortingLayerID) continue;
                if (child.sortingOrder > wanted && child.sortingOrder < nextAbove) nextAbove = child.sortingOrder;
            }
            overlayOrder = wanted + 1;
            if (nextAbove != int.MaxValue && overlayOrder >= nextAbove) overlayOrder = nextAbove - 1;
            if (overlayOrder <= headSr.sortingOrder) overlayOrder = headSr.sortingOrder + 1;
        }

        // Both biological eyes gone with a single socket installed: that
        // socket renders on the back overlay and the front stays hidden.
        bool singleSurvivor = biologicalMissing >= 2 && SocketsInstalled == 1;
        // In this layout the one remaining socket is drawn through the back overlay with isFront
        // false, so it only shows while the body faces left.
        if (singleSurvivor)
        {
            int idx = LastInstalledSocketIndex();
            SyncOneOverlay(backSr, sockets[idx], facingRight, false, headSr, headSprite, overlayOrder);
            if (frontSr != null) frontSr.enabled = false;
        }
        else
        {
            SyncOneOverlay(frontSr, sockets[0], facingRight, true, headSr, headSprite, overlayOrder);
            SyncOneOverlay(backSr, sockets[1], facingRight, false, headSr, headSprite, overlayOrder);
        }
    }

    void SyncOneOverlay(SpriteRenderer sr, Socket socket, bool facingRight, bool isFront, SpriteRenderer headSr, Sprite headSprite, int overlayOrder)
    {
        // The front overlay shows when facing right, the back one otherwise.
        bool shouldShow = isFront ? facingRight : !facingRight;

        // An uninstalled socket hides its overlay whatever the facing.
        bool visible = socket.installed && shouldShow;

        if (!visible)
        {
            sr.enabled = false;
            return;
        }

        // Texture pick:
        //   flashlight + live  -> FLASH
        //   live + looking back -> BACK
        //   live               -> normal
        //   dead/absent        -> DEAD
        bool lookingBack = IsLookingBack();
        Texture2D tex;
        // When preferred images are missing, each case falls through: for instance, a powered
        // socket without eye.png uses eye_dead.png, and an unpowered one without eye_dead.png uses
        // eye.png, then the flashlight image.
        if (flashlightMode && socket.IsPowered && _texFlash != null) tex = _texFlash;
        else if (socket.IsPowered && lookingBack && _texBack != null) tex = _texBack;
        else if (socket.IsPowered && _texNormal != null) tex = _texNormal;
        else if (_texDead != null) tex = _texDead;
        else tex = _texNormal ?? _texFlash;

        Sprite sprite = _body != null && _body.charType == 2 // Dune
            ? GetOrBuildDuneSprite(tex, headSprite)
            : GetOrBuildVariantSprite(tex, headSprite);
        // The sprite is assigned only when it differs, so the renderer is not touched with the
        // same sprite every frame.
        if (sprite != null && sr.sprite != sprite) sr.sprite = sprite;
        sr.enabled = true;

        if (headSr != null)
        {
            // Layer, order and flip are copied from the head on every frame the overlay is shown.
            sr.sortingLayerID = headSr.sortingLayerID;
            sr.sortingOrder = overlayOrder;
            sr.flipX = headSr.flipX;
        }
    }

    /// <summary>
    /// True when moving against the facing direction, for example isRight with moveDir.x = -1, or
    /// while peeking behind.
    /// </summary>
    bool IsLookingBack()
    {
        if (_body == null) return false;
        return (_body.moveDir.x < 0f && _body.isRight)
               || (_body.moveDir.x > 0f && !_body.isRight)
               || _body.peekingBehind;
    }

    // Sets the body's eye-loss flags from the biological eyes missing minus
    // the powered sockets.
    public void ApplyVisionFlags()
    {
        if (_limb == null) _limb = GetComponent<Limb>();
        if (_body == null) _body = _limb != null ? _limb.body : null;
        if (_body == null) return;
        // Example: two natural eyes missing and one powered socket gives 1, so only eyeGone is
        // set. One missing with two powered clamps -1 to 0. Running every frame from Update, this
        // overwrites both flags while the component exists.
        int unrecovered = Mathf.Clamp(biologicalMissing - SocketsPowered, 0, 2);
        if (unrecovered >= 2) { _body.bothEyesGone = true;  _body.eyeGone = true;  }
        else if (unrecovered == 1) { _body.bothEyesGone = false; _body.eyeGone = true;  }
        else { _body.bothEyesGone = false; _body.eyeGone = false; }
    }

    // ---------------- eyeball sprites (bake once, hot-swap) ----------------

    Sprite GetOrBuildVariantSprite(Texture2D tex, Sprite headSprite)
    {
        if (tex == null) return null;
        // The cache slot is chosen by texture identity; any texture that is not normal, dead or
        // back uses the flashlight slot.
        Sprite cached = tex == _texNormal ? _sprNormal
                      : tex == _texDead   ? _sprDead
                      : tex == _texBack   ? _sprBack
                      :                     _sprFlash;

        // Use the head sprite's own PPU so the overlay matches the head's
        // size; rebuild when it changes.
        float targetPpu = headSprite != null
            ? headSprite.pixelsPerUnit
            : tex.width;
        // Only a change in PPU triggers a rebuild; the pivot is computed just when a new sprite is
        // created.
        if (cached != null && Mathf.Approximately(cached.pixelsPerUnit, targetPpu)) return cached;

        // Pivot = head pivot / head rect size, so the overlay sits directly
        // on top of the head sprite.
        Vector2 normPivot = new Vector2(0.5f, 0.5f);
        // Example: a 32x32 head rect with pivot (16, 8) gives a normalized pivot of (0.5, 0.25).
        if (headSprite != null && headSprite.rect.size.x > 0f && headSprite.rect.size.y > 0f)
        {
            normPivot = new Vector2(
                headSprite.pivot.x / headSprite.rect.size.x,
                headSprite.pivot.y / headSprite.rect.size.y);
        }
        var spr = Sprite.Create(
            tex,
            new Rect(0, 0, tex.width, tex.height),
            normPivot,
            targetPpu);
        if (tex == _texNormal) _sprNormal = spr;
        else if (tex == _texDead) _sprDead = spr;
        else if (tex == _texBack) _sprBack = spr;
        else _sprFlash = spr;
        return spr;
    }

    /// <summary>
    /// Follows the same rules as GetOrBuildVariantSprite, but builds from the stretched texture and
    /// caches in the dictionary, so any texture gets its own entry.
    /// </summary>
    Sprite GetOrBuildDuneSprite(Texture2D tex, Sprite headSprite)
    {
        if (tex == null) return null;
        float targetPpu = headSprite != null
            ? headSprite.pixelsPerUnit
            : tex.width;
        if (_duneSprites.TryGetValue(tex, out Sprite cached)
            && cached != null
            && Mathf.Approximately(cached.pixelsPerUnit, targetPpu))
            return cached;

        Texture2D variant = StretchForDune(tex);
        Vector2 normPivot = new Vector2(0.5f, 0.5f);
        if (headSprite != null && headSprite.rect.size.x > 0f && headSprite.rect.size.y > 0f)
            normPivot = new Vector2(
                headSprite.pivot.x / headSprite.rect.size.x,
                headSprite.pivot.y / headSprite.rect.size.y);

        Sprite spr = Sprite.Create(
            variant,
            new Rect(0, 0, variant.width, variant.height),
            normPivot,
            targetPpu);
        _duneSprites[tex] = spr;
        return spr;
    }

    // One extra row of eye height + an X shift for the Dune overlay.
    // Operates on a clone; the source PNG is untouched. Unreadable textures
    // fall through to the original.
    static Texture2D StretchForDune(Texture2D src)
    {
        if (_duneStretched.TryGetValue(src, out Texture2D cached) && cached != null)
            return cached;

        Texture2D result = src;
        try
        {
            int w = src.width, h = src.height;
            Color[] px = src.GetPixels();

            // Finds the lowest and highest rows that contain any opaque pixel.
            int minY = h, maxY = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (px[y * w + x].a > 0.01f)
                    {
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
            // A fully transparent image has no span; the source is cached as its own variant.
            if (maxY < minY) { _duneStretched[src] = src; return src; }

            // Example: opaque rows 10 to 13 give origH 4 and outH 5, and rows 10 to 14 sample
            // source rows 10, 10, 11, 12, 13, so the bottom row is doubled. Rows outside the span
            // stay transparent, and each pixel moves one column right, which drops the last
            // column.
            int origH = maxY - minY + 1;
            int outH = origH + DuneEyeExtraPx;
            int outBaseY = minY;

            Color[] outPx = new Color[w * h];
            for (int y = 0; y < outH; y++)
            {
                int outY = outBaseY + y;
                // If the span already reaches the top row, the extra row falls outside the texture
                // and is skipped.
                if (outY < 0 || outY >= h) continue;
                int srcY = minY + Mathf.Min(origH - 1, (y * origH) / outH);
                for (int x = 0; x < w; x++)
                {
                    int outX = x + DuneEyeShiftX;
                    if (outX < 0 || outX >= w) continue;
                    outPx[outY * w + outX] = px[srcY * w + x];
                }
            }

            // The output keeps the source size, has no mipmaps, and copies the filter and wrap
            // modes.
            result = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = src.filterMode,
                wrapMode = src.wrapMode,
            };
            result.SetPixels(outPx);
            result.Apply();
        }
        catch (Exception e)
        {
            ProstheticsPlugin.Log?.LogWarning(
                "[ProstheticEye] Dune stretch skipped: " + e.Message);
            result = src;
        }
        _duneStretched[src] = result;
        return result;
    }

    /// <summary>
    /// Uninstalls the highest installed socket, spawns an eye item at the body and, if there is a
    /// free slot, queues a pickup carrying the socket's battery. With no free slot, the item is
    /// left where it spawned.
    /// </summary>
    public void RemoveOneSocket()
    {
        if (_limb == null || _limb.body == null) return;
        int idx = LastInstalledSocketIndex();
        if (idx < 0) return;
        Socket s = sockets[idx];

        Vector2 pos = _limb.body.transform.position;
        GameObject eyeGo = ProstheticsSpawn.Create("prosthetic_eye", pos);
        Item itemComp = eyeGo?.GetComponent<Item>();

        // Carry the socket's battery forward onto the spawned eye item.
        if (itemComp != null && itemComp.battery != null && s.HasBattery)
        {
            itemComp.battery.batteryType = s.batteryType;
            itemComp.battery.maxCharge = s.maxCharge;
            itemComp.condition = s.condition;
        }

        int slot = FindOpenSlot(_limb.body);
        if (itemComp != null && slot >= 0)
        {
            if (s.HasBattery)
            {
                // The pickup gets the condition clamped to 0..1; the else branch passes -1, null
                // and 0 instead of battery data.
                GallanixMPBridge.DeferredBatteryItemPickup(
                    _limb.body, itemComp, slot,
                    Mathf.Clamp01(s.condition),
                    s.batteryType,
                    s.maxCharge);
            }
            else
            {
                GallanixMPBridge.DeferredBatteryItemPickup(
                    _limb.body, itemComp, slot, -1f, null, 0f);
            }
        }

        // The socket is cleared only after its battery values have been copied to the item and the
        // pickup.
        s.installed = false;
        s.batteryType = "";
        s.maxCharge = 0f;
        s.condition = 0f;
        ApplyVisionFlags();
        SendStateToNetwork();

        if (SocketsInstalled == 0)
        {
            flashlightMode = false;
            if (_flashlightGO != null) { Destroy(_flashlightGO); _flashlightGO = null; _flashlightLight = null; }
            if (_attachedSpriteFront != null) { Destroy(_attachedSpriteFront); _attachedSpriteFront = null; }
            if (_attachedSpriteBack != null) { Destroy(_attachedSpriteBack); _attachedSpriteBack = null; }
            // This teardown matches TearDownIfEmpty. OnDestroy still runs afterwards, but it finds
            // the fields already null.
            Destroy(this);
        }
    }

    // Removes the battery from the last installed socket that has one
    // (leaving the eye installed but unpowered) and routes the battery
    // through the shared eject path.
    public bool RemoveBatteryFromLastInstalledSocket()
    {
        if (_limb == null) _limb = GetComponent<Limb>();
        if (_limb == null || _limb.body == null) return false;

        // The search runs from the highest index, so socket 1's battery is taken before socket
        // 0's. The socket itself stays installed.
        int socketIdx = -1;
        for (int i = sockets.Length - 1; i >= 0; i--)
        {
            if (sockets[i].installed && sockets[i].HasBattery)
            {
                socketIdx = i;
                break;
            }
        }
        if (socketIdx < 0) return false;

        Socket s = sockets[socketIdx];
        // Type and condition are captured before the fields are cleared. maxCharge is not passed
        // to the eject.
        string batteryType = s.batteryType;
        float batteryCondition = s.condition;
        s.batteryType = "";
        s.maxCharge = 0f;
        s.condition = 0f;
        ApplyVisionFlags();
        SendStateToNetwork();
        GallanixMPBridge.RouteOrSpawnBatteryEject(_limb.body, batteryType, batteryCondition);
        return true;
    }

    // Absorbs an eye-removal hit: first destroys a battery in an installed
    // socket; if none has one, destroys the last installed socket.
    // Returns true if anything was absorbed.
    public bool AbsorbEyeRemoval()
    {
        if (_limb == null) _limb = GetComponent<Limb>();
        if (_limb == null || _limb.body == null) return false;
        if (SocketsInstalled == 0) return false;

        // Example: both sockets installed, only socket 0 holding a battery. The first hit removes
        // that battery; the next hit, finding no battery, uninstalls socket 1.
        for (int i = sockets.Length - 1; i >= 0; i--)
        {
            Socket s = sockets[i];
            if (s.installed && s.HasBattery)
            {
                s.batteryType = "";
                s.maxCharge = 0f;
                s.condition = 0f;
                ApplyVisionFlags();
                SendStateToNetwork();
                Sound.Play("zap", (Vector2)_limb.body.transform.position);
                return true;
            }
        }

        int idx = LastInstalledSocketIndex();
        if (idx < 0) return false;
        Socket alive = sockets[idx];
        alive.installed = false;
        alive.batteryType = "";
        alive.maxCharge = 0f;
        alive.condition = 0f;
        ApplyVisionFlags();
        SendStateToNetwork();
        Sound.Play("explosion", (Vector2)_limb.body.transform.position);
        TearDownIfEmpty();
        return true;
    }

    // Destroys the last installed socket outright; its battery is discarded.
    public bool EjectForExtraction()
    {
        if (_limb == null) _limb = GetComponent<Limb>();
        if (_limb == null || _limb.body == null) return false;
        int idx = LastInstalledSocketIndex();
        if (idx < 0) return false;
        Socket s = sockets[idx];
        s.installed = false;
        s.batteryType = "";
        s.maxCharge = 0f;
        s.condition = 0f;
        ApplyVisionFlags();
        SendStateToNetwork();
        Sound.Play("explosion", (Vector2)_limb.body.transform.position);
        TearDownIfEmpty();
        return true;
    }

    // Once no eye socket remains, destroy the flashlight, the overlay
    // sprites and the component itself.
    void TearDownIfEmpty()
    {
        // Returns without doing anything while any socket remains, so callers can invoke it after
        // every removal.
        if (SocketsInstalled != 0) return;
        flashlightMode = false;
        if (_flashlightGO != null) { Destroy(_flashlightGO); _flashlightGO = null; _flashlightLight = null; }
        if (_attachedSpriteFront != null) { Destroy(_attachedSpriteFront); _attachedSpriteFront = null; }
        if (_attachedSpriteBack != null) { Destroy(_attachedSpriteBack); _attachedSpriteBack = null; }
        Destroy(this);
    }

    // Moves a battery item into the first installed socket without one and
    // destroys the item.
    public bool InsertBatteryIntoFirstEmptySocket(Item batteryItem)
    {
        if (batteryItem == null) return false;
        BatteryInfo info = batteryItem.Stats as BatteryInfo;
        // Non-battery items and cells above MaxBatteryCharge are refused before any socket is
        // chosen.
        if (info == null || info.maxCharge > MaxBatteryCharge) return false;

        int socketIdx = -1;
        // Lowest index first: the first installed socket without a battery receives the cell.
        for (int i = 0; i < sockets.Length; i++)
        {
            if (sockets[i].installed && !sockets[i].HasBattery)
            {
                socketIdx = i;
                break;
            }
        }
        if (socketIdx < 0) return false;

        Socket s = sockets[socketIdx];
        // The item's id becomes the battery type, and its condition is copied unchanged.
        s.batteryType = batteryItem.id;
        s.maxCharge = info.maxCharge;
        s.condition = batteryItem.condition;
        // The item is removed on the network before it is destroyed locally.
        if (ProstheticsPlugin.GallanixEnabled) GallanixMPBridge.SendDestroyItemAndUnregisterLocal(batteryItem);
        Destroy(batteryItem.gameObject);
        ApplyVisionFlags();
        SendStateToNetwork();
        return true;
    }

    void SendStateToNetwork()
    {
        if (!ProstheticsPlugin.GallanixEnabled || _body == null) return;
        // Sends only for the local player's own body, or for any body when this side is the
        // server.
        if (_body != PlayerCamera.main?.body && !GallanixMPBridge.IsServer()) return;
        GallanixMPBridge.SendEyeState(_body);
    }

    /// <summary>
    /// Returns the first slot that exists, allows pickup and holds nothing, or -1 when there is
    /// none or the body has no slots.
    /// </summary>
    static int FindOpenSlot(Body body)
    {
        if (body?.slots == null) return -1;
        for (int i = 0; i < body.slots.Length; i++)
        {
            InventorySlot slot = body.slots[i];
            if (slot == null || !slot.canPickUp) continue;
            if (body.HoldingItem(i)) continue;
            return i;
        }
        return -1;
    }

    void OnDestroy()
    {
        // The overlay and light children are separate GameObjects under the head, so destroying
        // the component alone would leave them behind.
        if (_attachedSpriteFront != null) { Destroy(_attachedSpriteFront); _attachedSpriteFront = null; }
        if (_attachedSpriteBack != null) { Destroy(_attachedSpriteBack); _attachedSpriteBack = null; }
        if (_flashlightGO != null) { Destroy(_flashlightGO); _flashlightGO = null; _flashlightLight = null; }
    }
}
