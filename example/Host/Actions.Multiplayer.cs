// Multiplayer player actions: what this screen shows of the other players' bodies.
using System;
using System.Linq;
using Together;

public static partial class PlayerActions
{
    /// <summary>/lookat [NAME]: lists the players in the session, or shows the body of the first whose name contains NAME
    /// (the local player included) as /look does, with its prostheses, eye sockets, chip and augment slots.</summary>
    public static void LookAt(string[] a)
    {
        var players = ScavPlayer.BodyToPlayerDict.Values.ToList();
        if (a.Length < 2)
        {
            foreach (ScavPlayer p in players)
                Console.WriteLine($"[LookAt] player {p.playerName} id={p.playerId} local={p.IsLocal} netId={p.body?.GetComponent<NetBody>()?.netId}");
            return;
        }
        ScavPlayer who = FindPlayer(a[1]);
        if (who?.body == null) { Console.WriteLine("[LookAt] no player " + a[1]); return; }
        Body b = who.body;
        Console.WriteLine($"[LookAt] {who.playerName}: alive={b.alive} brain={b.brainHealth:0} mood={b.happiness:0} eyeGone={b.eyeGone} bothEyesGone={b.bothEyesGone}"
            + (b.GetComponent<BrainChip>() is BrainChip c ? $" chip=[{string.Join(",", c.modSlots)}] relic={c.relicInstalled}" : ""));
        foreach (Limb l in b.limbs)
        {
            string s = l.dismembered ? "gone" : $"muscle={l.muscleHealth:0} skin={l.skinHealth:0}";
            if (l.prostheticInfo.hasProsthetic) s += " prosthetic=" + l.prostheticInfo.itemId;
            if (l.GetComponent<ProstheticLimb>() is ProstheticLimb pl)
                s += $" kind={pl.kindId} root={(pl.rootLimb == l)} mods=[{string.Join(",", pl.modSlots ?? new string[0])}]";
            if (l.GetComponent<ProstheticEye>() is ProstheticEye e)
                s += $" eye sockets={e.SocketsInstalled} powered={e.SocketsPowered} missing={e.biologicalMissing} flashlight={e.flashlightMode}";
            if (l.GetComponent<BioAugmentSlot>() is BioAugmentSlot bio) s += $" bio={bio.modId} cond={bio.condition:0.00} on={bio.modActive}";
            if (l.GetComponent<TorsoAugmentSlots>() is TorsoAugmentSlots t)
                s += $" torso opened={t.opened} mods=[{string.Join(",", t.modId.Take(t.opened))}]";
            Console.WriteLine($"[LookAt] {l.name}: {s}");
        }
    }

    /// <summary>The first player in the session whose name contains NAME (the local player included).</summary>
    static ScavPlayer FindPlayer(string name) =>
        ScavPlayer.BodyToPlayerDict.Values.FirstOrDefault(p => p.playerName != null && p.playerName.Contains(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>/count ITEM: how many items of that id this screen's world holds (lying, carried or held by anyone).</summary>
    public static void Count(string[] a) =>
        Console.WriteLine($"[Count] {a[1]}: {UnityEngine.Object.FindObjectsOfType<Item>().Count(i => i.id == a[1])}");
}
