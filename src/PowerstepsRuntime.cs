/*
 * Lowers the Powersteps mod's condition on a prosthetic by a flat amount, floored at 0 (0.3 minus
 * 0.5 gives 0). With multiplayer on, it then sends the new value for that limb.
 */
using System;
using UnityEngine;

/// <summary>
/// Powersteps runtime: battery drain.
/// </summary>
internal static class PowerstepsRuntime
{
    public static void Drain(ProstheticLimb pl, Body body, float fraction)
    {
        if (pl == null || fraction <= 0f) return;
        var slotIdx = pl.FindModSlot("augment_powersteps");
        if (slotIdx < 0) return;
        float cur = pl.GetModCondition(slotIdx);
        float newCond = Mathf.Max(0f, cur - fraction);
        pl.SetModCondition(slotIdx, newCond);

        if (ProstheticsPlugin.GallanixEnabled && body != null)
        {
            // Uses rootLimb when set, else the Limb on the same object; one not in body.limbs
            // gives -1 and sends nothing.
            int limbIdx = Array.IndexOf(body.limbs, pl.rootLimb ?? pl.GetComponent<Limb>());
            if (limbIdx >= 0) GallanixMPBridge.SendPsCondition(body, limbIdx, newCond);
        }
    }
}
