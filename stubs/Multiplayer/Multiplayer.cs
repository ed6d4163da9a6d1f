// Replaces the multiplayer mod (GUID CasualtiesMP, namespace Together): plug-in class, start calls, named messages.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    [BepInPlugin("CasualtiesMP", "Together", "1.0.0")]
    public class Multiplayer : BaseUnityPlugin
    {
        static readonly Dictionary<string, Action<ScavPlayer, NetDataReader>> serverReceivers = new();
        static readonly Dictionary<string, Action<NetDataReader>> clientReceivers = new();
        float slowTimer;

        void Awake()
        {
            DontDestroyOnLoad(gameObject);
            var harmony = new Harmony("CasualtiesMP");
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(Multiplayer).Assembly))
                try { harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Debug.LogError("[Together] patch " + t.Name + " failed: " + e.Message); }
            gameObject.AddComponent<MinigameMPManager>();
        }

        // Host-facing start calls: both bind/connect on 127.0.0.1 only. The player can switch the mod off in its settings.
        static bool Disabled => PlayerPrefs.GetInt("CasualtiesMP_FORCE_DISABLE_MP_MOD", 0) != 0;
        public static void StartServer(int port, string name = "host") { if (!Disabled) Net.StartServer(port, name); }
        public static void StartClient(string name, int port) { if (!Disabled) Net.StartClient(name, port); }
        public static void Stop() => Net.Stop();

        void Update()
        {
            Net.Poll();
            if (!Net.IsRunning) return;
            Net.FinishLoading();
            ScavPlayer.UpdateLocalBody();
            ScavPlayer.SendLocalPosition();
            slowTimer += Time.deltaTime;
            if (slowTimer < 1f) return;
            slowTimer = 0f;
            foreach (TraderScript t in FindObjectsOfType<TraderScript>())
                if (t.GetComponent<TrackerTrader>() == null) t.gameObject.AddComponent<TrackerTrader>();
            if (!Net.IsServer) { MedicalSync.Client_SendOwn(); return; }
            foreach (NetBody nb in NetBody.all_instances) MedicalSync.Server_QueueSendCharacterHealth(nb, false);
            foreach (CorpseScript c in FindObjectsOfType<CorpseScript>()) CorpseScriptMultiplayerRewrite.SlowUpdate(c);
            MedicalSync.Server_Flush();
            BuildingHealthSync.Server_Send();
            ItemStateSync.Server_Send();
        }

        // New objects go out once the frame's scripts have set them up. The engine stand-in has no GUI pass, so the HUD is built here.
        void LateUpdate()
        {
            if (!Net.IsRunning) return;
            if (Net.IsServer) NetObjectRegistry.Server_FlushSpawns();
            hudLines.Clear();   // each frame's GUI pass starts blank
            _GUI_RenderMainGUI();
        }

        void OnDestroy() => Net.Stop();

        // The mod's HUD: the player list. No rendering here; it builds the lines the HUD would draw.
        internal static List<string> hudLines = new();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void _GUI_RenderMainGUI()
        {
            hudLines.Add((Net.IsServer ? "Hosting" : "Connected") + " - players: " + ScavPlayer.ById.Count);
            foreach (ScavPlayer p in ScavPlayer.ById.Values.OrderBy(p => p.playerId.id)) hudLines.Add(p.playerName + (p.IsLocal ? " (you)" : ""));
        }

        // Named messages: the writer starts with the packet kind and the name; the bridge appends its payload.
        public static NetDataWriter CreateNamedWriter(string name)
        {
            var w = new NetDataWriter();
            w.Put((byte)Net.Packet.Named);
            w.Put(name);
            return w;
        }

        public static void RegisterCustomServerReceiver(string name, Action<ScavPlayer, NetDataReader> handler) => serverReceivers[name] = handler;
        public static void RegisterCustomClientReceiver(string name, Action<NetDataReader> handler) => clientReceivers[name] = handler;

        internal static void DispatchNamed(NetDataReader r, ScavPlayer sender, bool toServer)
        {
            string name = r.GetString();
            if (toServer && serverReceivers.TryGetValue(name, out var sh)) sh(sender, r);
            else if (!toServer && clientReceivers.TryGetValue(name, out var ch)) ch(r);
            else Debug.LogWarning("[Together] no receiver for '" + name + "'");
        }
    }
}
