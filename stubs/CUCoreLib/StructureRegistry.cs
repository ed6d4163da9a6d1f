// Replaces the core-library mod (GUID net.cucorelib): its structure registry, which has world generation place
// mod structures read from JSON. Only the members this plug-in uses.
//
// Structure JSON read by RegisterFromJson (positions in blocks, relative to the structure's origin on the floor):
//   {
//     "blocks":  [ { "x": 0, "y": 0, "block": 1 }, ... ],          // optional: blocks set in the layer (0 = air)
//     "objects": [ { "id": "surgery_machine", "x": 2, "y": 1, "rot": 0 }, ... ]   // items or buildings, by spawn id
//   }
// At least one block or object is needed. Spawn counts are per depth: counts[depth] copies are placed each time
// world generation generates a layer of that depth.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CUCoreLib.Registries
{
    public static class StructureRegistry
    {
        sealed class Structure
        {
            public string source;
            public readonly List<(Vector2Int pos, ushort block)> blocks = new List<(Vector2Int, ushort)>();
            public readonly List<(string id, Vector2 pos, float rot)> objects = new List<(string, Vector2, float)>();
            public int[] counts = Array.Empty<int>();
        }

        static readonly Dictionary<string, Structure> structures = new Dictionary<string, Structure>();

        public static bool RegisterFromJson(string id, string json, string sourceName)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(json)) return false;
            var root = JObject.Parse(json);
            var s = new Structure { source = sourceName };
            foreach (var b in root["blocks"] as JArray ?? new JArray())
                s.blocks.Add((new Vector2Int((int)b["x"], (int)b["y"]), (ushort)(int)b["block"]));
            foreach (var o in root["objects"] as JArray ?? new JArray())
                if (!string.IsNullOrEmpty((string)o["id"]))
                    s.objects.Add(((string)o["id"], new Vector2((float?)o["x"] ?? 0f, (float?)o["y"] ?? 0f), (float?)o["rot"] ?? 0f));
            if (s.blocks.Count + s.objects.Count == 0) return false;
            if (structures.TryGetValue(id, out var old)) s.counts = old.counts;
            structures[id] = s;
            return true;
        }

        // How many copies of a registered structure each depth gets (index = depth).
        public static bool TrySetSpawnCounts(string id, int[] counts)
        {
            if (id == null || !structures.TryGetValue(id, out var s)) return false;
            s.counts = counts != null ? (int[])counts.Clone() : Array.Empty<int>();
            return true;
        }

        // From world generation's structure step: places each structure as often as its count for this depth.
        internal static void Generate(WorldGeneration world)
        {
            if (world == null) return;
            int depth = world.biomeDepth;
            foreach (var kv in structures)
            {
                var s = kv.Value;
                int n = depth >= 0 && depth < s.counts.Length ? s.counts[depth] : 0;
                for (int i = 0; i < n; i++)
                {
                    var origin = new Vector2Int(UnityEngine.Random.Range(-world.halfWidth + 5, world.halfWidth - 5), 0);
                    foreach (var (pos, block) in s.blocks) world.SetBlockNoUpdate(new Vector2Int(origin.x + pos.x, origin.y + pos.y), block);
                    foreach (var (oid, pos, rot) in s.objects)
                    {
                        var go = Utils.Create(oid, new Vector2(origin.x + pos.x, origin.y + pos.y), rot);
                        if (go != null) world.entities.Add(go);
                        else Debug.LogWarning("[CUCoreLib] structure " + kv.Key + ": nothing to spawn for '" + oid + "'");
                    }
                    Debug.Log("[CUCoreLib] structure " + kv.Key + " placed at " + origin + " (depth " + depth + ")");
                }
            }
        }
    }
}
