// Stand-in for the Gunsaw Genetics mod (GUID GunsawGenetics): its species adds toughness to limb armour and draws its own
// paperdoll in the wound view, caching the original sprites; only the members this plug-in reaches by name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GunsawGenetics
{
    [BepInPlugin("GunsawGenetics", "Gunsaw Genetics", "1.0.0")]
    public class GunsawGeneticsPlugin : BaseUnityPlugin
    {
        public const string Species = "mercenary";
        // The species' toughness: added to each limb's armour reduction.
        public static float ArmorBonus = 0.15f;

        void Awake()
        {
            var h = new Harmony("GunsawGenetics");
            h.Patch(AccessTools.Method(typeof(Limb), nameof(Limb.GetArmorReduction)), postfix: new HarmonyMethod(typeof(GunsawGeneticsPlugin), nameof(Toughness)));
            h.Patch(AccessTools.Method(typeof(WoundView), nameof(WoundView.UpdateView)), postfix: new HarmonyMethod(typeof(WoundViewSpritePatch), nameof(WoundViewSpritePatch.Postfix)));
            Logger.LogInfo("species " + Species + ": armour +" + ArmorBonus);
        }

        static void Toughness(Limb __instance, ref float __result)
        {
            if (__instance.body != null) __result = Mathf.Min(0.9f, __result + ArmorBonus);
        }
    }

    // The flesh sprites and sizes of the wound view's limb images (outline) and of their first child image (middle), by limb index, before the species paperdoll replaced them.
    public static class MercenaryPaperdollCache
    {
        public static Dictionary<int, Sprite> originalOutline = new Dictionary<int, Sprite>(), originalMiddle = new Dictionary<int, Sprite>();
        public static Dictionary<int, Vector2> originalOutlineSize = new Dictionary<int, Vector2>(), originalMiddleSize = new Dictionary<int, Vector2>();
        static readonly Dictionary<string, Sprite> speciesSprites = new Dictionary<string, Sprite>();

        public static Sprite SpeciesSprite(string species, string layer, int index)
        {
            string key = species + "_" + layer + "_" + index;
            if (!speciesSprites.TryGetValue(key, out var s))
                speciesSprites[key] = s = Sprite.Create(new Texture2D(1, 1) { name = key }, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f);
            return s;
        }
    }

    public static class WoundViewSpritePatch
    {
        internal static void Postfix(WoundView __instance) => ApplyPaperdollSprites(__instance, GunsawGeneticsPlugin.Species);

        // Rebuilds the paperdoll: caches each limb image's flesh sprite the first time it is seen, then draws the species' sprite.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyPaperdollSprites(WoundView instance, string species)
        {
            if (instance == null || instance.limbImages == null) return;
            for (int i = 0; i < instance.limbImages.Length; i++)
            {
                var outline = instance.limbImages[i];
                if (outline == null) continue;
                Apply(outline, i, species, "outline", MercenaryPaperdollCache.originalOutline, MercenaryPaperdollCache.originalOutlineSize);
                var middle = outline.transform.childCount > 0 ? outline.transform.GetChild(0).GetComponent<Image>() : null;
                if (middle != null) Apply(middle, i, species, "middle", MercenaryPaperdollCache.originalMiddle, MercenaryPaperdollCache.originalMiddleSize);
            }
        }

        static void Apply(Image img, int i, string species, string layer, Dictionary<int, Sprite> sprites, Dictionary<int, Vector2> sizes)
        {
            if (!sprites.ContainsKey(i))
            {
                sprites[i] = img.sprite;
                if (img.rectTransform != null) sizes[i] = img.rectTransform.sizeDelta;
            }
            img.sprite = MercenaryPaperdollCache.SpeciesSprite(species, layer, i);
        }
    }
}
