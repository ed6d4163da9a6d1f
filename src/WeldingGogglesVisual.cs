/*
 * Swaps the goggles' sprite between a worn version and an icon version, depending on whether the
 * item's parent is a head limb. When worn, the sprite is drawn above the head.
 */
using UnityEngine;

public class WeldingGogglesVisual : MonoBehaviour
{
    public static Sprite WornSprite;
    public static Sprite IconSprite;
    private SpriteRenderer _sr;
    /// <summary>
    /// Null until the first LateUpdate, so the first frame always applies a sprite. Later frames do
    /// work only when the worn state changes.
    /// </summary>
    private bool? _worn;

    void Awake()
    {
        _sr = GetComponent<SpriteRenderer>();
    }

    void LateUpdate()
    {
        if (_sr == null)
        {
            _sr = GetComponent<SpriteRenderer>();
            if (_sr == null) return;
        }
        Transform parent = transform.parent;
        Limb limb = parent != null ? parent.GetComponent<Limb>() : null;
        bool onHead = limb != null && limb.isHead;
        if (_worn.HasValue && _worn.Value == onHead) return;
        _worn = onHead;
        if (onHead)
        {
            if (WornSprite != null) _sr.sprite = WornSprite;
            SpriteRenderer head = limb.GetComponent<SpriteRenderer>();
            if (head != null)
            {
                Item item = GetComponent<Item>();
                // Falls back to an offset of 5 when no Item is attached.
                int offset = item != null ? item.Stats.wearableVisualOffset : 5;
                _sr.sortingLayerID = head.sortingLayerID;
                _sr.sortingOrder = head.sortingOrder + offset;
            }
        }
        else
        {
            if (IconSprite != null) _sr.sprite = IconSprite;
        }
    }
}
