// Replaces the multiplayer mod (namespace Together): the registry of networked objects (items, buildings).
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
        internal int bornFrame = Time.frameCount;
        internal float sentHealth = float.NaN;
        internal byte[] sentState;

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

    // A building the game creates by id (console spawn, drops, structures) becomes a networked object like an item. A client's
    // own world generation (its structures) makes none: the layer's buildings are the host's.
    [HarmonyLib.HarmonyPatch(typeof(Utils), nameof(Utils.Create), new[] { typeof(string), typeof(Vector2), typeof(float) })]
    static class Utils_Create_MultiplayerPatch
    {
        static void Postfix(GameObject __result)
        {
            if (__result == null || __result.GetComponent<BuildingEntity>() == null) return;
            if (Net.IsRunning && !Net.IsServer && !NetObjectRegistry.spawningFromHost && WorldGeneration.world != null && WorldGeneration.world.generatingWorld)
                Object.Destroy(__result);
            else NetObjectRegistry.NewGO(__result);
        }
    }

    public static class NetObjectRegistry
    {
        public static Dictionary<GameObject, SyncInfo> SyncRegistry = new();
        public static Dictionary<knetid, SyncInfo> NetIdToSyncInfoDict = new();
        static ushort nextSyncId = 1;
        static knetid? incoming;
        internal static bool spawningFromHost;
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

        // The item under that net id, if body b holds it (a player's use or drop is taken only of an item it holds there).
        internal static Item HeldItem(Body b, ushort id) =>
            b != null && TryGetSyncInfo(id, out SyncInfo si) && si.go != null && si.go.GetComponent<Item>() is Item item && b.HoldingItem(item) ? item : null;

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

        // Sent at the end of the frame after creation, once the object knows its id, place and lock code: an item by its item
        // id, a building by its spawn id; the client creates it by that id. A message about an object never goes ahead of the
        // object (all = true sends every new one at once; one not yet through its first frame is sent again after it).
        internal static void Server_FlushSpawns(bool all = false)
        {
            if (pendingSpawns.Count == 0) return;
            foreach (SyncInfo si in pendingSpawns.Where(s => all || s.bornFrame < Time.frameCount).ToList())
            {
                if (si.bornFrame < Time.frameCount) pendingSpawns.Remove(si);
                if (SpawnWriter(si) is LiteNetLib.Utils.NetDataWriter w) Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
            }
        }

        static LiteNetLib.Utils.NetDataWriter SpawnWriter(SyncInfo si)
        {
            if (si.go == null) return null;
            BuildingEntity be = si.go.GetComponent<BuildingEntity>();
            string id = si.go.GetComponent<Item>()?.id ?? (be == null ? null : string.IsNullOrEmpty(be.id) ? si.go.name : be.id);
            if (string.IsNullOrEmpty(id)) return null;
            var w = Net.Writer(Net.Packet.Spawn);
            w.Put(si.syncId.id); w.Put(id); w.Put(si.go.transform.position.x); w.Put(si.go.transform.position.y);
            // A lock's code is the host's: the client's copy opens with the same one.
            Openable lck = si.go.GetComponent<Openable>();
            w.Put(lck != null ? HarmonyLib.Traverse.Create(lck).Field<string>("code").Value ?? "" : "");
            return w;
        }

        // A joiner gets every object already on the network (those not still waiting for their first send); an item in a
        // player's hands goes into that body's hands there, as that player's pick-up does.
        internal static void Server_SendAllTo(knetid client)
        {
            foreach (SyncInfo si in NetIdToSyncInfoDict.Values.Where(s => !pendingSpawns.Contains(s)).ToList())
            {
                si.sentHealth = float.NaN; si.sentState = null;   // its health and state follow with the next pass
                if (SpawnWriter(si) is LiteNetLib.Utils.NetDataWriter w) Net.Server_SendTo(DeliveryMethod.ReliableOrdered, w, client);
                if (Body_PickUpItem_MultiplayerPatch.HeldWriter(si) is LiteNetLib.Utils.NetDataWriter h) Net.Server_SendTo(DeliveryMethod.ReliableOrdered, h, client);
            }
        }

        internal static void Server_SendDestroy(knetid id)
        {
            var w = Net.Writer(Net.Packet.Destroy); w.Put(id.id);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
        }

        internal static void Client_Spawn(ushort id, string itemId, Vector2 at, string code)
        {
            if (TryGetSyncInfo(id, out SyncInfo known)) { SetCode(known.go, code); return; }
            // An item takes the id in its Awake; a building (which may make items as it is set up) takes it once made.
            incoming = Item.GetItem(itemId) != null ? id : null;
            spawningFromHost = true;
            GameObject go;
            try { go = Utils.Create(itemId, at, 0f) ?? WorldGeneration_DistributeEntities_MultiplayerPatch.Client_Generate(itemId, at); }
            finally { spawningFromHost = false; }
            if (go != null && !SyncRegistry.ContainsKey(go)) Register(go, id);
            incoming = null;
            SetCode(go, code);
        }

        static void SetCode(GameObject go, string code)
        {
            if (code != "" && go != null && go.GetComponent<Openable>() is Openable lck) HarmonyLib.Traverse.Create(lck).Field<string>("code").Value = code;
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

    // An item's condition and contents (liquids, battery) are the host's: sent when they changed, written on the clients' copies.
    // A client's own use of a container that the host hears of no other way (the game's syringe use, Inject) is written on the
    // host's copy and goes out from there.
    [HarmonyLib.HarmonyPatch(typeof(WaterContainerItem), nameof(WaterContainerItem.Inject))]
    static class WaterContainerItem_Inject_MultiplayerPatch
    {
        static void Postfix(WaterContainerItem __instance)
        {
            if (Net.IsRunning && !Net.IsServer && NetObjectRegistry.TryGetSyncInfo(__instance.gameObject, out SyncInfo si) && si.go.GetComponent<Item>() is Item item)
                Net.Client_Send(DeliveryMethod.ReliableOrdered, ItemStateSync.Write(si, item));
        }
    }

    static class ItemStateSync
    {
        internal static LiteNetLib.Utils.NetDataWriter Write(SyncInfo si, Item item)
        {
            var w = Net.Writer(Net.Packet.ItemState);
            w.Put(si.syncId.id); w.Put(item.condition);
            List<LiquidStack> liquids = item.GetComponent<WaterContainerItem>()?.stack ?? new List<LiquidStack>();
            w.Put(liquids.Count);
            foreach (LiquidStack s in liquids) { w.Put(s.liquidId); w.Put(s.amount); }
            BatteryItem bat = item.GetComponent<BatteryItem>();
            w.Put(bat != null ? bat.batteryType ?? "" : ""); w.Put(bat != null ? bat.maxCharge : 0f);
            return w;
        }

        internal static void Server_Send()
        {
            foreach (SyncInfo si in NetObjectRegistry.NetIdToSyncInfoDict.Values.Where(s => s.bornFrame < Time.frameCount))
            {
                Item item = si.go != null ? si.go.GetComponent<Item>() : null;
                if (item == null) continue;
                var w = Write(si, item);
                byte[] state = w.CopyData();
                if (si.sentState != null && state.SequenceEqual(si.sentState)) continue;
                si.sentState = state;
                Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
            }
        }

        // From a client (from), only an item that player's body holds on the host is taken.
        internal static void Receive(LiteNetLib.Utils.NetDataReader r, ScavPlayer from = null)
        {
            NetObjectRegistry.TryGetSyncInfo(r.GetUShort(), out SyncInfo si);
            float condition = r.GetFloat();
            var liquids = new List<LiquidStack>();
            for (int n = r.GetInt(); n > 0; n--) liquids.Add(new LiquidStack { liquidId = r.GetString(), amount = r.GetFloat() });
            string batteryType = r.GetString(); float maxCharge = r.GetFloat();
            Item item = si?.go != null ? si.go.GetComponent<Item>() : null;
            if (item == null || si.Ignoring || from != null && (from.body == null || !from.body.HoldingItem(item))) return;
            if (item.GetComponent<WaterContainerItem>() is WaterContainerItem c) c.stack = liquids;
            if (item.GetComponent<BatteryItem>() is BatteryItem bat) { bat.batteryType = batteryType; bat.maxCharge = maxCharge; }
            item.condition = condition;
        }
    }

    // The host's own pick-up goes to the clients, and one it makes for another player's body (the item it spawned for that
    // player's eject) to that player: the item lands in that body's hands there. A client's own pick-up is told to the host,
    // whose copy goes into that player's hands there; it is not sent back to him.
    [HarmonyLib.HarmonyPatch(typeof(Body), nameof(Body.PickUpItem))]
    static class Body_PickUpItem_MultiplayerPatch
    {
        static ScavPlayer relaying;   // on the host: the client whose own pick-up is applied

        static void Postfix(Body __instance, Item item, int slot)
        {
            if (!Net.IsRunning || item == null || __instance.GetItem(slot) != item || !NetObjectRegistry.TryGetSyncInfo(item.gameObject, out SyncInfo si)) return;
            if (!Net.IsServer) { if (__instance == ScavPlayer.local?.body) Net.Client_Send(DeliveryMethod.ReliableOrdered, Writer(si, slot)); return; }
            if (!ScavPlayer.BodyToPlayerDict.TryGetValue(__instance, out ScavPlayer p) || p == relaying) return;
            var w = Writer(si, slot, p);
            NetObjectRegistry.Server_FlushSpawns(true);   // the item goes out ahead of its pick-up
            if (p.IsLocal) Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
            else Net.Server_SendTo(DeliveryMethod.ReliableOrdered, w, p.playerId);
        }

        // The pick-up message: from the host with the player whose body holds the item, from a client without (his own).
        static LiteNetLib.Utils.NetDataWriter Writer(SyncInfo si, int slot, ScavPlayer holder = null)
        {
            var w = Net.Writer(Net.Packet.PickUp); w.Put(si.syncId.id); w.Put(slot);
            if (holder != null) w.Put(holder.netId.id);
            return w;
        }

        // On the host: the pick-up that puts the object where a player's body holds it, if one does.
        internal static LiteNetLib.Utils.NetDataWriter HeldWriter(SyncInfo si)
        {
            Body b = si.go != null ? si.go.GetComponentInParent<Body>() : null;
            if (b == null || !ScavPlayer.BodyToPlayerDict.TryGetValue(b, out ScavPlayer p)) return null;
            for (int slot = 0; slot < b.slots.Length; slot++)
                if (b.GetItem(slot) is Item held && held.gameObject == si.go) return Writer(si, slot, p);
            return null;
        }

        // On the host: the client's body there (from); on a client: the body the host names.
        internal static void Receive(ushort id, int slot, Body b, ScavPlayer from = null)
        {
            // Only an item lying in the world is picked up (one already in hands, these or another's, stays there).
            if (b == null || !NetObjectRegistry.TryGetSyncInfo(id, out SyncInfo si) || si.go == null || si.go.GetComponent<Item>() is not Item item || item.transform.parent != null) return;
            relaying = from;
            try { if (b.GetItem(slot) == null) b.PickUpItem(item, slot, true); else b.AutoPickUpItem(item); }
            finally { relaying = null; }
        }
    }

    // A client's own drop is told to the host, the host's own to the clients: the copy there leaves that player's hands and lies
    // where it was dropped.
    [HarmonyLib.HarmonyPatch(typeof(Body), nameof(Body.DropItem), new[] { typeof(int) })]
    static class Body_DropItem_MultiplayerPatch
    {
        static void Prefix(Body __instance, int slot, out Item __state) => __state = __instance.GetItem(slot);

        static void Postfix(Body __instance, Item __state)
        {
            if (!Net.IsRunning || __state == null || __instance != ScavPlayer.local?.body || __instance.HoldingItem(__state)
                || !NetObjectRegistry.TryGetSyncInfo(__state.gameObject, out SyncInfo si)) return;
            var w = Net.Writer(Net.Packet.Drop); w.Put(si.syncId.id); w.Put(__state.transform.position.x); w.Put(__state.transform.position.y);
            if (Net.IsServer) Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
            else Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
        }

        // On the host: the client's body there (from); on a client: the host's.
        internal static void Receive(Body b, ushort id, float x, float y)
        {
            if (NetObjectRegistry.HeldItem(b, id) is not Item item) return;
            b.DropItem(item);
            item.transform.position = new Vector3(x, y, item.transform.position.z);
        }
    }
}
