// Replaces the multiplayer mod (namespace Together): the host's save holds each player's body. The host's own body is the
// game's to save; every other player's limbs and body state go into the save file under "together" -> "players" -> the
// player's persistent id (a player away from a save keeps the body the save before held), and a load gives them back to
// the players in the session (and so to their own screens).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using HarmonyLib;

namespace Together
{
    public class PlayerBodySave
    {
        public CharacterBodyState body;
        public List<SaveSystem.LimbSave> limbs = new();
    }

    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveGame))]
    static class SaveSystem_SaveGame_MultiplayerPatch
    {
        internal static readonly JsonSerializerOptions Options = new() { IncludeFields = true };
        static JsonObject kept;

        // The save being overwritten: its players' bodies stay for those away from this save.
        static void Prefix() => kept = Net.IsRunning && Net.IsServer && File.Exists(SaveSystem.SavePath) ? JsonNode.Parse(File.ReadAllText(SaveSystem.SavePath))?["together"]?["players"] as JsonObject : null;

        static void Postfix()
        {
            if (!Net.IsRunning || !Net.IsServer || !File.Exists(SaveSystem.SavePath)) return;
            var players = new JsonObject();
            foreach (ScavPlayer p in ScavPlayer.ById.Values)
                if (!p.IsLocal && p.body != null && p.GetPersistentId() is string pid)
                    players[pid] = JsonSerializer.SerializeToNode(new PlayerBodySave
                    {
                        body = CharacterBodyState.Of(p.body),
                        limbs = p.body.limbs.Select(SaveSystem.LimbSave.Of).ToList(),
                    }, Options);
            foreach (var kv in kept ?? new JsonObject())
                if (!players.ContainsKey(kv.Key)) players[kv.Key] = kv.Value?.DeepClone();
            JsonNode file = JsonNode.Parse(File.ReadAllText(SaveSystem.SavePath));
            file["together"] = new JsonObject { ["players"] = players };
            File.WriteAllText(SaveSystem.SavePath, file.ToJsonString());
        }
    }

    // The game has loaded the run (a new run: the players here have new bodies); each gets its saved body back, here and on
    // every screen.
    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.TryLoadGame))]
    static class SaveSystem_TryLoadGame_MultiplayerPatch
    {
        static void Postfix()
        {
            if (!Net.IsRunning || !Net.IsServer || !SaveSystem.loadedRun) return;
            if (JsonNode.Parse(File.ReadAllText(SaveSystem.SavePath))?["together"]?["players"] is not JsonObject players) return;
            foreach (ScavPlayer p in ScavPlayer.ById.Values)
            {
                if (p.IsLocal || p.body == null || p.GetPersistentId() is not string pid || players[pid] is not JsonNode node) continue;
                PlayerBodySave save = node.Deserialize<PlayerBodySave>(SaveSystem_SaveGame_MultiplayerPatch.Options);
                for (int i = 0; i < save.limbs.Count && i < p.body.limbs.Length; i++) save.limbs[i].Apply(p.body.limbs[i]);
                save.body?.Apply(p.body);
                MedicalSync.Server_QueueSendCharacterHealth(p.body.GetComponent<NetBody>(), true);
                UnityEngine.Debug.Log("[Together] " + p.playerName + "'s saved body is back");
            }
        }
    }
}
