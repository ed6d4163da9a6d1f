// Stand-in for the QoL Unknown mod (GUID org.bepinex.plugins.qol_unknown): numbered save slots and a crafting planner,
// only the members this plug-in reaches by name, doing the plain thing.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    [BepInPlugin("org.bepinex.plugins.qol_unknown", "QoL Unknown", "1.0.0")]
    public class QoLUnknownPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            var h = new Harmony("org.bepinex.plugins.qol_unknown");
            // Every game save goes to the selected slot; every refresh of the crafting list re-plans it.
            h.Patch(AccessTools.Method(typeof(SaveSystem), nameof(SaveSystem.SaveGame)),
                postfix: new HarmonyMethod(typeof(QoLUnknownPlugin), nameof(AfterSave)));
            h.Patch(AccessTools.Method(typeof(PlayerCamera), nameof(PlayerCamera.RefreshRecipeList)),
                postfix: new HarmonyMethod(typeof(QoLUnknownPlugin), nameof(AfterRefresh)));
            // The save menu's slot buttons, typed: slot save|load|delete N
            ConsoleScript.Commands.Add(new Command("slot", "Save slots. Usage: slot save|load|delete N", SlotCommand, null, ("save|load|delete N", "slot action")));
        }

        static void AfterSave() => SaveSaveMenuPatcher.DoSave(Path.GetFileName(SaveSystem.SavePath), SaveSaveMenuPatcher.selectedSlot);

        static void AfterRefresh(PlayerCamera __instance) => CraftingPlanService.Plan(__instance.body, __instance.recipeList);

        static void SlotCommand(string[] args)
        {
            if (args.Length < 3 || !int.TryParse(args[2], out int index) || index < 0) { Log.LogInfo("usage: slot save|load|delete N"); return; }
            string file = Path.GetFileName(SaveSystem.SavePath);
            switch (args[1])
            {
                case "save": SaveSaveMenuPatcher.selectedSlot = index; SaveSystem.SaveGame(); break;
                case "load":
                    if (!File.Exists(SaveSaveMenuPatcher.SlotPath(file, index))) { Log.LogInfo("slot " + index + " is empty"); return; }
                    SaveSaveMenuPatcher.DoLoad(file, index);
                    break;
                case "delete": SaveSaveMenuPatcher.DoDelete(file, index); break;
                default: Log.LogInfo("usage: slot save|load|delete N"); break;
            }
        }
    }

    // The save menu: each slot keeps its own copy of the game's save file.
    public static class SaveSaveMenuPatcher
    {
        public static int selectedSlot;

        public static string SlotPath(string filename, int index) =>
            Path.Combine(Application.persistentDataPath, Path.GetFileNameWithoutExtension(filename) + "_slot_" + index + Path.GetExtension(filename));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoSave(string filename, int index)
        {
            string master = Path.Combine(Application.persistentDataPath, filename);
            if (!File.Exists(master)) return;
            File.Copy(master, SlotPath(filename, index), true);
            selectedSlot = index;
            QoLUnknownPlugin.Log?.LogInfo("saved to slot " + index);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoLoad(string filename, int index)
        {
            File.Copy(SlotPath(filename, index), Path.Combine(Application.persistentDataPath, filename), true);
            selectedSlot = index;
            SaveSystem.loadedRun = true;   // a saved run is asked for, as the game's continue button does
            SaveSystem.TryLoadGame();
            QoLUnknownPlugin.Log?.LogInfo("loaded slot " + index);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoDelete(string filename, int index)
        {
            File.Delete(SlotPath(filename, index));
            QoLUnknownPlugin.Log?.LogInfo("deleted slot " + index);
        }
    }

    // The crafting planner: how many times each listed recipe can be made from what the body carries.
    public static class CraftingPlanService
    {
        public const int MaxCount = 99;
        public static readonly Dictionary<string, int> LastPlan = new Dictionary<string, int>();

        public static void Plan(Body body, List<Recipe> recipes)
        {
            LastPlan.Clear();
            if (body == null || recipes == null) return;
            var parts = new List<string>();
            foreach (var r in recipes)
            {
                if (r?.result == null) continue;
                var sim = InventorySimulation.Capture(body);
                int n = 0;
                while (n < MaxCount && sim.Make(r)) n++;
                LastPlan[r.result.id] = n;
                parts.Add(r.result.id + " x" + n);
            }
            QoLUnknownPlugin.Log?.LogInfo("crafting plan: " + string.Join(", ", parts));
        }

        public class SimulatedItem
        {
            public string id;
            public float condition;

            public static SimulatedItem FromResult(string id, float condition) => new SimulatedItem { id = id, condition = condition };

            public bool Matches(RecipeItem ri)
            {
                if (condition < ri.minimumCondition) return false;
                if (ri.specific) return id == ri.specificId;
                if (ri.quality == null) return false;
                var info = Item.GetItem(id);
                return info != null && info.qualities.Exists(q => q.id == ri.quality.id && q.level >= 0f);
            }
        }

        public class InventorySimulation
        {
            List<SimulatedItem> items = new List<SimulatedItem>();
            readonly Dictionary<string, float> liquids = new Dictionary<string, float>();

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static InventorySimulation Capture(Body body)
            {
                var sim = new InventorySimulation();
                foreach (var it in body.GetAllItemsThorough())
                {
                    sim.items.Add(new SimulatedItem { id = it.id, condition = it.condition });
                    var wc = it.GetComponent<WaterContainerItem>();
                    if (wc != null) foreach (var l in wc.stack) sim.AddLiquid(l.liquidId, l.amount);
                }
                return sim;
            }

            void AddLiquid(string id, float amount) => liquids[id] = liquids.GetValueOrDefault(id) + amount;

            // Makes the recipe once in the simulation, as the game's crafting would: false when an ingredient is missing.
            public bool Make(Recipe r)
            {
                var picked = new List<SimulatedItem>();
                var used = new List<SimulatedItem>();
                var need = new Dictionary<string, float>();
                foreach (var ri in r.items)
                {
                    if (ri.isLiquid)
                    {
                        need[ri.specificId] = need.GetValueOrDefault(ri.specificId) + ri.amount;
                        if (liquids.GetValueOrDefault(ri.specificId) < need[ri.specificId]) return false;
                        picked.Add(null);
                        continue;
                    }
                    var m = items.Find(s => !used.Contains(s) && s.Matches(ri));
                    if (m == null) return false;
                    picked.Add(m);
                    if (ri.destroyItem) used.Add(m);
                }
                for (int i = 0; i < r.items.Count; i++)
                {
                    var ri = r.items[i];
                    if (ri.isLiquid) liquids[ri.specificId] -= ri.amount;
                    else if (ri.destroyItem) items.Remove(picked[i]);
                    else if (ri.amount > 0f) picked[i].condition = Mathf.Max(0f, picked[i].condition - ri.amount);
                }
                if (r.result.isLiquid) AddLiquid(r.result.id, r.result.resultCondition * r.result.amount);
                else for (int i = 0; i < r.result.amount; i++) items.Add(SimulatedItem.FromResult(r.result.id, r.result.resultCondition));
                return true;
            }
        }
    }
}
