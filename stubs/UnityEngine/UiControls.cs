// Stand-in for the Unity engine: only the members this plug-in uses.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// The stub's colour block has only the highlighted and pressed tints, with Unity's default
    /// values; Unity's ColorBlock also has normal, selected and disabled colours, a colour
    /// multiplier and a fade duration.
    /// </summary>
    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
    }

    /// <summary>
    /// Unity's SpriteState also has a disabled sprite, which this stub lacks.
    /// </summary>
    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = new ColorBlock { highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f), pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f) };
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
    }

    /// <summary>A click is <c>onClick.Invoke()</c>.</summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        ButtonClickedEvent m_OnClick = new();
        public ButtonClickedEvent onClick { get => UnityEventBase.Own(ref m_OnClick, this); set => m_OnClick = value; }
    }

    /// <summary>Setting <see cref="isOn"/> to a new value fires <see cref="onValueChanged"/>; <see cref="SetIsOnWithoutNotify"/> does not.</summary>
    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        ToggleEvent m_OnValueChanged = new();
        bool m_IsOn;
        public ToggleEvent onValueChanged { get => UnityEventBase.Own(ref m_OnValueChanged, this); set => m_OnValueChanged = value; }
        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool notify) { if (m_IsOn == value) return; m_IsOn = value; if (notify) onValueChanged.Invoke(value); }
    }

    /// <summary>Setting <see cref="value"/> (clamped to min..max) fires <see cref="onValueChanged"/> when it changes; <see cref="SetValueWithoutNotify"/> does not.</summary>
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        SliderEvent m_OnValueChanged = new();
        float m_Value, m_Min, m_Max = 1f;
        public SliderEvent onValueChanged { get => UnityEventBase.Own(ref m_OnValueChanged, this); set => m_OnValueChanged = value; }
        public float minValue { get => m_Min; set { m_Min = value; Set(m_Value, true); } }
        public float maxValue { get => m_Max; set { m_Max = value; Set(m_Value, true); } }
        public float value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool notify)
        {
            float v = Math.Max(m_Min, Math.Min(input, m_Max));
            if (v == m_Value) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }
}
