// Stand-in for the game's liquids (LiquidType, LiquidStack, Liquids, WaterContainerItem, FluidManager, LiquidAffect): only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class LiquidStack
{
    public string liquidId;
    public float amount;
}

public class LiquidType
{
    public delegate void OnDrink(float ml, Body body);
    public string name = "";
    public Color color = Color.white;
    public float valuePerLiter;
    public OnDrink onDrink;
    public Action<float, Limb> onHealthUse;
}

public static class Liquids
{
    // The game's own liquids this plug-in names; mods add theirs.
    public static Dictionary<string, LiquidType> Registry = new Dictionary<string, LiquidType>
    {
        ["water"] = new LiquidType { name = "water", color = new Color(0.3f, 0.5f, 1f, 1f), valuePerLiter = 1f, onDrink = (ml, b) => b.Drink(ml * 0.1f) },
        ["biochem"] = new LiquidType { name = "biochem", color = new Color(0.2f, 0.9f, 0.3f, 1f), valuePerLiter = 30f,
            onHealthUse = (ml, limb) => { limb.muscleHealth = Mathf.Min(100f, limb.muscleHealth + ml); limb.skinHealth = Mathf.Min(100f, limb.skinHealth + ml); } },
        ["braingrow"] = new LiquidType { name = "braingrow", color = new Color(1f, 0.5f, 0.8f, 1f), valuePerLiter = 60f, onDrink = (ml, b) => b.brainHealth = Mathf.Min(100f, b.brainHealth + ml * 0.2f) }
    };
}

// The liquid held in a bottle, syringe, extractor... The item's condition is how full it is: an emptied one stands at 0.
public class WaterContainerItem : MonoBehaviour
{
    public List<LiquidStack> stack = new List<LiquidStack>();

    float Capacity => GetComponent<Item>()?.Stats is LiquidItemInfo li ? li.capacity : 100f;
    float Total { get { float t = 0f; foreach (var s in stack) t += s.amount; return t; } }
    public float SpaceLeft => Mathf.Max(0f, Capacity - Total);

    private void Awake()
    {
        stack = new List<LiquidStack>();
        if (GetComponent<Item>()?.Stats is LiquidItemInfo li && li.defaultContents != null)
            foreach (var s in li.defaultContents) AddLiquid(s.liquidId, s.amount);
        Fill();
    }

    internal void Fill() { if (GetComponent<Item>() is Item item) item.condition = Total / Capacity; }

    public void AddLiquid(string id, float amount)
    {
        amount = Mathf.Min(amount, SpaceLeft);
        if (amount <= 0f || string.IsNullOrEmpty(id)) return;
        var s = stack.Find(x => x.liquidId == id);
        if (s == null) stack.Add(new LiquidStack { liquidId = id, amount = amount });
        else s.amount += amount;
        Fill();
    }

    public float AmountOf(string id)
    {
        float a = 0f;
        foreach (var s in stack) if (s.liquidId == id) a += s.amount;
        return a;
    }

    public Color AverageColor()
    {
        float t = Total;
        if (t <= 0f) return Color.clear;
        Color c = new Color(0f, 0f, 0f, 0f);
        foreach (var s in stack)
            if (Liquids.Registry.TryGetValue(s.liquidId, out var lt)) c += lt.color * (s.amount / t);
        return c;
    }

    // The total amount to drain (drained evenly from the mix) to take `amount` of one liquid.
    public float CalculateDrainSingleLiquid(string id, float amount)
    {
        float have = AmountOf(id), t = Total;
        return have <= 0f ? 0f : Mathf.Min(t, amount * t / have);
    }

    // Takes `amount` out of the mix, each liquid in proportion; returns what was taken.
    public List<LiquidStack> Drain(float amount)
    {
        var taken = new List<LiquidStack>();
        float t = Total;
        if (t <= 0f || amount <= 0f) return taken;
        float f = Mathf.Min(1f, amount / t);
        foreach (var s in stack)
        {
            float a = s.amount * f;
            s.amount -= a;
            taken.Add(new LiquidStack { liquidId = s.liquidId, amount = a });
        }
        stack.RemoveAll(s => s.amount <= 0.0001f);
        Fill();
        return taken;
    }

    public void Drink(Body body, float ml)
    {
        foreach (var s in Drain(ml))
            if (Liquids.Registry.TryGetValue(s.liquidId, out var lt)) lt.onDrink?.Invoke(s.amount, body);
    }

    // Pushes `amount` of the contents into a limb (syringe).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Inject(Limb limb, float amount)
    {
        foreach (var s in Drain(amount))
            if (Liquids.Registry.TryGetValue(s.liquidId, out var lt)) lt.onHealthUse?.Invoke(s.amount, limb);
    }
}

// Water in the world, per block.
public class FluidManager : MonoBehaviour
{
    public static FluidManager main;
    public Dictionary<Vector2Int, float> water = new Dictionary<Vector2Int, float>();

    private void Awake() => main = this;

    // (water amount 0..1, pressure, liquid kind) at a block.
    public ValueTuple<float, float, int> WaterInfo(Vector2Int pos)
    {
        float w = water.TryGetValue(pos, out var a) ? a : 0f;
        float above = water.TryGetValue(new Vector2Int(pos.x, pos.y + 1), out var b) ? b : 0f;
        return (w, w + above, w > 0f ? 1 : 0);
    }
}

// Makes a body part feel water: drag and lift while submerged.
public class LiquidAffect : MonoBehaviour
{
    private void Awake()
    {
        if (FluidManager.main == null) new GameObject("FluidManager").AddComponent<FluidManager>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (FluidManager.main == null || WorldGeneration.world == null) return;
        float w = FluidManager.main.WaterInfo(WorldGeneration.world.WorldToBlockPos(transform.position)).Item1;
        var rb = GetComponent<Rigidbody2D>();
        if (w <= 0f || rb == null || !rb.simulated) return;
        rb.velocity = rb.velocity * (1f - 0.05f * w) + Vector2.up * (0.1f * w);
        // A limb in water soaks its body.
        if (TryGetComponent<Limb>(out var limb) && limb.body != null) limb.body.wetness = Mathf.Min(100f, limb.body.wetness + w * Time.deltaTime * 5f);
    }
}
