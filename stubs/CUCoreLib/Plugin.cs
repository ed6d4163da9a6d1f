// Replaces the core-library mod (GUID net.cucorelib): its plug-in class, which hooks the library into the game
// with Harmony patches on the game's own methods. Only what this plug-in relies on.
using BepInEx;
using CUCoreLib.Helpers;
using CUCoreLib.Patches;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

namespace CUCoreLib
{
    [BepInPlugin("net.cucorelib", "CUCoreLib", "1.0.0")]
    public class CUCoreLibPlugin : BaseUnityPlugin
    {
        static Harmony harmony;

        void Awake()
        {
            if (harmony != null) return;
            harmony = new Harmony("net.cucorelib");
            harmony.PatchAll(typeof(CUCoreLibPlugin).Assembly);
            Logger.LogInfo("CUCoreLib loaded");
        }
    }

    // The game's item setup: the registered items (re)join the item table and loot pool.
    [HarmonyPatch(typeof(Item), nameof(Item.SetupItems))]
    static class SetupItemsHook { static void Postfix() => ItemRegistry.ApplyAll(); }

    // The game's recipe setup rebuilds its list: the registered recipes join it again.
    [HarmonyPatch(typeof(Recipes), nameof(Recipes.SetUpRecipes))]
    static class SetUpRecipesHook { static void Postfix() => RecipeRegistry.ApplyAll(); }

    // Items and buildings registered here are created from their templates, wherever the game creates them by id.
    [HarmonyPatch(typeof(Item), nameof(Item.Spawn))]
    static class ItemSpawnHook
    {
        [HarmonyPriority(Priority.Last)]
        internal static bool Prefix(string id, Vector2 pos, float rot, ref GameObject __result)
        {
            if (!CustomInstantiate.Knows(id)) return true;
            __result = CustomInstantiate.InstantiateReturn(id, pos, Quaternion.Euler(0f, 0f, rot));
            return false;
        }
    }

    [HarmonyPatch(typeof(Utils), nameof(Utils.Create), typeof(string), typeof(Vector2), typeof(float))]
    static class UtilsCreateHook
    {
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(string id, Vector2 pos, float rot, ref GameObject __result) => ItemSpawnHook.Prefix(id, pos, rot, ref __result);
    }

    [HarmonyPatch(typeof(Item), "Start")]
    static class ItemStartHook { static void Postfix(Item __instance) => ItemRegistryPatches.ApplyCustomItemVisuals(__instance); }

    // A registered building that breaks drops its items.
    [HarmonyPatch(typeof(BuildingEntity), nameof(BuildingEntity.CheckDamage))]
    static class CheckDamageHook { static void Postfix(BuildingEntity __instance) => BuildingEntityRegistry.OnDamageChecked(__instance); }

    // The console's spawn list offers the registered buildings too.
    [HarmonyPatch(typeof(ConsoleScript), nameof(ConsoleScript.RegisterSpawnEntities))]
    static class SpawnEntitiesHook
    {
        static void Postfix()
        {
            var spawn = ConsoleScript.SearchExact("spawn");
            if (spawn == null || !spawn.argAutofill.TryGetValue(0, out var ids) || ids == null) return;
            foreach (var id in BuildingEntityRegistry.RegisteredBuildings.Keys) if (!ids.Contains(id)) ids.Add(id);
        }
    }

    [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.WorldGenerateStructures))]
    static class StructuresHook { static void Postfix(WorldGeneration __instance) => StructureRegistry.Generate(__instance); }

    // The game's per-frame moodle refresh (MoodleManager.Update, or the body's Update while the manager has none).
    [HarmonyPatch]
    static class MoodleHook
    {
        static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.DeclaredMethod(typeof(MoodleManager), "Update") ?? AccessTools.DeclaredMethod(typeof(Body), "Update");
        static void Postfix(Component __instance) => MoodleRegistry.Refresh(__instance.GetComponent<Body>());
    }

    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveGame))]
    static class SaveHook
    {
        static void Prefix() => SaveRegistry.BeforeSave();
        static void Postfix() => SaveRegistry.AfterSave();
    }

    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.TryLoadGame))]
    static class LoadHook { static void Postfix() => SaveRegistry.AfterLoad(); }
}
