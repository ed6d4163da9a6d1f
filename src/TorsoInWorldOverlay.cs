/*
 * Draws implant overlays as child SpriteRenderers of the UpTorso limb, matching the limb's own
 * sprite pivot, scale, sorting and flip. Refresh chooses the textures from the torso's opened slot
 * count and from whether an RTG augment is installed and active. SetChild creates or updates a
 * named child, and RemoveChild destroys children by name. Textures come from the Sprite setters,
 * which keep only each sprite's texture and ignore null.
 */
using UnityEngine;

/// <summary>
/// SpriteRenderer overlays on the UpTorso limb: a base implant overlay
/// and a separate RTG overlay (active / inactive).
/// </summary>
public static class TorsoInWorldOverlay
{
    public static Texture2D Torso1Tex;
    public static Texture2D Torso23Tex;
    public static Texture2D RtgActiveTex;
    public static Texture2D RtgInactiveTex;

    public static Sprite Torso1Sprite { set { if (value != null) Torso1Tex = value.texture; } }
    public static Sprite Torso23Sprite { set { if (value != null) Torso23Tex = value.texture; } }
    public static Sprite RtgActiveSprite { set { if (value != null) RtgActiveTex = value.texture; } }
    public static Sprite RtgInactiveSprite { set { if (value != null) RtgInactiveTex = value.texture; } }

    const string BaseGo  = "TorsoImplantOverlay";
    const string RtgGo   = "TorsoRtgOverlay";

    public static void Refresh(Body body)
    {
        var torso = body?.LimbByName("UpTorso");
        if (torso == null) return;
        var slots = torso.GetComponent<TorsoAugmentSlots>();
        int opened = slots != null ? slots.opened : 0;
        // A dismembered torso loses both overlays even while slot data remains.
        if (opened <= 0 || torso.dismembered)
        {
            RemoveChild(torso, BaseGo);
            RemoveChild(torso, RtgGo);
            return;
        }
        // One opened slot uses its own texture; two and three slots share the second.
        Texture2D tex = opened == 1 ? Torso1Tex : Torso23Tex;
        // Sort order bumps of 2 and 3 keep the RTG overlay above the base overlay, and both above
        // the limb sprite.
        SetChild(torso, BaseGo, tex, orderBump: 2);

        int rtgSlot = slots.SlotOf("augment_rtg");
        if (rtgSlot >= 0)
            SetChild(torso, RtgGo, slots.active[rtgSlot] ? RtgActiveTex : RtgInactiveTex, orderBump: 3);
        else
            RemoveChild(torso, RtgGo);
    }

    public static void Remove(Limb torso)
    {
        RemoveChild(torso, BaseGo);
        RemoveChild(torso, RtgGo);
    }

    static void SetChild(Limb host, string goName, Texture2D tex, int orderBump)
    {
        // A missing texture removes the overlay, while a limb without a sprite leaves any existing
        // overlay untouched.
        if (tex == null) { RemoveChild(host, goName); return; }
        var vanilla = host.GetComponent<SpriteRenderer>();
        if (vanilla == null || vanilla.sprite == null) return;

        Transform child = null;
        for (int i = host.transform.childCount - 1; i >= 0; i--)
        {
            var ch = host.transform.GetChild(i);
            if (ch != null && ch.gameObject.name == goName) { child = ch; break; }
        }
        GameObject go;
        SpriteRenderer sr;
        if (child != null)
        {
            go = child.gameObject;
            sr = go.GetComponent<SpriteRenderer>();
        }
        else
        {
            go = new GameObject(goName);
            go.transform.SetParent(host.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            sr = go.AddComponent<SpriteRenderer>();
        }
        if (sr == null) return;

        var baseSprite = vanilla.sprite;
        float ppu = baseSprite.pixelsPerUnit;
        // The overlay reuses the limb sprite's pivot, as a fraction of its rect, and its pixels
        // per unit: a pivot at (16, 32) in a 32 by 64 rect becomes (0.5, 0.5). A zero-sized rect
        // falls back to the centre.
        var pivot = (baseSprite.rect.width > 0f && baseSprite.rect.height > 0f)
            ? new Vector2(baseSprite.pivot.x / baseSprite.rect.width,
                          baseSprite.pivot.y / baseSprite.rect.height)
            : new Vector2(0.5f, 0.5f);

        // A new Sprite is created only when the texture changes, so repeated refreshes reuse the
        // existing one.
        if (sr.sprite == null || sr.sprite.texture != tex)
            sr.sprite = Sprite.Create(
                tex,
                new Rect(0, 0, tex.width, tex.height),
                pivot,
                ppu);
        sr.sortingLayerID = vanilla.sortingLayerID;
        sr.sortingOrder   = vanilla.sortingOrder + orderBump;
        sr.flipX = vanilla.flipX;
        sr.flipY = vanilla.flipY;
        if (!go.activeSelf) go.SetActive(true);
    }

    static void RemoveChild(Limb host, string goName)
    {
        if (host == null) return;
        // Every child with the name is destroyed, not just the first.
        for (int i = host.transform.childCount - 1; i >= 0; i--)
        {
            var ch = host.transform.GetChild(i);
            if (ch != null && ch.gameObject.name == goName)
                Object.Destroy(ch.gameObject);
        }
    }
}
