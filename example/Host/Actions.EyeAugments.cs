// The host's view of the prosthetic eye, the copper jaw and limb augments (part of /look).
using System;
using System.Linq;
using UnityEngine;

public static partial class PlayerActions
{
    /// <summary>/study EXP: the player gains intelligence experience, as reading does.</summary>
    public static void Study(string[] a) => Player.skills.AddExp(SkillID.Intelligence, float.Parse(a[1]));

    /// <summary>/sleep SECONDS: the player lies down and sleeps that long, then wakes.</summary>
    public static void Sleep(string[] a)
    {
        // sleeping stays true only while Wait runs, and Wait receives the same argument array.
        Player.sleeping = true;
        Wait(a);
        Player.sleeping = false;
    }

    // Prints what the screen shows of eyes, jaw and augments: sockets, overlays, light, augment slots.
    static void LookEyeAugments(Body b)
    {
        // The first limb is taken as the head, and the prosthetic eye component is read from it.
        Limb head = b.limbs[0];
        Material screen = PlayerCamera.main.mainScreenPass;
        // A missing screen or damage material prints 0.00 instead of throwing.
        Console.WriteLine($"[Look] eyes: eyeGone={b.eyeGone} bothEyesGone={b.bothEyesGone} disfigured={b.disfigured} mindwiped={b.mindWipe?.active == true}"
            + $" screen colour={screen?.GetFloat("_BloodAmount") ?? 0f:0.00}/{screen?.GetFloat("_Stamina") ?? 0f:0.00}"
            + $" eyeDamage={PlayerCamera.main.damagePass?.GetFloat("_EyeDamage") ?? 0f:0.00}");
        // The extra != null check also rejects a destroyed component, which Unity compares equal
        // to null even though it still matches the type pattern.
        if (head.GetComponent<ProstheticEye>() is ProstheticEye e && e != null)
        {
            // Only direct children of the head are searched, and the light radius is printed only
            // while that child is active.
            string light = head.transform.Cast<Transform>().FirstOrDefault(t => t.name == "prosthetic_eye_flashlight") is Transform lt
                && lt.gameObject.activeSelf ? $" light={lt.GetComponent<UnityEngine.Rendering.Universal.Light2D>().pointLightOuterRadius:0}" : "";
            Console.WriteLine($"[Look] eye: flashlight={e.flashlightMode}{light} " + string.Join(" ", e.sockets.Select((s, i) =>
                $"socket{i}={(s.installed ? (s.HasBattery ? $"{s.batteryType}/{s.maxCharge:0}@{s.condition:0.####}" : "nobattery") : "empty")}")));
        }
        foreach (Limb l in b.limbs)
        {
            // Lists the direct children that are active and have an enabled SpriteRenderer with a
            // sprite, which are the parts actually drawn.
            string parts = string.Join(" ", l.transform.Cast<Transform>().Where(t => t.gameObject.activeSelf
                && t.GetComponent<SpriteRenderer>() is SpriteRenderer r && r != null && r.enabled && r.sprite != null).Select(t => t.name));
            // Only the prosthetic's root limb, or a prosthetic with no root, prints the mod list,
            // so a prosthetic spanning several limbs is listed once. An empty mod slot prints "-".
            if (l.GetComponent<ProstheticLimb>() is ProstheticLimb p && p != null && (p.rootLimb == l || p.rootLimb == null))
                parts = $"{p.kindId} " + string.Join(" ", p.modSlots.Select((m, i) => string.IsNullOrEmpty(m) ? "-" :
                    $"{m}{(p.GetModActive(i) ? "(on)" : "")}/{(p.GetModBatteryType(i) is var bt && bt != "" ? $"{bt}/{p.GetModBatteryMax(i):0}@{p.GetModCondition(i):0.####}" : "nobattery")}")) + " " + parts;
            if (l.GetComponent<BioAugmentSlot>() is BioAugmentSlot s && s != null)
                parts = $"bioslot={(s.modId == "" ? "-" : s.modId)}{(s.modActive ? "(on)" : "")}/{(s.batteryType != "" ? $"{s.batteryType}/{s.batteryMax:0}@{s.condition:0.####}" : "nobattery")} " + parts;
            // The hook arm component lives on the body, so each limb asks it whether that limb
            // carries a hook.
            if (b.GetComponent<GrapplingHookArm>() is GrapplingHookArm h && h != null && h.HasHookFor(l))
                parts = $"hook={(h.IsDeployedFor(l) ? "fired" : "stowed")} " + parts;
            // Limbs with nothing to report are skipped.
            if (parts.Trim().Length > 0) Console.WriteLine($"[Look] {l.name} fitted: {parts.Trim()}");
        }
    }
}
