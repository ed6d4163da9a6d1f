/*
 * After WoundView.UpdateView redraws, ProstheticWoundView is refreshed for the body. Then, for
 * limbs accepted by NativeProsthetics.IsOurs, the skin bar, the skin number and the tint of the
 * limb image are set from skinHealth.
 */
#nullable disable

using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[HarmonyPatch(typeof(WoundView), "UpdateView")]
internal class WoundViewProstheticRefreshPatch
{
    private static void Postfix(WoundView __instance)
    {
        ProstheticWoundView.Refresh(__instance.body);
        ShowSkinForNativeBacked(__instance);
    }

    private static void ShowSkinForNativeBacked(WoundView wv)
    {
        Body body = wv.body;
        if (body?.limbs == null) return;

        int x = wv.limbLookingAt;
        if (x >= 0 && x < body.limbs.Length)
        {
            Limb limb = body.limbs[x];
            if (limb != null && NativeProsthetics.IsOurs(limb))
            {
                // skinHealth is scaled to the 0–1 fill range; for example, 75 gives a fill of 0.75
                // and the text "75".
                if (wv.skinFill != null) wv.skinFill.fillAmount = limb.skinHealth * 0.01f;

                if (wv.skinText != null) wv.skinText.text = $"{Mathf.RoundToInt(limb.skinHealth)}";
            }
        }

        if (wv.limbImages == null) return;
        // The loop stops at the shorter of the limb array and the image array.
        for (int k = 0; k < body.limbs.Length && k < wv.limbImages.Length; k++)
        {
            Limb limb = body.limbs[k];
            Image img = wv.limbImages[k];
            if (limb == null || img == null || !NativeProsthetics.IsOurs(limb)) continue;
            // For example, hp 0.8 with a flash of 0.5 (scaled to 0.3) gives the color (0.7, 0.5,
            // 0.5). Lower skin turns the image redder, and alpha is kept.
            float flash = (wv.limbImageFlash != null && k < wv.limbImageFlash.Length)
                ? wv.limbImageFlash[k] * 0.6f : 0f;
            float hp = limb.skinHealth * 0.01f;
            Color c = img.color;
            img.color = new Color(1f - flash, hp - flash, hp - flash, c.a);
        }
    }
}
