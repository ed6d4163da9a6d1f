// Stand-in for the Unity engine's TextMeshPro package: only the members this plug-in uses.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Center = 514, MidlineLeft = 4097, MidlineRight = 4100, Bottom = 1026, BottomLeft = 1025, BottomRight = 1028, CaplineLeft = 8193,
    }
    public enum TextOverflowModes { Overflow = 0 }

    public abstract class TMP_Asset : UnityEngine.Object { }
    public class TMP_FontAsset : TMP_Asset { }

    /// <summary>Text data holder: the text and how it would be set, nothing drawn.</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    /// <summary>Setting <see cref="value"/> to a new option fires <see cref="onValueChanged"/>; <see cref="SetValueWithoutNotify"/> does not.</summary>
    public class TMP_Dropdown : Selectable
    {
        public class DropdownEvent : UnityEvent<int> { }
        DropdownEvent m_OnValueChanged = new();
        readonly List<string> m_Options = new();
        int m_Value;
        public DropdownEvent onValueChanged { get => UnityEventBase.Own(ref m_OnValueChanged, this); set => m_OnValueChanged = value; }
        public int value { get => m_Value; set => Set(value, true); }
        public void AddOptions(List<string> options) => m_Options.AddRange(options);
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        public void RefreshShownValue() { }   // no caption is drawn
        void Set(int input, bool notify)
        {
            int v = Math.Clamp(input, 0, Math.Max(0, m_Options.Count - 1));
            if (v == m_Value) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }
}
