// Replaces the core-library mod (GUID net.cucorelib): its save hooks. Each provider's payload is written into the
// game's save file under "cucorelib" -> "global" / "player" -> key -> { "version", "data" }, and handed back on load.
// The other players' bodies in a session (bodies tagged "Player" beside the camera's) have theirs under "players" -> the
// body's name -> key (a player away from a save keeps what the save before held). Only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.IO;
using CUCoreLib.Saving;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CUCoreLib.Saving
{
    public interface IBodySaveProvider
    {
        int GetVersion();
        JToken Capture(Body body);
        void Restore(Body body, JToken payload, int version, SaveRestoreContext context);
    }

    public interface ICustomSaveProvider
    {
        int GetVersion();
        JToken Capture();
        void Restore(JToken payload, int version, SaveRestoreContext context);
    }

    // What a restore is part of: the save file being loaded.
    public sealed class SaveRestoreContext
    {
        internal SaveRestoreContext() { }
    }
}

namespace CUCoreLib.Registries
{
    public static class SaveRegistry
    {
        const string Section = "cucorelib";
        static readonly Dictionary<string, IBodySaveProvider> bodyProviders = new Dictionary<string, IBodySaveProvider>();
        static readonly Dictionary<string, ICustomSaveProvider> globalProviders = new Dictionary<string, ICustomSaveProvider>();

        public static void RegisterBodyProvider(string key, IBodySaveProvider provider) => bodyProviders[Check(key, provider)] = provider;

        public static void RegisterGlobalProvider(string key, ICustomSaveProvider provider) => globalProviders[Check(key, provider)] = provider;

        static string Check(string key, object provider)
        {
            if (string.IsNullOrEmpty(key) || provider == null) throw new ArgumentException("save provider needs a key");
            return key;
        }

        static JObject Entry(int version, JToken data) => new JObject { ["version"] = version, ["data"] = data ?? JValue.CreateNull() };

        static JObject keptPlayers;

        // Before the game overwrites its save file: the other players' bodies it holds stay for those away from this save.
        internal static void BeforeSave() =>
            keptPlayers = File.Exists(SaveSystem.SavePath) ? JObject.Parse(File.ReadAllText(SaveSystem.SavePath))[Section]?["players"] as JObject : null;

        // After the game wrote its save file: the providers' payloads join it.
        internal static void AfterSave()
        {
            string path = SaveSystem.SavePath;
            var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body == null || WorldGeneration.world == null || !File.Exists(path) || bodyProviders.Count + globalProviders.Count == 0) return;
            var file = JObject.Parse(File.ReadAllText(path));
            var global = new JObject();
            foreach (var kv in globalProviders)
                try { global[kv.Key] = Entry(kv.Value.GetVersion(), kv.Value.Capture()); }
                catch (Exception e) { Debug.LogWarning("[CUCoreLib] save provider " + kv.Key + " failed: " + e.Message); }
            var players = keptPlayers ?? new JObject();
            foreach (Body other in OtherPlayers(body)) players[other.name] = CaptureBody(other);
            file[Section] = new JObject { ["global"] = global, ["player"] = CaptureBody(body), ["players"] = players };
            File.WriteAllText(path, file.ToString());
        }

        static IEnumerable<Body> OtherPlayers(Body camera)
        {
            foreach (Body b in UnityEngine.Object.FindObjectsOfType<Body>())
                if (b != camera && b.CompareTag("Player") && b.name != camera.name) yield return b;
        }

        static JObject CaptureBody(Body body)
        {
            var player = new JObject();
            foreach (var kv in bodyProviders)
                try { player[kv.Key] = Entry(kv.Value.GetVersion(), kv.Value.Capture(body)); }
                catch (Exception e) { Debug.LogWarning("[CUCoreLib] body save provider " + kv.Key + " failed: " + e.Message); }
            return player;
        }

        static void RestoreBody(Body body, JToken player, SaveRestoreContext context)
        {
            foreach (var kv in bodyProviders)
                if (player?[kv.Key] is JObject e)
                    try { kv.Value.Restore(body, e["data"], (int)e["version"], context); }
                    catch (Exception ex) { Debug.LogWarning("[CUCoreLib] restore " + kv.Key + " failed: " + ex.Message); }
        }

        // After the game loaded its save file (still inside the load): each provider gets its payload back.
        internal static void AfterLoad()
        {
            string path = SaveSystem.SavePath;
            if (!SaveSystem.loadedRun || !File.Exists(path)) return;
            if (JObject.Parse(File.ReadAllText(path))[Section] is not JObject section) return;
            var context = new SaveRestoreContext();
            foreach (var kv in globalProviders)
                if (section["global"]?[kv.Key] is JObject e)
                    try { kv.Value.Restore(e["data"], (int)e["version"], context); }
                    catch (Exception ex) { Debug.LogWarning("[CUCoreLib] restore " + kv.Key + " failed: " + ex.Message); }
            var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body == null) return;
            RestoreBody(body, section["player"], context);
            foreach (Body other in OtherPlayers(body)) RestoreBody(other, section["players"]?[other.name], context);
        }
    }
}
