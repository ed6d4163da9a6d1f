// Stand-in for the Unity engine: only the members this plug-in uses.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasRenderer : Component { }

    /// <summary>UI transform: its rectangle follows Unity's layout rules (anchors inside the parent's rectangle, pivot, size delta); no scaling.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                float dx = value.x - offsetMin.x, dy = value.y - offsetMin.y;
                sizeDelta = new Vector2(sizeDelta.x - dx, sizeDelta.y - dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * (1f - pivot.x), anchoredPosition.y + dy * (1f - pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                float dx = value.x - offsetMax.x, dy = value.y - offsetMax.y;
                sizeDelta = new Vector2(sizeDelta.x + dx, sizeDelta.y + dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * pivot.x, anchoredPosition.y + dy * pivot.y);
            }
        }

        /// <summary>The rectangle in its own space (origin at the pivot).</summary>
        public Rect rect { get { var s = ScreenRect(); return new Rect(-pivot.x * s.w, -pivot.y * s.h, s.w, s.h); } }

        // The rectangle in screen pixels: a root rectangle's parent area is the screen.
        internal (float x, float y, float w, float h) ScreenRect()
        {
            var p = parent is RectTransform rp ? rp.ScreenRect() : (0f, 0f, Screen.width, Screen.height);
            float w = p.w * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = p.h * (anchorMax.y - anchorMin.y) + sizeDelta.y;
            float px = p.x + p.w * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) + anchoredPosition.x;
            float py = p.y + p.h * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) + anchoredPosition.y;
            return (px - w * pivot.x, py - h * pivot.y, w, h);
        }
    }

    public sealed class RectTransformUtility
    {
        /// <summary>Whether a screen point lies in the rectangle (screen-space-overlay canvas, no camera).</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            if (rect == null) return false;
            var r = rect.ScreenRect();
            return screenPoint.x >= r.x && screenPoint.x <= r.x + r.w && screenPoint.y >= r.y && screenPoint.y <= r.y + r.h;
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Holds settings only: RectTransform's layout here never reads them, so no UI is scaled to the
    /// reference resolution as Unity's scaler does.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : BaseRaycaster { }
}
