using UnityEngine;

/// <summary>
/// Marks a torso augment slot UI element with the body and slot index it belongs to.
/// </summary>
public class TorsoAugmentSlotDropHandler : MonoBehaviour
{
    public Body body;
    public int  slotIdx;
}

/// <summary>
/// Install an augment item into an open torso slot; only valid on the torso limb.
/// </summary>
public static class TorsoAugmentItem
{
    public static void Apply(Limb limb, Item item)
    {
        // The name check refuses any limb other than the torso with an alert. InstallAugment then
        // runs its own checks.
        if (limb == null || item == null) return;
        var name = limb.gameObject.name ?? "";
        if (!name.StartsWith("UpTorso", System.StringComparison.OrdinalIgnoreCase))
        {
            PlayerCamera.main?.DoAlert(ModLocale.T("alert.torso_augments_go_on_the_torso"), false);
            return;
        }
        TorsoAugmentOps.InstallAugment(limb.body, item);
    }
}
