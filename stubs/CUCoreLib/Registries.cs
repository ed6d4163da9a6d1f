// Replaces the core-library mod (GUID net.cucorelib): its registries, which put a mod's items, buildings, liquids,
// text, recipes, console commands and moodles into the game's own tables. Only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using UnityEngine;

namespace CUCoreLib.Registries
{
    public static class ItemRegistry
    {
        public static readonly Dictionary<string, ItemInfo> RegisteredItems = new Dictionary<string, ItemInfo>();
        static readonly Dictionary<string, (Sprite icon, int lootChance)> extras = new Dictionary<string, (Sprite, int)>();

        // The item joins the game's item table, text table and loot pool (lootChance entries in its category).
        public static void Register(string id, ItemInfo info, Sprite sprite = null, int lootChance = 1)
        {
            if (string.IsNullOrEmpty(id) || info == null) throw new ArgumentException("item id and info are required");
            if (info is CustomItemInfo c && sprite != null) c.Icon = sprite;
            RegisteredItems[id] = info;
            extras[id] = (sprite, lootChance);
            CustomInstantiate.Forget(id);
            Apply(id);
        }

        internal static Sprite IconOf(string id) =>
            RegisteredItems.TryGetValue(id, out var i) && i is CustomItemInfo c && c.Icon != null ? c.Icon : extras.TryGetValue(id, out var e) ? e.icon : null;

        internal static void ApplyAll() { foreach (var id in RegisteredItems.Keys) Apply(id); }

        static void Apply(string id)
        {
            var info = RegisteredItems[id];
            if (string.IsNullOrEmpty(info.fullName)) info.fullName = id;
            info.SetTags();
            Item.GlobalItems[id] = info;
            Locale.items[id] = info.fullName;
            foreach (var list in ItemLootPool.pool.Values) list.RemoveAll(x => x == id);
            string cat = string.IsNullOrEmpty(info.category) ? "misc" : info.category;
            if (!ItemLootPool.pool.TryGetValue(cat, out var pool)) ItemLootPool.pool[cat] = pool = new List<string>();
            for (int i = 0; i < extras[id].lootChance; i++) pool.Add(id);
        }
    }

    public static class BuildingEntityRegistry
    {
        public static readonly Dictionary<string, CustomBuildingEntityDefinition> RegisteredBuildings = new Dictionary<string, CustomBuildingEntityDefinition>();
        static readonly ConditionalWeakTable<BuildingEntity, object> dropped = new ConditionalWeakTable<BuildingEntity, object>();

        // The building becomes spawnable by id (console spawn, structures, CustomInstantiate).
        public static void Register(string id, CustomBuildingEntityDefinition definition)
        {
            if (string.IsNullOrEmpty(id) || definition == null) throw new ArgumentException("building id and definition are required");
            RegisteredBuildings[id] = definition;
            CustomInstantiate.Forget(id);
        }

        // Called once when a registered building breaks: its guaranteed drops, drawn from the game's loot pool by its categories.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnDrops(BuildingEntity source, string id)
        {
            if (source == null || id == null || !RegisteredBuildings.TryGetValue(id, out var def)) return;
            var cats = def.ItemCategoriesToAdd ?? Array.Empty<string>();
            Vector2 pos = source.transform.position;
            for (int i = 0; i < def.GuaranteedDropAmount && cats.Length > 0; i++)
            {
                string item = ItemLootPool.RandomFromPool(cats[UnityEngine.Random.Range(0, cats.Length)]).Item1;
                if (item != null) Utils.Create(item, pos + Vector2.up * 0.5f, 0f);
            }
        }

        // From the game's CheckDamage: a registered building at no health drops its items once.
        internal static void OnDamageChecked(BuildingEntity b)
        {
            if (b == null || b.health > 0f || b.id == null || !RegisteredBuildings.ContainsKey(b.id) || dropped.TryGetValue(b, out _)) return;
            dropped.Add(b, null);
            SpawnDrops(b, b.id);
        }
    }

    public static class ConsoleCommandRegistry
    {
        public static readonly List<global::Command> RegisteredCommands = new List<global::Command>();

        // The command joins the game console's command list (a command of the same name is replaced).
        public static void Register(global::Command command)
        {
            if (command == null || string.IsNullOrEmpty(command.name)) throw new ArgumentException("command needs a name");
            RegisteredCommands.RemoveAll(c => c.name == command.name);
            RegisteredCommands.Add(command);
            ConsoleScript.Commands.RemoveAll(c => c != null && string.Equals(c.name, command.name, StringComparison.OrdinalIgnoreCase));
            ConsoleScript.Commands.Add(command);
        }
    }

    public static class LiquidRegistry
    {
        public static readonly Dictionary<string, CustomLiquidInfo> RegisteredLiquids = new Dictionary<string, CustomLiquidInfo>();

        public static void Register(string id, CustomLiquidInfo info)
        {
            if (string.IsNullOrEmpty(id) || info == null) throw new ArgumentException("liquid id and info are required");
            RegisteredLiquids[id] = info;
            Liquids.Registry[id] = new LiquidType
            {
                name = info.name ?? id, color = info.color, valuePerLiter = info.valuePerLiter, onDrink = info.onDrink,
                onHealthUse = info.healthUsable || info.injectable ? info.onHealthUse : null
            };
            Locale.other["liquid_" + id] = info.name ?? id;
            Locale.other["liquid_" + id + "dsc"] = info.description ?? "";
        }
    }

    public static class LocaleRegistry
    {
        // A line of text joins one of the game's text tables ("items" or "other").
        public static void Register(string table, string key, string text)
        {
            var dict = table == "items" ? Locale.items : Locale.other;
            dict[key] = text;
        }
    }

    public static class RecipeRegistry
    {
        public static readonly List<Recipe> RegisteredRecipes = new List<Recipe>();

        public static void Register(Recipe recipe)
        {
            if (recipe == null) throw new ArgumentNullException(nameof(recipe));
            if (string.IsNullOrEmpty(recipe.simpleName)) recipe.simpleName = recipe.result?.id;   // named by its result, as the game's own recipes are
            if (!RegisteredRecipes.Contains(recipe)) RegisteredRecipes.Add(recipe);
            AddToGame(recipe);
        }

        static void AddToGame(Recipe r)
        {
            if (Recipes.recipes.Contains(r)) return;
            r.index = (ushort)Recipes.recipes.Count;
            Recipes.recipes.Add(r);
        }

        // After the game rebuilds its recipe list, the registered recipes join it again.
        internal static void ApplyAll() { foreach (var r in RegisteredRecipes) AddToGame(r); }
    }

    public static class MoodleRegistry
    {
        static readonly List<Func<Body, StatusMoodleDefinition>> builders = new List<Func<Body, StatusMoodleDefinition>>();
        static readonly ConditionalWeakTable<Body, Dictionary<Type, BodyStatus>> statuses = new ConditionalWeakTable<Body, Dictionary<Type, BodyStatus>>();

        // The builder runs for a body each time the game refreshes that body's moodles; with its status of type T.
        public static void RegisterBody<T>(Func<Body, T, StatusMoodleDefinition> builder) where T : BodyStatus, new()
        {
            if (builder == null) throw new ArgumentNullException(nameof(builder));
            builders.Add(body =>
            {
                var map = statuses.GetOrCreateValue(body);
                if (!map.TryGetValue(typeof(T), out var s)) map[typeof(T)] = s = new T();
                return builder(body, (T)s);
            });
        }

        static readonly ConditionalWeakTable<Body, string> shown = new ConditionalWeakTable<Body, string>();

        // The game refreshes a body's moodles: the registered builders run, and a change in what is shown is logged.
        internal static void Refresh(Body body)
        {
            if (body == null || builders.Count == 0) return;
            var names = new List<string>();
            foreach (var b in builders)
            {
                try { var m = b(body); if (m != null) names.Add(m.Name + " (" + m.Intensity + (m.Critical ? ", critical" : "") + ")"); }
                catch (Exception e) { Debug.LogWarning("[CUCoreLib] moodle builder failed: " + e.Message); }
            }
            string now = names.Count == 0 ? "none" : string.Join(", ", names);
            if (shown.TryGetValue(body, out var was) && was == now) return;
            shown.AddOrUpdate(body, now);
            Debug.Log("[CUCoreLib] moodles of " + body.name + ": " + now);
        }
    }
}
