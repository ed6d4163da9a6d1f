/*
 * Replaces the recipe result-sprite getter with a fallback chain whenever no earlier prefix has
 * already filled in a sprite. Null results and liquids are left to the game's own getter.
 */
using HarmonyLib;
using UnityEngine;

// Recipe.resultSprite fallback for items whose prefab carries no
// SpriteRenderer: try the prefab loaded from Resources, then a shared blank
// sprite — never return null.
[HarmonyPatch(typeof(Recipe), "get_resultSprite")]
internal class RecipeResultSpriteSafePatch
{
    private static Sprite _placeholder;

    /// <summary>
    /// Low priority lets other prefixes run first. A sprite they already put in __result is kept,
    /// and the getter is skipped.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static bool Prefix(Recipe __instance, ref (Sprite, Color) __result)
    {
        if (__result.Item1 != null) return false;

        if (__instance?.result == null) return true; // vanilla handles/throws
        if (__instance.result.isLiquid) return true;

        string id = __instance.result.id;
        if (!string.IsNullOrEmpty(id))
        {
            try
            {
                // Any exception from the load or the component lookup falls through to the
                // placeholder.
                GameObject prefab = Resources.Load<GameObject>(id);
                if (prefab != null)
                {
                    SpriteRenderer sr = prefab.GetComponent<SpriteRenderer>();
                    if (sr != null && sr.sprite != null)
                    {
                        __result = (sr.sprite, Color.white);
                        return false;
                    }
                }
            }
            catch { }
        }

        __result = (GetPlaceholder(), Color.white);
        return false;
    }

    private static Sprite GetPlaceholder()
    {
        if (_placeholder != null) return _placeholder;

        // Built once and then cached: a 4x4 fully transparent texture at 32 pixels per unit with a
        // centred pivot.
        Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        Color[] px = new Color[16];
        for (int i = 0; i < 16; i++) px[i] = new Color(0, 0, 0, 0);
        tex.SetPixels(px);
        tex.Apply();
        _placeholder = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 32f);
        return _placeholder;
    }
}
