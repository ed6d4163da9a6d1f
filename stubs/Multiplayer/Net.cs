// Replaces the multiplayer mod (namespace Together): the LiteNetLib transport on 127.0.0.1, client ids, server helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    public readonly struct knetid : IEquatable<knetid>
    {
        public readonly ushort id;
        public knetid(ushort id) => this.id = id;
        public static implicit operator knetid(ushort v) => new knetid(v);
        public static explicit operator ushort(knetid k) => k.id;
        public static bool operator ==(knetid a, knetid b) => a.id == b.id;
        public static bool operator !=(knetid a, knetid b) => a.id != b.id;
        public bool Equals(knetid o) => id == o.id;
        public override bool Equals(object o) => o is knetid k && k.id == id;
        public override int GetHashCode() => id;
        public override string ToString() => id.ToString();
    }

    public static class Net
    {
        public static bool IsRunning;
        public static bool IsServer;
        internal enum Packet : byte { Named, Welcome, Joined, Left, Pos, Spawn, Destroy, Talk, Sound, Health, WoundItem, BuildingHealth, NewRun, Attack, UseItem, SelfHarm, ItemState, PickUp, Drop }
        const string Key = "CasualtiesMP";
        internal static readonly knetid HostId = (ushort)0;
        static NetManager manager;
        static NetPeer serverPeer;
        static readonly Dictionary<knetid, NetPeer> peers = new();
        static readonly Dictionary<int, ScavPlayer> byPeer = new();
        static readonly Dictionary<int, string> pendingNames = new();
        static ushort nextNetId = 1;
        static string clientName;
        // A joining client loads the host's world for a second; the players already there show once it has loaded, and the
        // host's pick-ups and drops meanwhile (which name their bodies) are applied then.
        static List<(ushort id, string name, ushort netId)> loading;
        static float loadedAt;
        static readonly List<Action> afterLoading = new();
        // The menu a new run from the host starts from, and the host's messages that wait for that run.
        static PreRunScript newRunMenu;
        static readonly List<NetPacketReader> held = new();

        internal static void StartServer(int port, string name)
        {
            Stop();
            Setup();
            IsServer = true;
            IsRunning = manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port);
            if (!IsRunning) { Debug.LogError("[Together] could not bind 127.0.0.1:" + port); return; }
            ScavPlayer.Add(HostId, name, nextNetId++, true, false);
            WorldGeneration_DistributeEntities_MultiplayerPatch.Server_RegisterWorld();
            Debug.Log("[Together] server listening on 127.0.0.1:" + port);
        }

        internal static void StartClient(string name, int port)
        {
            Stop();
            Setup();
            clientName = name;
            manager.Start();
            var w = new NetDataWriter();
            w.Put(Key); w.Put(name);
            serverPeer = manager.Connect("127.0.0.1", port, w);
            Debug.Log("[Together] connecting to 127.0.0.1:" + port + " as " + name);
        }

        internal static void Stop()
        {
            if (manager == null) return;
            manager.Stop();
            manager = null; serverPeer = null;
            ScavPlayer.ClearAll();
            NetObjectRegistry.ClearAll();
            peers.Clear(); byPeer.Clear(); pendingNames.Clear(); ServerMain.AllClientIdsExceptHost.Clear();
            IsRunning = IsServer = false; nextNetId = 1; loading = null; afterLoading.Clear();
        }

        internal static void FinishLoading()
        {
            if (loading == null || Time.realtimeSinceStartup < loadedAt) return;
            foreach (var (id, name, netId) in loading) ScavPlayer.Add(id, name, netId, false, false);
            Debug.Log("[Together] the host's world is loaded: " + loading.Count + " other player(s) here");
            loading = null;
            foreach (Action a in afterLoading) a();
            afterLoading.Clear();
        }

        static void AfterLoading(Action a) { if (loading == null) a(); else afterLoading.Add(a); }

        static void Setup()
        {
            var l = new EventBasedNetListener();
            manager = new NetManager(l) { IPv6Enabled = false, AutoRecycle = false };
            l.ConnectionRequestEvent += req =>
            {
                if (!IsServer || req.Data.GetString() != Key) { req.Reject(); return; }
                string name = req.Data.GetString();
                pendingNames[req.Accept().Id] = name;
            };
            l.PeerConnectedEvent += peer => { if (IsServer) ServerAddPeer(peer); else IsRunning = true; };
            l.PeerDisconnectedEvent += (peer, info) =>
            {
                if (!IsServer) { Debug.Log("[Together] disconnected: " + info.Reason); Stop(); return; }
                if (!byPeer.TryGetValue(peer.Id, out ScavPlayer p)) return;
                byPeer.Remove(peer.Id); peers.Remove(p.playerId); ServerMain.AllClientIdsExceptHost.Remove(p.playerId);
                ScavPlayer.Remove(p.playerId);
                var w = Writer(Packet.Left); w.Put(p.playerId.id);
                Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
            };
            l.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                if (!IsServer && newRunMenu != null) { held.Add(reader); return; }   // read once this player's new run has started
                Receive(peer, reader);
            };
        }

        static void Receive(NetPeer peer, NetPacketReader reader)
        {
            try { if (IsServer) { if (byPeer.TryGetValue(peer.Id, out ScavPlayer p)) ServerReceive(p, reader); } else ClientReceive(reader); }
            catch (Exception e) { Debug.LogError("[Together] receive failed: " + e); }
            finally { reader.Recycle(); }
        }

        internal static void Poll()
        {
            // The new menu has started (at this frame's start): its start button starts the run. The host's messages held meanwhile are
            // read at the next frame's Poll, once the new run has had a frame (the plug-in's panel is built on its canvas in an Update),
            // as in the game a new scene's objects run their first frame before anything reaches them.
            if (newRunMenu != null) { newRunMenu.StartRun(); newRunMenu = null; return; }
            while (newRunMenu == null && held.Count > 0) { NetPacketReader r = held[0]; held.RemoveAt(0); Receive(null, r); }
            manager?.PollEvents();
        }

        static void ServerAddPeer(NetPeer peer)
        {
            knetid id = (ushort)(peer.Id + 1);
            pendingNames.Remove(peer.Id, out string name);
            peers[id] = peer;
            // The joiner learns its own ids and every player already here, then the others learn of it.
            var w = Writer(Packet.Welcome);
            ushort netId = nextNetId++;
            w.Put(id.id); w.Put(netId); w.Put((ushort)ScavPlayer.ById.Count);
            foreach (ScavPlayer p in ScavPlayer.ById.Values) { w.Put(p.playerId.id); w.Put(p.playerName); w.Put(p.netId.id); }
            peer.Send(w, DeliveryMethod.ReliableOrdered);
            var j = Writer(Packet.Joined);
            j.Put(id.id); j.Put(name ?? "player"); j.Put(netId);
            Server_SendToClients(DeliveryMethod.ReliableOrdered, j, ServerMain.AllClientIdsExceptHost);
            ServerMain.AllClientIdsExceptHost.Add(id);
            byPeer[peer.Id] = ScavPlayer.Add(id, name ?? "player", netId, false, true);
            NetObjectRegistry.Server_SendAllTo(id);
            Debug.Log("[Together] " + name + " joined as client " + id);
        }

        static void ServerReceive(ScavPlayer from, NetDataReader r)
        {
            switch ((Packet)r.GetByte())
            {
                case Packet.Named: Multiplayer.DispatchNamed(r, from, true); break;
                case Packet.Pos:
                    ushort netId = r.GetUShort(); float x = r.GetFloat(), y = r.GetFloat();
                    ScavPlayer.ApplyPosition(netId, x, y);
                    var w = Writer(Packet.Pos); w.Put(netId); w.Put(x); w.Put(y);
                    Server_SendToClients(DeliveryMethod.Unreliable, w, ServerMain.GetListOfClientIdsExceptThis(from.playerId));
                    break;
                case Packet.Talk:
                    if (NetBody.NetIdToNetBody.TryGetValue(r.GetUShort(), out NetBody nb))
                    { string line = r.GetString(); ServerMain.ForceTalkerSayAndAnnounce(ref nb, ref line, null); }
                    break;
                case Packet.Health: MedicalSync.Server_ReceiveOwn(from, r); break;
                case Packet.WoundItem: PlayerCamera_ApplyWoundItem_MultiplayerPatch.Server_Receive(from, r); break;
                case Packet.Attack: Body_Attack_MultiplayerPatch.Server_Receive(from, r); break;
                case Packet.UseItem: Body_UseItem_MultiplayerPatch.Server_Receive(from, r); break;
                case Packet.SelfHarm: SelfHarmer_AttemptHarm_MultiplayerPatch.Server_Receive(from); break;
                case Packet.BuildingHealth: BuildingHealthSync.Server_Receive(r.GetUShort(), r.GetFloat()); break;
                case Packet.ItemState: ItemStateSync.Receive(r, from); break;
                case Packet.PickUp: Body_PickUpItem_MultiplayerPatch.Receive(r.GetUShort(), r.GetInt(), from.body, from); break;
                case Packet.Drop: Body_DropItem_MultiplayerPatch.Receive(from.body, r.GetUShort(), r.GetFloat(), r.GetFloat()); break;
            }
        }

        static void ClientReceive(NetDataReader r)
        {
            switch ((Packet)r.GetByte())
            {
                case Packet.Named: Multiplayer.DispatchNamed(r, null, false); break;
                case Packet.Welcome:
                    knetid me = r.GetUShort(); knetid myNet = r.GetUShort();
                    int n = r.GetUShort();
                    loading = new List<(ushort, string, ushort)>();
                    for (int i = 0; i < n; i++) loading.Add((r.GetUShort(), r.GetString(), r.GetUShort()));
                    loadedAt = Time.realtimeSinceStartup + 1f;
                    ScavPlayer.Add(me, clientName, myNet, true, true);
                    WorldGeneration_DistributeEntities_MultiplayerPatch.Client_DropOwnWorld();
                    Debug.Log("[Together] joined as client " + me + " with " + n + " other player(s)");
                    break;
                case Packet.Joined: ScavPlayer.Add(r.GetUShort(), r.GetString(), r.GetUShort(), false, true); break;
                case Packet.Left: ushort left = r.GetUShort(); loading?.RemoveAll(p => p.id == left); ScavPlayer.Remove(left); break;
                case Packet.Pos: ScavPlayer.ApplyPosition(r.GetUShort(), r.GetFloat(), r.GetFloat()); break;
                case Packet.Spawn: NetObjectRegistry.Client_Spawn(r.GetUShort(), r.GetString(), new Vector2(r.GetFloat(), r.GetFloat()), r.GetString()); break;
                case Packet.Destroy: NetObjectRegistry.Client_Destroy(r.GetUShort()); break;
                case Packet.Talk:
                    if (NetBody.NetIdToNetBody.TryGetValue(r.GetUShort(), out NetBody nb) && nb.body != null && nb.body.talker != null)
                        Talker_Talk_MultiplayerPatch.SayQuietly(nb.body.talker, r.GetString(), null);
                    break;
                case Packet.Sound: Debug.Log("[Together] sound '" + r.GetString() + "' at " + new Vector2(r.GetFloat(), r.GetFloat())); break;
                case Packet.Health: MedicalSync.Client_Receive(r); break;
                // The host started a new run: this player starts one too, as the game starts every run, from a new main menu (the
                // old scene goes), with that menu's settings once it has started (Poll).
                case Packet.NewRun:
                    Debug.Log("[Together] the host started a new run");
                    if (ReferenceEquals(PreRunScript.instance, null)) break;
                    UnityEngine.Object.Destroy(PreRunScript.instance.gameObject);
                    UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
                    newRunMenu = new GameObject("MainMenu").AddComponent<PreRunScript>();
                    break;
                case Packet.BuildingHealth: BuildingHealthSync.Client_Receive(r.GetUShort(), r.GetFloat()); break;
                case Packet.ItemState: ItemStateSync.Receive(r); break;
                case Packet.PickUp:
                    var (item, slot, by) = (r.GetUShort(), r.GetInt(), r.GetUShort());
                    AfterLoading(() => Body_PickUpItem_MultiplayerPatch.Receive(item, slot, NetBody.NetIdToNetBody.TryGetValue(by, out NetBody holder) ? holder.body : null));
                    break;
                case Packet.Drop:
                    var (dropped, x, y) = (r.GetUShort(), r.GetFloat(), r.GetFloat());
                    AfterLoading(() => Body_DropItem_MultiplayerPatch.Receive(ScavPlayer.ById.TryGetValue(HostId, out ScavPlayer host) ? host.body : null, dropped, x, y));
                    break;
            }
        }

        internal static NetDataWriter Writer(Packet kind) { var w = new NetDataWriter(); w.Put((byte)kind); return w; }

        // The host is a player too: a message the host sends to itself is handled at once, as the other side would.
        static void Loopback(NetDataWriter w, bool toServer)
        {
            var r = new NetDataReader(w.CopyData());
            if (toServer) ServerReceive(ScavPlayer.local, r); else ClientReceive(r);
        }

        public static void Client_Send(in DeliveryMethod method, in NetDataWriter writer)
        {
            if (!IsRunning || writer == null) return;
            if (IsServer) Loopback(writer, true);
            else serverPeer?.Send(writer, method);
        }

        public static void Server_SendTo(in DeliveryMethod method, in NetDataWriter writer, in knetid client)
        {
            if (!IsRunning || !IsServer || writer == null) return;
            if (client == HostId) Loopback(writer, false);
            else if (peers.TryGetValue(client, out NetPeer p)) p.Send(writer, method);
        }

        public static void Server_SendToClients(in DeliveryMethod method, in NetDataWriter writer, in List<knetid> clients) =>
            Server_SendToClients(method, writer, (IEnumerable<knetid>)clients);

        public static void Server_SendToClients(in DeliveryMethod method, in NetDataWriter writer, in IEnumerable<knetid> clients)
        {
            if (clients == null) return;
            if (IsServer && writer != null && writer.Length > 0 && writer.Data[0] == (byte)Packet.Named) NetObjectRegistry.Server_FlushSpawns(true);
            foreach (knetid c in clients.ToList()) Server_SendTo(method, writer, c);
        }
    }

    public static class ServerMain
    {
        public static List<knetid> AllClientIdsExceptHost = new();

        public static List<knetid> GetListOfClientIdsExceptThis(knetid id) => AllClientIdsExceptHost.Where(c => c != id).ToList();

        // The body says the line here and on every client.
        public static bool ForceTalkerSayAndAnnounce(ref NetBody nb, ref string line, Limb limb)
        {
            if (nb == null || nb.body == null || nb.body.talker == null || string.IsNullOrEmpty(line)) return false;
            Talker_Talk_MultiplayerPatch.SayQuietly(nb.body.talker, line, limb);
            if (!Net.IsServer) return true;
            var w = Net.Writer(Net.Packet.Talk); w.Put(nb.netId.id); w.Put(line);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, AllClientIdsExceptHost);
            return true;
        }

        public static void Server_AnnounceSound(Vector2 pos, string sound, List<knetid> to)
        {
            var w = Net.Writer(Net.Packet.Sound); w.Put(sound ?? ""); w.Put(pos.x); w.Put(pos.y);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, to);
        }
    }

    public static class Con
    {
        // Cheats (console spawning and the like) are the host's alone while a session runs.
        public static bool CanCheat() => !Net.IsRunning || Net.IsServer;
    }
}
