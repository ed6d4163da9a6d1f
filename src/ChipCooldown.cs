/*
 * Keeps per-id cooldown end times in one static dictionary shared by all callers; Start writes an
 * entry, and IsReady and GetNormalized read it against Time.time.
 */
using System.Collections.Generic;
using UnityEngine;

public static class ChipCooldown
{
    public const float Duration = 3f;

    private struct Entry
    {
        public float End;
        public float Duration;
    }

    private static readonly Dictionary<string, Entry> _entries =
        new Dictionary<string, Entry>();

    public static bool IsReady(string id)
    {
        if (!_entries.TryGetValue(id, out var e)) return true;
        return Time.time >= e.End;
    }

    public static float GetNormalized(string id)
    {
        if (!_entries.TryGetValue(id, out var e) || e.Duration <= 0f) return 0f;
        // Remaining fraction, e.g. 3s cooldown started 1s ago gives 2/3; clamped to 0 once
        // expired.
        return Mathf.Clamp01((e.End - Time.time) / e.Duration);
    }

    public static void Start(string id, float duration = Duration)
    {
        // Non-positive durations leave any existing cooldown unchanged.
        if (duration <= 0f) return;
        _entries[id] = new Entry
        {
            End = Time.time + duration,
            Duration = duration
        };
    }
}
