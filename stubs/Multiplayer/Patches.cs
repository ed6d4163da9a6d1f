// Replaces the multiplayer mod (namespace Together): its hooks into the game (Harmony patches) and the sync they drive.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    static class LimbChecks
    {
        public static bool HasProsthetic(this Limb limb) => limb != null && limb.prostheticInfo.hasProsthetic;
    }

    // New items become networked objects.
    [HarmonyPatch(typeof(Item), "Awake")]
    static class Item_Awake_MultiplayerPatch
    {
        static void Postfix(Item __instance) => NetObjectRegistry.NewGO(__instance.gameObject);
    }

    // A new run on the host takes every player into a new run; told before the host's new world is made.
    // The run's new player body is networked as soon as the run has made it.
    [HarmonyPatch(typeof(PreRunScript), nameof(PreRunScript.StartRun))]
    static class PreRunScript_StartRun_MultiplayerPatch
    {
        static void Prefix()
        {
            if (Net.IsRunning && Net.IsServer) Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, Net.Writer(Net.Packet.NewRun), ServerMain.AllClientIdsExceptHost);
        }

        static void Postfix() { if (Net.IsRunning) ScavPlayer.UpdateLocalBody(); }
    }

    // Using an item on a limb: checked here, applied by the host on its copy of the limb too.
    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.ApplyWoundItem))]
    public static class PlayerCamera_ApplyWoundItem_MultiplayerPatch
    {
        public static Body last_wounditem_user;
        static bool forcing;

        [HarmonyPriority(Priority.Last)]
        static bool Prefix(PlayerCamera __instance, Item item, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            if (!Net.IsRunning || forcing) return true;
            Limb limb = __instance.selectedLimb;
            last_wounditem_user = __instance.body;
            if (!DoApplyWoundItemChecks(__instance.body, limb, item)) return false;
            if (Net.IsServer) return true;
            NetBody nb = limb.body != null ? limb.body.GetComponent<NetBody>() : null;
            if (nb != null && NetObjectRegistry.TryGetSyncInfo(item.gameObject, out SyncInfo si))
            {
                var w = Net.Writer(Net.Packet.WoundItem);
                w.Put(nb.netId.id); w.Put(System.Array.IndexOf(limb.body.limbs, limb)); w.Put(si.syncId.id);
                Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DoApplyWoundItemChecks(Body healer, Limb limb, Item item)
        {
            if (healer == null || limb == null || item == null) return false;
            if (ItemSync.TooSpentToUse(item)) return false;
            // A prosthetic limb takes no wound items.
            if (limb.HasProsthetic()) return false;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ForceApplyWoundItem(Body healer, Limb limb, Item item)
        {
            PlayerCamera cam = PlayerCamera.main;
            if (cam == null || limb == null || item == null) return;
            last_wounditem_user = healer;
            Limb prev = cam.selectedLimb;
            forcing = true;
            try { cam.selectedLimb = limb; cam.ApplyWoundItem(item); }
            finally { forcing = false; cam.selectedLimb = prev; }
        }

        internal static void Server_Receive(ScavPlayer from, NetDataReader r)
        {
            ushort netId = r.GetUShort(); int limbIdx = r.GetInt(); ushort itemId = r.GetUShort();
            if (!NetBody.NetIdToNetBody.TryGetValue(netId, out NetBody nb) || nb.body == null || limbIdx < 0 || limbIdx >= nb.body.limbs.Length) return;
            if (NetObjectRegistry.HeldItem(from.body, itemId) is not Item item) return;
            Limb limb = nb.body.limbs[limbIdx];
            if (DoApplyWoundItemChecks(from.body, limb, item)) ForceApplyWoundItem(from.body, limb, item);
        }
    }

    // Using a held item: done here, and by the host on its copy of the player's body and of the item too.
    [HarmonyPatch(typeof(Body), nameof(Body.UseItem))]
    public static class Body_UseItem_MultiplayerPatch
    {
        internal static void Prefix(Body __instance, Item item, bool __runOriginal)
        {
            if (!__runOriginal || !Net.IsRunning || Net.IsServer || item == null || __instance != PlayerCamera.main?.body) return;
            if (!NetObjectRegistry.TryGetSyncInfo(item.gameObject, out SyncInfo si)) return;
            var w = Net.Writer(Net.Packet.UseItem);
            w.Put(si.syncId.id);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
        }

        internal static void Server_Receive(ScavPlayer from, NetDataReader r)
        {
            if (NetObjectRegistry.HeldItem(from.body, r.GetUShort()) is Item item) from.body.UseItem(item);
        }
    }

    // Using the held item by left click (the game's own way into it, not through UseItem) is sent the same way.
    [HarmonyPatch(typeof(Body), nameof(Body.UseItemInHand))]
    static class Body_UseItemInHand_MultiplayerPatch
    {
        static void Prefix(Body __instance, bool __runOriginal) => Body_UseItem_MultiplayerPatch.Prefix(__instance, __instance.GetItem(__instance.handSlot), __runOriginal);
    }

    public static class ItemSync
    {
        // A used-up item (condition 0) does nothing more; a battery-powered one only has an empty charge, it still fits.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TooSpentToUse(Item item) => item != null && item.condition <= 0f && item.GetComponent<BatteryItem>() == null;
    }

    // Prosthetics travel as one byte per limb.
    public static class FullgameWorldCompat
    {
        static readonly string[] kinds = { null, "peglimb", "steelprosthesis", "peo" };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte EncodeProsthetic(Limb limb)
        {
            if (!limb.HasProsthetic()) return 0;
            int k = System.Array.IndexOf(kinds, limb.prostheticInfo.itemId);
            return k > 0 ? (byte)k : (byte)255;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyProstheticKind(Limb limb, byte kind)
        {
            if (kind == 0) { limb.prostheticInfo = new Limb.ProstheticInfo(); return; }
            limb.prostheticInfo = kind == 1 ? Item.PegLimbInfo()
                : new Limb.ProstheticInfo { hasProsthetic = true, itemId = kind < kinds.Length ? kinds[kind] : null, maxHoles = 15 };
        }
    }

    public class CharacterLimbHealthState
    {
        public float muscleHealth, skinHealth, pain;
        public bool dismembered;
        public byte prosthetic;

        public static CharacterLimbHealthState Of(Limb l) => new CharacterLimbHealthState
        { muscleHealth = l.muscleHealth, skinHealth = l.skinHealth, pain = l.pain, dismembered = l.dismembered, prosthetic = FullgameWorldCompat.EncodeProsthetic(l) };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(Limb limb)
        {
            if (limb == null) return;
            if (dismembered && !limb.dismembered) limb.Dismember();
            limb.muscleHealth = muscleHealth;
            limb.skinHealth = skinHealth;
            limb.pain = pain;
            FullgameWorldCompat.ApplyProstheticKind(limb, prosthetic);
        }
    }

    // The body's own state beside its limbs (what its owner's screen shows of it): travels with them and is saved with them.
    public class CharacterBodyState
    {
        public float brain, blood, mood, sickness, trauma, temperature, expINT;
        public int INT;

        public static CharacterBodyState Of(Body b) => new CharacterBodyState
        {
            brain = b.brainHealth, blood = b.bloodVolume, mood = b.happiness, sickness = b.sicknessAmount, trauma = b.traumaAmount,
            temperature = b.temperature, INT = b.skills.INT, expINT = b.skills.expINT,
        };

        public void Apply(Body b)
        {
            b.brainHealth = brain; b.bloodVolume = blood; b.happiness = mood; b.sicknessAmount = sickness; b.traumaAmount = trauma;
            b.temperature = temperature; b.skills.INT = INT; b.skills.expINT = expINT; b.skills.UpdateExpBoundaries();
        }
    }

    // The host sends the health of bodies (limbs and the body's own state) to the clients, the body's owner included.
    public static class MedicalSync
    {
        static readonly HashSet<NetBody> queued = new();
        // How often the host has sent each body (on a client: the count it last got). A client's report of its own body is
        // taken only once it has the host's last change to it, so a report sent before that change doesn't undo it.
        static readonly Dictionary<NetBody, int> sent = new();
        static int Sent(NetBody nb) => sent.TryGetValue(nb, out int n) ? n : 0;

        public static void Server_QueueSendCharacterHealth(NetBody nb, bool now)
        {
            if (!Net.IsRunning || !Net.IsServer || nb == null || nb.body == null) return;
            // The host keeps its own player current every second; other bodies go out when something changed them.
            if (!now && (nb.plr == null || !nb.plr.IsLocal)) return;
            Queue(nb);
            if (now) Server_Flush();
        }

        // A body the host changed goes out with the next flush, after the patches around the change have run.
        internal static void Server_Queue(Body b)
        {
            if (Net.IsRunning && Net.IsServer && b != null && b.GetComponent<NetBody>() is NetBody nb) Queue(nb);
        }

        // Counted when queued: a report the owner sends before it has this change is not taken.
        static void Queue(NetBody nb) { if (queued.Add(nb)) sent[nb] = Sent(nb) + 1; }

        internal static void Server_Flush()
        {
            foreach (NetBody nb in queued)
                if (nb != null && nb.body != null) Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, Write(nb, Sent(nb)), ServerMain.AllClientIdsExceptHost);
            queued.Clear();
        }

        // A client reports its own body once a second, so the host's copy of it stays current.
        internal static void Client_SendOwn()
        {
            NetBody nb = ScavPlayer.local != null && ScavPlayer.local.body != null ? ScavPlayer.local.body.GetComponent<NetBody>() : null;
            if (nb != null) Net.Client_Send(DeliveryMethod.ReliableOrdered, Write(nb, Sent(nb)));
        }

        internal static void Server_ReceiveOwn(ScavPlayer from, NetDataReader r)
        {
            NetBody nb = Read(r, from);
            if (nb == null || nb.plr != from) return;
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, Write(nb, Sent(nb)), ServerMain.GetListOfClientIdsExceptThis(from.playerId));
        }

        internal static void Client_Receive(NetDataReader r) => Read(r, null);

        static NetDataWriter Write(NetBody nb, int count)
        {
            var w = Net.Writer(Net.Packet.Health);
            w.Put(nb.netId.id); w.Put(count); w.Put(nb.body.limbs.Length);
            foreach (Limb l in nb.body.limbs)
            {
                var s = CharacterLimbHealthState.Of(l);
                w.Put(s.muscleHealth); w.Put(s.skinHealth); w.Put(s.pain); w.Put(s.dismembered); w.Put(s.prosthetic);
            }
            var v = CharacterBodyState.Of(nb.body);
            w.Put(v.brain); w.Put(v.blood); w.Put(v.mood); w.Put(v.sickness); w.Put(v.trauma); w.Put(v.temperature); w.Put(v.INT); w.Put(v.expINT);
            w.Put(nb.body.alive);
            return w;
        }

        // From a client, only its own body's state is taken.
        static NetBody Read(NetDataReader r, ScavPlayer onlyOf)
        {
            NetBody.NetIdToNetBody.TryGetValue(r.GetUShort(), out NetBody nb);
            int count = r.GetInt();
            if (onlyOf != null && nb != null && (nb.plr != onlyOf || count != Sent(nb))) nb = null;
            else if (onlyOf == null && nb != null) sent[nb] = count;
            int n = r.GetInt();
            for (int i = 0; i < n; i++)
            {
                var s = new CharacterLimbHealthState { muscleHealth = r.GetFloat(), skinHealth = r.GetFloat(), pain = r.GetFloat(), dismembered = r.GetBool(), prosthetic = r.GetByte() };
                if (nb != null && nb.body != null && i < nb.body.limbs.Length) s.Apply(nb.body.limbs[i]);
            }
            var v = new CharacterBodyState
            {
                brain = r.GetFloat(), blood = r.GetFloat(), mood = r.GetFloat(), sickness = r.GetFloat(), trauma = r.GetFloat(),
                temperature = r.GetFloat(), INT = r.GetInt(), expINT = r.GetFloat(),
            };
            if (nb != null && nb.body != null) v.Apply(nb.body);
            // A player's death, told by the player's own side: the brain stops and the body dies here too (it stays lying).
            if (!r.GetBool() && nb != null && nb.body != null && nb.body.alive && (nb.plr == null || !nb.plr.IsLocal)) nb.body.brainHealth = 0f;
            return nb;
        }
    }

    public static class CombatStuff
    {
        // Dismembers and, on the host, sends the body's new state to everyone.
        public static void BetterDismember(Limb limb, bool sync)
        {
            if (limb == null || limb.dismembered) return;
            limb.Dismember();
            if (sync && limb.body != null) MedicalSync.Server_QueueSendCharacterHealth(limb.body.GetComponent<NetBody>(), true);
        }
    }

    // A client's punch is the host's to deal: the host hits with the attacker's power at that body's place on the host.
    // The body a punch on the host hits goes to its owner, the host's own punch included.
    [HarmonyPatch(typeof(Body), nameof(Body.Attack), new[] { typeof(AttackInfo), typeof(int) })]
    public static class Body_Attack_MultiplayerPatch
    {
        // Not last: it sends the attack's own damage, before the plug-in's prefixes scale it (the host scales it instead).
        static bool Prefix(Body __instance, AttackInfo atk, out Body __state)
        {
            __state = Net.IsServer ? Target(__instance) : null;
            if (!Net.IsRunning || Net.IsServer || atk == null || ScavPlayer.local == null || ScavPlayer.local.body != __instance) return true;
            var w = Net.Writer(Net.Packet.Attack); w.Put(atk.damage); w.Put(atk.structuralDamage);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
            return false;
        }

        // Queued: the hit body goes out with the next flush, after the plug-in's postfixes too.
        static void Postfix(Body __state) => MedicalSync.Server_Queue(__state);

        // The body a punch of b's hits: the first other living body within reach, as the game's Attack picks it.
        static Body Target(Body b)
        {
            if (b == null || !b.alive || !b.conscious) return null;
            foreach (Body other in Object.FindObjectsOfType<Body>())
                if (other != b && other.alive && Vector2.Distance(other.transform.position, b.transform.position) <= 1.5f) return other;
            return null;
        }

        internal static void Server_Receive(ScavPlayer from, NetDataReader r)
        {
            Body b = from.body;
            float damage = r.GetFloat(), structural = r.GetFloat();
            if (b == null || !b.alive || !b.conscious) return;
            float power = CalculateAttackPower(b, damage);
            Vector2 pos = b.transform.position;
            if (Target(b) is Body other)
            {
                Limb[] targets = System.Array.FindAll(other.limbs, l => l != null && !l.dismembered);
                if (targets.Length > 0) targets[Random.Range(0, targets.Length)].ImpactDamage(power);
                MedicalSync.Server_QueueSendCharacterHealth(other.GetComponent<NetBody>(), true);
            }
            foreach (BuildingEntity be in Object.FindObjectsOfType<BuildingEntity>())
                if (Vector2.Distance(be.transform.position, pos) <= 1.5f) { be.health -= structural; be.CheckDamage(); break; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float CalculateAttackPower(Body attacker, float baseDamage) => attacker.stamina > 0f ? baseDamage : baseDamage * 0.5f;
    }

    // In a session amputation works only with the tools on this list.
    [HarmonyPatch(typeof(Item), nameof(Item.DoAmputate))]
    public static class Item_DoAmputate_MultiplayerPatch
    {
        public static List<string> ItemsThatCanAmputate = new() { "flimsyknife" };

        [HarmonyPriority(Priority.Last)]
        static bool Prefix(Item item) => !Net.IsRunning || item == null || ItemsThatCanAmputate.Contains(item.id);

        static void Postfix(Limb limb)
        {
            if (Net.IsRunning && limb != null && limb.body != null) MedicalSync.Server_QueueSendCharacterHealth(limb.body.GetComponent<NetBody>(), true);
        }
    }

    public static class YOU_SHOULD_KILL_YOURSELF_NOOOW
    {
        // Everyone near a horrible sight loses mood and takes trauma and sickness, in the shares a trader's death costs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoMoodPenaltyInRadius(Vector2 pos, float radius, float amount)
        {
            foreach (ScavPlayer p in ScavPlayer.AllLivingPlayers)
                if (Vector2.Distance(p.body.transform.position, pos) <= radius)
                { p.body.happiness -= amount; p.body.traumaAmount += amount * 0.75f; p.body.sicknessAmount += amount * 0.5f; MedicalSync.Server_Queue(p.body); }
        }
    }

    // A trader's death weighs once on every player near it, dealt by the host (a client's copy of the trader deals none: the
    // host's change reaches each player's own body).
    [HarmonyPatch(typeof(TraderScript), "OnWillRenderObject")]
    public static class TraderScript_OnWillRenderObject_MultiplayerPatch
    {
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(TraderScript __instance, ref bool ___didDeathMoodDebuff)
        {
            if (!Net.IsRunning) return true;
            if (Net.IsServer && __instance.dead && !___didDeathMoodDebuff)
            {
                ___didDeathMoodDebuff = true;
                YOU_SHOULD_KILL_YOURSELF_NOOOW.DoMoodPenaltyInRadius(__instance.transform.position, 10f, 20f);
            }
            return false;
        }
    }

    // A player who harms themself tells the host, which upsets everyone near them.
    [HarmonyPatch(typeof(SelfHarmer), nameof(SelfHarmer.AttemptHarm))]
    public static class SelfHarmer_AttemptHarm_MultiplayerPatch
    {
        static void Postfix(SelfHarmer __instance)
        {
            if (Net.IsRunning && __instance.harming && ScavPlayer.local != null && __instance.GetComponent<Body>() == ScavPlayer.local.body)
                Net.Client_Send(DeliveryMethod.ReliableOrdered, Net.Writer(Net.Packet.SelfHarm));
        }

        internal static void Server_Receive(ScavPlayer from)
        {
            if (from?.body != null) YOU_SHOULD_KILL_YOURSELF_NOOOW.DoMoodPenaltyInRadius(from.body.transform.position, 10f, 10f);
        }
    }

    public static class CorpseScriptMultiplayerRewrite
    {
        // The host's once-a-second corpse pass: players near a corpse are upset by it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SlowUpdate(CorpseScript corpse)
        {
            if (corpse == null) return;
            YOU_SHOULD_KILL_YOURSELF_NOOOW.DoMoodPenaltyInRadius(corpse.transform.position, 8f, 0.5f);
        }
    }

    // Crafting in a session goes through here: ingredients spent, result made at the crafter's feet.
    [HarmonyPatch(typeof(Recipe), nameof(Recipe.TryMake))]
    public static class PlayerCamera_TryCraft_MultiplayerPatch
    {
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(Recipe __instance, ref bool __result)
        {
            if (!Net.IsRunning || __instance.result == null || __instance.result.isLiquid) return true;
            __result = Recipe_TryMake(PlayerCamera.main != null ? PlayerCamera.main.body : null, __instance, null);
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Recipe_TryMake(Body crafter, Recipe craftingtable, List<Item> items_to_craft_with)
        {
            if (crafter == null || craftingtable == null || craftingtable.result == null) return false;
            List<Item> list = items_to_craft_with ?? craftingtable.GetItemsForRecipe();
            if (list == null) { PlayerCamera.main?.DoAlert("missing ingredients", false); return false; }
            for (int i = 0; i < craftingtable.items.Count && i < list.Count; i++)
                if (list[i] != null) craftingtable.items[i].UseItem(list[i]);
            RecipeResult_SpawnResult(craftingtable.INT, craftingtable.result, crafter);
            craftingtable.hasMadeBefore = true;
            return true;
        }

        public static void RecipeResult_SpawnResult(int recipe, RecipeResult result, Body crafter)
        {
            if (result == null || crafter == null) return;
            for (int i = 0; i < result.amount; i++)
            {
                GameObject go = Utils.Create(result.id, crafter.transform.position, 0f);
                if (go != null && go.TryGetComponent(out Item made)) made.condition = result.resultCondition;
            }
        }
    }

    // What the local player says is heard by the other players: the host sends it out, a client through the host.
    [HarmonyPatch(typeof(Talker), nameof(Talker.Talk), new[] { typeof(List<string>), typeof(Limb), typeof(bool), typeof(bool) })]
    public static class Talker_Talk_MultiplayerPatch
    {
        static bool quiet;   // set while a line that came over the network is said

        internal static void SayQuietly(Talker talker, string line, Limb limb)
        {
            quiet = true;
            try { talker.Talk(new List<string> { line }, limb, true, false); }
            finally { quiet = false; }
        }

        static void Postfix(Talker __instance)
        {
            if (quiet || !Net.IsRunning || ScavPlayer.local?.body == null || __instance.body != ScavPlayer.local.body) return;
            var t = Traverse.Create(__instance);
            NetBody nb = __instance.body.GetComponent<NetBody>();
            if (nb == null || t.Field<float>("timeSinceTalked").Value != 0f) return;   // nothing was said
            var w = Net.Writer(Net.Packet.Talk); w.Put(nb.netId.id); w.Put(t.Field<string>("currentString").Value);
            if (Net.IsServer) Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, w, ServerMain.AllClientIdsExceptHost);
            else Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
        }

        // A client's line goes to the host, which has the body say it everywhere (this client included).
        public static void Force(Talker talker, List<string> lines, Limb limb, bool force, bool important)
        {
            if (talker == null || lines == null || lines.Count == 0) return;
            NetBody nb = talker.body != null ? talker.body.GetComponent<NetBody>() : null;
            string line = lines[Random.Range(0, lines.Count)];
            if (Net.IsRunning && nb != null)
            {
                if (Net.IsServer) { ServerMain.ForceTalkerSayAndAnnounce(ref nb, ref line, limb); return; }
                var w = Net.Writer(Net.Packet.Talk); w.Put(nb.netId.id); w.Put(line);
                Net.Client_Send(DeliveryMethod.ReliableOrdered, w);
                return;
            }
            talker.Talk(lines, limb, force, important);
        }
    }

    public static class PlayerCamera_FlashBrain_MultiplayerPatch
    {
        public static void ForceFlashBrain(PlayerCamera pc)
        {
            if (pc != null) pc.StartCoroutine(pc.FlashBrain());
        }
    }

    public static class DislocationMinigame_CheckForHit_MultiplayerPatch
    {
        // The bone can't be pushed past the spot where it snaps back in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LimitBoneLocationForMP(MinigameMPManager.DislocationMinigameSession session)
        {
            Vector2 spot = session.FinishSpot;
            if (session.bonePos.y < spot.y) { session.bonePos.y = spot.y; session.boneVelocity.y = 0f; }
        }
    }

    // Runs the dislocation minigame for a networked player's limb that the local player has selected.
    public class MinigameMPManager : MonoBehaviour
    {
        internal static readonly List<DislocationMinigameSession> sessions = new();

        void FixedUpdate()
        {
            if (!Net.IsRunning) { sessions.Clear(); return; }
            Limb sel = PlayerCamera.main != null ? PlayerCamera.main.selectedLimb : null;
            sessions.RemoveAll(s => s.done || s.limb != sel);
            if (sel != null && sel.dislocated && sessions.Count == 0 && sel.body != null && sel.body.GetComponent<NetBody>() != null)
            {
                var s = new DislocationMinigameSession(sel);
                s.Init();
                sessions.Add(s);
            }
            foreach (DislocationMinigameSession s in sessions) s.FixedUpdate();
        }

        public class DislocationMinigameSession
        {
            public Limb limb { get; private set; }
            public Vector2 FinishSpot { get; private set; }
            public Vector2 bonePos, boneVelocity;
            public float timer;
            public bool done;

            public DislocationMinigameSession(Limb limb) { this.limb = limb; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Init()
            {
                FinishSpot = GetFinishSpot(limb);
                bonePos = FinishSpot + new Vector2(0f, 60f);
                boneVelocity = Vector2.zero;
                timer = CalculateDislocationTimer(bonePos, limb);
            }

            // The bone is pulled toward the finish spot and damped; close enough, the joint is set.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void FixedUpdate()
            {
                float dt = Time.fixedDeltaTime;
                boneVelocity += (FinishSpot - bonePos) * (dt * 3.5f);
                boneVelocity *= 1f - Mathf.Clamp01(dt * 3.5f);
                bonePos += boneVelocity * dt;
                DislocationMinigame_CheckForHit_MultiplayerPatch.LimitBoneLocationForMP(this);
                timer = CalculateDislocationTimer(bonePos, limb);
                if (timer < 0.5f && !done) { done = true; limb.UnDislocate(); }
            }

            public static Vector2 GetFinishSpot(Limb limb) => new Vector2(375f, 54.6f);

            public static float CalculateDislocationTimer(Vector2 bonePos, Limb limb) =>
                Mathf.Clamp(Vector2.Distance(bonePos, GetFinishSpot(limb)) * 0.2f, 0f, 100f);
        }
    }
}
