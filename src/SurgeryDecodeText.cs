using System.Text;
using UnityEngine;

// "Incoming" text: the bubble shows a full-length binary scramble (shape
// holds while the sentence is being typed) and the words write themselves in
// with a soft click — the Surgery Servitor speaking into existence.
internal class SurgeryDecodeText : MonoBehaviour
{
    private const float BinaryTime = 0.5f;   // pure scramble before words start
    private const float PerChar = 0.045f;    // seconds per resolved character
    private const float HoldTime = 3.5f;     // hold after the line is fully shown

    private TMPro.TextMeshPro _tmp;
    private Transform _anchor;
    private string _final;
    private float _t;
    private int _lastResolved;

    // How long a SayLocal line stays on screen: scramble + typing + a hold.
    public static float Duration(string line) => BinaryTime + (line?.Length ?? 0) * PerChar + HoldTime;

    public static void Play(TMPro.TextMeshPro tmp, Transform anchor, string finalText)
    {
        // A null bubble or empty text is ignored and leaves any running decode alone.
        if (tmp == null || string.IsNullOrEmpty(finalText)) return;
        // A repeat SayLocal replaces the running decode instead of stacking.
        SurgeryDecodeText d = tmp.GetComponent<SurgeryDecodeText>()
            ?? tmp.gameObject.AddComponent<SurgeryDecodeText>();
        d._tmp = tmp;
        d._anchor = anchor;
        d._final = finalText;
        d._t = 0f;
        // Restarts the timing from the scramble phase for the new line.
        d._lastResolved = 0;
    }

    private const float BubbleUp = 5f;    // "5 tiles above the machine"
    private const float BubbleBack = 2.6f; // and behind it, so the lid never eats the text

    /// <summary>
    /// Re-anchors in LateUpdate, after the machine's movement, so the bubble follows it above and
    /// behind.
    /// </summary>
    private void LateUpdate()
    {
        // Talker.Update's bubble follow: re-anchor every frame above the machine.
        if (_tmp != null && _anchor != null)
            _tmp.rectTransform.position = _anchor.position + Vector3.up * BubbleUp + Vector3.back * BubbleBack;
    }

    private void Update()
    {
        if (_tmp == null || _final == null) return;
        _t += Time.deltaTime;
        int len = _final.Length;
        // E.g. at _t = 1.0 s, floor((1.0 - 0.5) / 0.045) = 11 characters are resolved.
        int resolved = _t < BinaryTime ? 0
            : Mathf.Clamp(Mathf.FloorToInt((_t - BinaryTime) / PerChar), 0, len);
        // At most one quiet click per frame when a letter or digit resolves.
        if (resolved > _lastResolved)
        {
            // Stops at the first letter or digit, so a frame that resolves several characters
            // gives one click.
            for (int i = _lastResolved; i < resolved && i < len; i++)
                if (char.IsLetterOrDigit(_final[i]))
                {
                    Sound.Play("speech", _anchor != null ? (Vector2)_anchor.position : Vector2.zero, false);
                    break;
                }
            _lastResolved = resolved;
        }
        if (resolved >= len)
        {
            _tmp.text = _final;
            // Hold, then clear the bubble; the component stays, idle, for the next line's Play.
            if (_t > BinaryTime + len * PerChar + HoldTime) { _tmp.text = ""; _final = null; }
            return;
        }
        var sb = new StringBuilder(len);
        // Resolved prefix shows real characters; the rest stays scrambled.
        sb.Append(_final, 0, resolved);
        for (int i = resolved; i < len; i++)
        {
            char c = _final[i];
            // Whitespace is kept so the word shapes hold; the other characters are re-rolled every
            // frame.
            sb.Append(char.IsWhiteSpace(c) ? c : (Random.value < 0.5f ? '0' : '1'));
        }
        _tmp.text = sb.ToString();
    }
}
