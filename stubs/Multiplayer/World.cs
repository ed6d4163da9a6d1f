// Replaces the multiplayer mod (namespace Together): the host's world on the clients (what it held before the session, the
// buildings its generator placed, their health, and the damage a client does to them).
using System.Linq;
using HarmonyLib;
using LiteNetLib;
using UnityEngine;

namespace Together
{
    // The layer's buildings (traders, scrap eaters, terminals ...) are the host's: the host networks them, a client makes
    // only those the host sends. Traps stay each side's own.
    [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.DistributeEntities))]
    static class WorldGeneration_DistributeEntities_MultiplayerPatch
    {
        static bool fromHost;

        static bool Prefix(GameObject basObj, bool isTrap)
        {
            if (isTrap || fromHost || !Net.IsRunning || Net.IsServer || basObj == null) return true;
            Object.Destroy(basObj);
            return false;
        }

        static void Postfix(GameObject basObj, bool isTrap)
        {
            if (!isTrap && Net.IsRunning && Net.IsServer && basObj != null && basObj.GetComponent<BuildingEntity>() != null)
                NetObjectRegistry.NewGO(basObj);
        }

        // What the host's world held before the session started (its generator's buildings, the crates placed beside them,
        // items lying about) goes on the network; a joining client drops its own.
        static GameObject[] WorldObjects() => Object.FindObjectsOfType<BuildingEntity>().Select(b => b.gameObject)
            .Concat(Object.FindObjectsOfType<Item>().Where(i => i.transform.parent == null).Select(i => i.gameObject)).ToArray();

        internal static void Server_RegisterWorld()
        {
            foreach (GameObject go in WorldObjects()) NetObjectRegistry.Server_EnsureItemIsNetworkRegistered(go);
        }

        internal static void Client_DropOwnWorld()
        {
            foreach (GameObject go in WorldObjects())
                if (!NetObjectRegistry.SyncRegistry.ContainsKey(go)) { WorldGeneration.world?.entities.Remove(go); Object.Destroy(go); }
        }

        // A host building with no prefab of its own is placed by the generator here, as on the host, at the host's spot. It
        // stays the host's: the client's next layer does not take it.
        internal static GameObject Client_Generate(string id, Vector2 at)
        {
            if (WorldGeneration.world == null) return null;
            var go = new GameObject(id);
            fromHost = true;
            try { WorldGeneration.world.DistributeEntities(go, false); }
            finally { fromHost = false; }
            WorldGeneration.world.entities.Remove(go);
            go.transform.position = at;
            return go;
        }
    }

    // A client's own next layer leaves the host's buildings (they go when the host's do); only the client's own go.
    [HarmonyPatch(typeof(WorldGeneration), "ClearBuildings")]
    static class WorldGeneration_ClearBuildings_MultiplayerPatch
    {
        static bool Prefix()
        {
            if (!Net.IsRunning || Net.IsServer) return true;
            foreach (BuildingEntity b in Object.FindObjectsOfType<BuildingEntity>())
                if (!NetObjectRegistry.SyncRegistry.ContainsKey(b.gameObject)) Object.Destroy(b.gameObject);
            return false;
        }
    }

    // A building's health is the host's: sent when it changed, written on the clients' copies.
    static class BuildingHealthSync
    {
        internal static void Server_Send()
        {
            foreach (SyncInfo si in NetObjectRegistry.NetIdToSyncInfoDict.Values)
            {
                BuildingEntity be = si.go != null ? si.go.GetComponent<BuildingEntity>() : null;
                if (be == null || be.health == si.sentHealth) continue;
                si.sentHealth = be.health;
                var w = Net.Writer(Net.Packet.BuildingHealth); w.Put(si.syncId.id); w.Put(be.health);
                Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
            }
        }

        internal static void Client_Receive(ushort id, float health)
        {
            if (NetObjectRegistry.TryGetSyncInfo(id, out SyncInfo si) && si.go != null && si.go.GetComponent<BuildingEntity>() is BuildingEntity be)
                be.health = si.sentHealth = health;
        }

        // Damage a client did to its copy (a keypad solve, a blow) is done to the host's copy, which breaks there as here.
        internal static void Server_Receive(ushort id, float health)
        {
            if (NetObjectRegistry.TryGetSyncInfo(id, out SyncInfo si) && si.go != null && si.go.GetComponent<BuildingEntity>() is BuildingEntity be && health < be.health)
            { be.health = health; be.CheckDamage(); }
        }
    }

    [HarmonyPatch(typeof(BuildingEntity), nameof(BuildingEntity.CheckDamage))]
    static class BuildingEntity_CheckDamage_MultiplayerPatch
    {
        static void Postfix(BuildingEntity __instance)
        {
            if (!Net.IsRunning || Net.IsServer || !NetObjectRegistry.TryGetSyncInfo(__instance.gameObject, out SyncInfo si) || __instance.health == si.sentHealth) return;
            var w = Net.Writer(Net.Packet.BuildingHealth); w.Put(si.syncId.id); w.Put(__instance.health);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
        }
    }
}
