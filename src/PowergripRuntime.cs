using System;
using UnityEngine;

/// <summary>
/// Powergrip runtime: battery drain.
/// </summary>
internal static class PowergripRuntime
{
    /// <summary>Drain Powergrip battery by a flat fraction of battery capacity.
    /// With multiplayer on, the new condition is sent to the other players.</summary>
    public static void Drain(ProstheticLimb pl, Body body, float fraction)
    {
        // Zero or negative fractions are ignored, as are limbs without a Powergrip slot.
        if (pl == null || fraction <= 0f) return;
        var slotIdx = pl.FindModSlot("augment_powergrip");
        if (slotIdx < 0) return;
        float cur = pl.GetModCondition(slotIdx);
        // Floored at 0, e.g. a condition of 0.3 drained by 0.5 becomes 0.
        float newCond = Mathf.Max(0f, cur - fraction);
        pl.SetModCondition(slotIdx, newCond);

        if (ProstheticsPlugin.GallanixEnabled && body != null)
        {
            // Peers identify the limb by its index in body.limbs. rootLimb is used first,
            // otherwise the Limb on the same object. If neither is in the array, nothing is sent.
            int limbIdx = Array.IndexOf(body.limbs, pl.rootLimb ?? pl.GetComponent<Limb>());
            if (limbIdx >= 0) GallanixMPBridge.SendFwCondition(body, limbIdx, newCond);
        }
    }
}
