// Stand-in for the Unity engine's 2D lights (Universal render pipeline): only the members this plug-in uses.
namespace UnityEngine.Rendering.Universal
{
    /// <summary>Light data holder; nothing is lit.</summary>
    public class Light2D : MonoBehaviour
    {
        public enum LightType { Parametric = 0, Freeform = 1, Sprite = 2, Point = 3, Global = 4 }
        public LightType lightType { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float pointLightInnerRadius { get; set; }
        public float pointLightOuterRadius { get; set; } = 1f;
        public float pointLightInnerAngle { get; set; } = 360f;
        public float pointLightOuterAngle { get; set; } = 360f;
    }
}
