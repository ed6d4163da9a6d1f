// Multiplayer body state: what this screen shows of a player's body beyond its limbs.
using System;
using System.Linq;
using Together;

public static partial class PlayerActions
{
    /// <summary>/stats NAME: the body state of the first player whose name contains NAME: temperature, head pain, mood,
    /// radiation, brain, sickness, trauma, and the weld lights shining on its limbs.</summary>
    public static void Stats(string[] a)
    {
        Body b = FindPlayer(a[1])?.body;
        if (b == null) { Console.WriteLine("[Stats] no player " + a[1]); return; }
        Console.WriteLine($"[Stats] {a[1]}: temp={b.temperature:0.00} headPain={b.limbs[0].pain:0.00} mood={b.happiness:0.00} rad={b.radiationSickness:0.00}"
            + $" brain={b.brainHealth:0.00} sick={b.sicknessAmount:0.00} trauma={b.traumaAmount:0.00}"
            + $" weldLights={b.limbs.Sum(l => l.GetComponentsInChildren<UnityEngine.Transform>(false).Count(t => t.name == "LimbWeldLight"))}"
            + $" dislocated=[{string.Join(",", b.limbs.Where(l => l.dislocated).Select(l => l.name))}]");
        // The joint-setting minigame this screen shows for a selected dislocated limb: where the bone must go, and its timer.
        var sessions = typeof(MinigameMPManager).GetField("sessions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            .GetValue(null) as System.Collections.Generic.List<MinigameMPManager.DislocationMinigameSession>;
        foreach (var s in sessions)
            Console.WriteLine($"[Stats] setting {s.limb.name}: finish=({s.FinishSpot.x:0.0}, {s.FinishSpot.y:0.0}) bone=({s.bonePos.x:0.0}, {s.bonePos.y:0.0}) timer={s.timer:0.00}");
    }
}
