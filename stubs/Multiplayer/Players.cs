// Replaces the multiplayer mod (namespace Together): players, their networked bodies, the trader's focus.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiteNetLib;
using UnityEngine;

namespace Together
{
    public class ScavPlayer
    {
        public knetid playerId;
        public string playerName;
        public Body body;
        public bool IsLocal;
        public bool LateJoin;
        public Vector2 pos;
        internal knetid netId;
        bool announced;

        public static event Action<ScavPlayer> OnPlayerJoined;
        public static event Action<ScavPlayer> OnPlayerLeft;
        public static Dictionary<Body, ScavPlayer> BodyToPlayerDict = new();
        internal static readonly Dictionary<knetid, ScavPlayer> ById = new();
        internal static ScavPlayer local;
        static float posTimer;

        public static ScavPlayer[] AllLivingPlayers => ById.Values.Where(p => p.body != null && p.body.alive).ToArray();

        // Stays the same across reconnects: built from the player's name.
        public string GetPersistentId() =>
            string.IsNullOrEmpty(playerName) ? null : new string(playerName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

        public static bool TryGetPlayerAndNetBodyFromClientId(knetid id, out ScavPlayer plr, out NetBody nb)
        {
            nb = null;
            if (!ById.TryGetValue(id, out plr)) return false;
            if (plr.body != null) nb = plr.body.GetComponent<NetBody>();
            return nb != null;
        }

        // A remote player gets a body here at once; the local player's body is the game's own (UpdateLocalBody).
        internal static ScavPlayer Add(knetid id, string name, knetid netId, bool isLocal, bool late)
        {
            var p = new ScavPlayer { playerId = id, playerName = name, netId = netId, IsLocal = isLocal, LateJoin = late };
            ById[id] = p;
            if (isLocal) { local = p; UpdateLocalBody(); }
            else
            {
                Vector3 at = PlayerCamera.main != null && PlayerCamera.main.body != null ? PlayerCamera.main.body.transform.position : Vector3.zero;
                Body b = Body.CreateCharacter(at, true);
                b.gameObject.name = "Player " + name;
                p.SetBody(b);
                p.Joined();
            }
            return p;
        }

        void SetBody(Body b)
        {
            if (!ReferenceEquals(body, null)) BodyToPlayerDict.Remove(body);
            body = b;
            if (b == null) return;
            BodyToPlayerDict[b] = this;
            pos = b.transform.position;
            NetBody.Attach(this, b);
        }

        void Joined()
        {
            if (announced) return;
            announced = true;
            OnPlayerJoined?.Invoke(this);
        }

        internal static void Remove(knetid id)
        {
            if (!ById.TryGetValue(id, out ScavPlayer p)) return;
            OnPlayerLeft?.Invoke(p);
            ById.Remove(id);
            if (local == p) local = null;
            if (p.body == null) return;
            BodyToPlayerDict.Remove(p.body);
            NetBody nb = p.body.GetComponent<NetBody>();
            if (nb != null) { nb.Unlist(); UnityEngine.Object.Destroy(nb); }
            if (!p.IsLocal) UnityEngine.Object.Destroy(p.body.gameObject);
        }

        internal static void ClearAll() { foreach (knetid id in ById.Keys.ToList()) Remove(id); }

        // Follows the game's player body (a new run makes a new one); the netId stays the player's. The new run's scene
        // load took the remote players' bodies with the old scene: each gets a new one beside the player.
        internal static void UpdateLocalBody()
        {
            if (local == null || PlayerCamera.main == null) return;
            Body b = PlayerCamera.main.body;
            if (b == null || b == local.body) return;
            local.SetBody(b);
            local.Joined();
            foreach (ScavPlayer p in ById.Values)
                if (!p.IsLocal && p.body == null)
                {
                    Body rb = Body.CreateCharacter(b.transform.position, true);
                    rb.gameObject.name = "Player " + p.playerName;
                    p.SetBody(rb);
                }
        }

        internal static void SendLocalPosition()
        {
            if (local == null || local.body == null || (posTimer += Time.deltaTime) < 0.1f) return;
            posTimer = 0f;
            local.pos = local.body.transform.position;
            var w = Net.Writer(Net.Packet.Pos); w.Put(local.netId.id); w.Put(local.pos.x); w.Put(local.pos.y);
            if (Net.IsServer) Net.Server_SendToClients(DeliveryMethod.Unreliable, w, ServerMain.AllClientIdsExceptHost);
            else Net.Client_Send(DeliveryMethod.Unreliable, w);
        }

        internal static void ApplyPosition(ushort netId, float x, float y)
        {
            if (!NetBody.NetIdToNetBody.TryGetValue(netId, out NetBody nb) || nb.body == null || nb.plr == null || nb.plr.IsLocal) return;
            nb.plr.pos = new Vector2(x, y);
            nb.body.transform.position = new Vector3(x, y, nb.body.transform.position.z);
        }
    }

    public class NetBody : MonoBehaviour
    {
        public knetid netId;
        public Body body;
        public SyncInfo syncBody;
        public ScavPlayer plr;
        public bool IsPlayer;
        public static Dictionary<knetid, NetBody> NetIdToNetBody = new();
        public static NetBody[] all_instances = new NetBody[0];

        internal static NetBody Attach(ScavPlayer p, Body b)
        {
            if (NetIdToNetBody.TryGetValue(p.netId, out NetBody old) && old != null && old.body != b) { old.Unlist(); Destroy(old); }
            NetBody nb = b.GetComponent<NetBody>() ?? b.gameObject.AddComponent<NetBody>();
            nb.netId = p.netId; nb.body = b; nb.plr = p; nb.IsPlayer = true;
            // The body's sync record: its position travels under the body's netId.
            nb.syncBody = new SyncInfo { syncId = p.netId, go = b.gameObject };
            NetIdToNetBody[p.netId] = nb;
            all_instances = NetIdToNetBody.Values.ToArray();
            return nb;
        }

        internal void Unlist()
        {
            if (NetIdToNetBody.TryGetValue(netId, out NetBody nb) && nb == this) NetIdToNetBody.Remove(netId);
            all_instances = NetIdToNetBody.Values.ToArray();
            syncBody = null;
        }

        void OnDestroy() => Unlist();
    }

    // Put on traders: the player body the trader is facing (the nearest living one within reach).
    public class TrackerTrader : MonoBehaviour
    {
        public Body focused_body;

        void Update()
        {
            focused_body = null;
            float best = 12f;
            foreach (ScavPlayer p in ScavPlayer.AllLivingPlayers)
            {
                float d = Vector2.Distance(p.body.transform.position, transform.position);
                if (d < best) { best = d; focused_body = p.body; }
            }
        }
    }
}
