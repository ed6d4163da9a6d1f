// Replaces the multiplayer mod (namespace Together): the registry of networked objects (items and the like).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LiteNetLib;
using UnityEngine;

namespace Together
{
    public class SyncInfo
    {
        public knetid syncId;
        public GameObject go;
        public NetObjectTracker tracker;
        float ignoreUntil;

        // A client that asked the host to change this object ignores the host's echo for a while.
        public void SetIgnoreTimeForRoundTrip(float seconds) => ignoreUntil = Time.realtimeSinceStartup + seconds;
        internal bool Ignoring => Time.realtimeSinceStartup < ignoreUntil;

        public void Destroy()
        {
            NetObjectRegistry.Unregister(this);
            if (Net.IsRunning && Net.IsServer) NetObjectRegistry.Server_SendDestroy(syncId);
            if (go != null) Object.Destroy(go);
            go = null;
        }
    }

    // Sits on every registered object; its destruction takes the object off the network.
    public class NetObjectTracker : MonoBehaviour
    {
        public SyncInfo syncInfo;

        void OnDestroy()
        {
            if (syncInfo == null) return;
            SyncInfo si = syncInfo;
            syncInfo = null;
            NetObjectRegistry.Unregister(si);
            if (Net.IsRunning && Net.IsServer) NetObjectRegistry.Server_SendDestroy(si.syncId);
        }
    }

    // An object carrying this is never registered with the network.
    public class KrokoshaScavMultiGameObjectNetworkTracker_FORCEIGNORE : MonoBehaviour { }

    public static class NetObjectRegistry
    {
        public static Dictionary<GameObject, SyncInfo> SyncRegistry = new();
        public static Dictionary<knetid, SyncInfo> NetIdToSyncInfoDict = new();
        static ushort nextSyncId = 1;
        static knetid? incoming;
        static readonly List<SyncInfo> pendingSpawns = new();

        public static bool TryGetSyncInfo(GameObject go, out SyncInfo info)
        {
            info = null;
            return go != null && SyncRegistry.TryGetValue(go, out info) && info != null;
        }

        public static bool TryGetSyncInfo(Item item, ref SyncInfo info)
        {
            if (item == null || !TryGetSyncInfo(item.gameObject, out SyncInfo found)) return false;
            info = found;
            return true;
        }

        public static bool TryGetSyncInfo(knetid id, out SyncInfo info) => NetIdToSyncInfoDict.TryGetValue(id, out info) && info != null;

        // Every new networkable object comes here (items, from Item.Awake). The host numbers it and tells the
        // clients; a client registers only what the host told it to create.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void NewGO(GameObject obj)
        {
            if (!Net.IsRunning || obj == null || SyncRegistry.ContainsKey(obj)) return;
            if (obj.GetComponent<KrokoshaScavMultiGameObjectNetworkTracker_FORCEIGNORE>() != null) return;
            if (Net.IsServer) pendingSpawns.Add(Register(obj, nextSyncId++));
            else if (incoming is knetid id) { incoming = null; Register(obj, id); }
        }

        public static void Server_EnsureItemIsNetworkRegistered(GameObject go)
        {
            if (!Net.IsRunning || !Net.IsServer || go == null || SyncRegistry.ContainsKey(go)) return;
            pendingSpawns.Add(Register(go, nextSyncId++));
        }

        public static void SafeDestroyObject(GameObject go)
        {
            if (go == null) return;
            if (TryGetSyncInfo(go, out SyncInfo si)) si.Destroy();
            else Object.Destroy(go);
        }

        static SyncInfo Register(GameObject go, knetid id)
        {
            var si = new SyncInfo { syncId = id, go = go };
            SyncRegistry[go] = si;
            NetIdToSyncInfoDict[id] = si;
            si.tracker = go.GetComponent<NetObjectTracker>() ?? go.AddComponent<NetObjectTracker>();
            si.tracker.syncInfo = si;
            return si;
        }

        internal static void Unregister(SyncInfo si)
        {
            if (NetIdToSyncInfoDict.TryGetValue(si.syncId, out SyncInfo cur) && cur == si) NetIdToSyncInfoDict.Remove(si.syncId);
            foreach (var kv in SyncRegistry.Where(kv => kv.Value == si).ToList()) SyncRegistry.Remove(kv.Key);
            if (si.tracker != null) si.tracker.syncInfo = null;
        }

        // Sent a frame after creation, once the item knows its id and place.
        internal static void Server_FlushSpawns()
        {
            if (pendingSpawns.Count == 0) return;
            foreach (SyncInfo si in pendingSpawns.ToList())
            {
                Item item = si.go != null ? si.go.GetComponent<Item>() : null;
                if (item == null || string.IsNullOrEmpty(item.id)) continue;
                var w = Net.Writer(Net.Packet.Spawn);
                w.Put(si.syncId.id); w.Put(item.id); w.Put(si.go.transform.position.x); w.Put(si.go.transform.position.y);
                Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
            }
            pendingSpawns.Clear();
        }

        internal static void Server_SendDestroy(knetid id)
        {
            var w = Net.Writer(Net.Packet.Destroy); w.Put(id.id);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
        }

        internal static void Client_Spawn(ushort id, string itemId, Vector2 at)
        {
            if (NetIdToSyncInfoDict.ContainsKey(id)) return;
            incoming = id;
            GameObject go = Utils.Create(itemId, at, 0f);
            if (incoming != null && go != null) { incoming = null; Register(go, id); }
            incoming = null;
        }

        internal static void Client_Destroy(ushort id)
        {
            if (!TryGetSyncInfo(id, out SyncInfo si)) return;
            Unregister(si);
            // Within a round trip the client has already dealt with the object itself.
            if (!si.Ignoring && si.go != null) Object.Destroy(si.go);
            si.go = null;
        }

        internal static void ClearAll()
        {
            foreach (SyncInfo si in NetIdToSyncInfoDict.Values.ToList()) Unregister(si);
            SyncRegistry.Clear(); NetIdToSyncInfoDict.Clear(); pendingSpawns.Clear(); nextSyncId = 1;
        }
    }
}
