// Replaces the core-library mod (GUID net.cucorelib): its object factory for registered items and buildings,
// and its item-visual helpers. Only the members this plug-in uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CUCoreLib.Data;
using CUCoreLib.Patches;
using CUCoreLib.Registries;
using UnityEngine;

namespace CUCoreLib.Helpers
{
    public static class CustomInstantiate
    {
        static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();

        internal static bool Knows(string id) => id != null && (ItemRegistry.RegisteredItems.ContainsKey(id) || BuildingEntityRegistry.RegisteredBuildings.ContainsKey(id));

        internal static void Forget(string id) { if (templates.TryGetValue(id, out var t)) { templates.Remove(id); if (t) Object.Destroy(t); } }

        // The inactive template of a registered item or building, built once per id (null for an unknown id).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject GetOrCreateTemplate(string id)
        {
            if (id == null) return null;
            if (templates.TryGetValue(id, out var t) && t) return t;
            if (ItemRegistry.RegisteredItems.TryGetValue(id, out var info))
            {
                t = Item.BuildPrefab(id, info);
                t.GetComponent<SpriteRenderer>().sprite = ItemRegistry.IconOf(id);
                if (info is CustomItemInfo c && c.Battery != null)
                {
                    var bat = t.GetComponent<BatteryItem>() ?? t.AddComponent<BatteryItem>();
                    bat.preset = c.Battery.Preset;
                    bat.maxCharge = c.Battery.MaxCharge;
                    bat.notSpawnWithBattery = !c.Battery.SpawnWithBattery;
                }
            }
            else if (BuildingEntityRegistry.RegisteredBuildings.TryGetValue(id, out var def))
            {
                t = new GameObject(id);
                t.SetActive(false);
                t.layer = def.Layer;
                t.transform.localScale = def.Scale;
                var sr = t.AddComponent<SpriteRenderer>();
                sr.sprite = def.Sprite;
                sr.sortingOrder = def.SortingOrder;
                t.AddComponent<BoxCollider2D>();
                if (def.AddRigidbody2D) t.AddComponent<Rigidbody2D>();
                var be = t.AddComponent<BuildingEntity>();
                be.id = id;
                be.health = def.Health;
                be.description = def.Description;
            }
            else return null;
            Object.DontDestroyOnLoad(t);
            templates[id] = t;
            return t;
        }

        // A live copy of a registered item or building at a place; a building's ConfigureInstance runs on it.
        public static GameObject InstantiateReturn(string id, Vector2 position, Quaternion rotation, Transform parent = null)
        {
            var template = GetOrCreateTemplate(id);
            if (template == null) return null;
            var go = Object.Instantiate(template, (Vector3)position, rotation);
            go.name = id;
            if (parent != null) go.transform.SetParent(parent, true);
            go.SetActive(true);
            var item = go.GetComponent<Item>();
            if (item != null)
            {
                var bat = go.GetComponent<BatteryItem>();
                if (bat != null && !bat.notSpawnWithBattery && ItemRegistry.RegisteredItems[id] is CustomItemInfo c && c.Battery != null && c.Battery.MaxCharge > 0f)
                {
                    bat.maxCharge = c.Battery.MaxCharge;
                    item.condition = Mathf.Clamp01(c.Battery.StartCharge / c.Battery.MaxCharge);
                }
                ItemRegistryPatches.ApplyCustomItemVisuals(item);
            }
            else if (BuildingEntityRegistry.RegisteredBuildings.TryGetValue(id, out var def)) def.ConfigureInstance?.Invoke(go);
            return go;
        }
    }
}

namespace CUCoreLib.Patches
{
    public static class ItemRegistryPatches
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Item, Sprite> overrides = new System.Runtime.CompilerServices.ConditionalWeakTable<Item, Sprite>();

        // Shows a registered item with its icon (or its runtime override).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyCustomItemVisuals(Item item)
        {
            if (item == null || item.id == null || !ItemRegistry.RegisteredItems.ContainsKey(item.id)) return;
            var sr = item.GetComponent<SpriteRenderer>();
            if (sr == null) return;
            var icon = overrides.TryGetValue(item, out var o) ? o : ItemRegistry.IconOf(item.id);
            if (icon != null) sr.sprite = icon;
        }

        // One item shows this sprite instead of its registered icon from now on.
        public static void SetRuntimeIconOverride(Item item, Sprite sprite)
        {
            if (item == null) return;
            overrides.AddOrUpdate(item, sprite);
            ApplyCustomItemVisuals(item);
        }
    }
}

// src imports this namespace of the library (RegenManager.cs) without using a member of it.
namespace CUCoreLib.LEs { static class NamespaceAnchor { } }
