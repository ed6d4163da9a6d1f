// Stand-in for the game's Limb class: only the members this plug-in uses, with plain behaviour.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Limb : MonoBehaviour
{
    public struct ProstheticInfo
    {
        public bool hasProsthetic;
        public string itemId, destroyItem, appearancePath;
        public float forceChange, armorChange, r, g, b;
        public int maxHoles;
    }

    public static float boneHealSpeed = 0.5f;
    public static float dislocationHealSpeed = 1f;

    public Body body;
    public Rigidbody2D rb;
    public Limb[] connectedLimbs = new Limb[0];
    public int distanceToHeart;
    public bool isHead, isArm, isLegLimb;
    public float muscleHealth = 100f, skinHealth = 100f, pain, bleedAmount, furBloodAmount;
    public bool broken, dislocated, dismembered, splinted, blockedBleeding, infected, hasShrapnel, strokeAffected;
    public float boneHealTimer, dislocationTimer, disinfectionTime, infectionAmount;
    public float starvationHealthLossMult = 1f, totalForce = 1f;
    public int shrapnel;
    public ProstheticInfo prostheticInfo;
    Material mat;
    float armor;
    readonly List<(Sprite sprite, float time, WoundView.LimbCondition cond)> tempSprites = new List<(Sprite, float, WoundView.LimbCondition)>();

    // Amount healed this frame.
    public float MuscleHealRate => dismembered || body == null || !body.alive ? 0f
        : (broken || dislocated ? 0.2f : 0.5f) * Mathf.Clamp01(body.hunger / 50f + 0.2f) * Time.deltaTime;
    public float SkinHealRate => dismembered || body == null || !body.alive ? 0f
        : (infected ? 0.1f : 0.4f) * Time.deltaTime;

    void Awake()
    {
        var sr = GetComponent<SpriteRenderer>() ?? gameObject.AddComponent<SpriteRenderer>();
        sr.material = mat = new Material(Shader.Find("Sprites/Default"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (body == null) return;
        if (dismembered) { bleedAmount = 0f; pain = 0f; totalForce = 0f; return; }
        float dt = Time.deltaTime;
        float cap = broken || dislocated ? 50f : 100f;
        if (muscleHealth < cap) muscleHealth = Mathf.Min(cap, muscleHealth + MuscleHealRate);
        if (skinHealth < 100f) skinHealth = Mathf.Min(100f, skinHealth + SkinHealRate);
        if (blockedBleeding) bleedAmount = 0f;
        else bleedAmount = Mathf.Max(0f, bleedAmount - dt * (splinted ? 0.2f : 0.05f));
        if (bleedAmount > 0f) furBloodAmount = Mathf.Min(1f, furBloodAmount + bleedAmount * dt * 0.01f);
        if (disinfectionTime > 0f) { disinfectionTime -= dt; infectionAmount = Mathf.Max(0f, infectionAmount - dt); }
        else if (skinHealth < 50f) infectionAmount += dt * 0.01f;
        if (body.hunger <= 0f) muscleHealth = Mathf.Max(0f, muscleHealth - dt * 0.1f * starvationHealthLossMult);
        if (strokeAffected && body.strokeAmount > 50f) muscleHealth = Mathf.Max(0f, muscleHealth - dt * 0.05f);
        infected = infectionAmount > 30f;
        if (broken && (boneHealTimer -= dt * boneHealSpeed * (splinted ? 1f : 0.25f)) <= 0f) MendBone();
        if (dislocated && (dislocationTimer -= dt * dislocationHealSpeed) <= 0f) UnDislocate();
        float target = (100f - muscleHealth) * 0.5f + (100f - skinHealth) * 0.3f + (broken ? 30f : 0f) + (dislocated ? 20f : 0f) + shrapnel * 5f;
        pain = Mathf.MoveTowards(pain, target, dt * 20f);
        totalForce = Mathf.Clamp01(muscleHealth / 100f) * (broken ? 0.3f : 1f) * (dislocated ? 0.5f : 1f) + prostheticInfo.forceChange;
        for (int i = tempSprites.Count - 1; i >= 0; i--)
            if (tempSprites[i].time > 0f && Time.time > tempSprites[i].time || tempSprites[i].cond != null && tempSprites[i].cond(this)) tempSprites.RemoveAt(i);
    }

    // Damage from a hit or an impact (falls, collisions).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactDamage(float force)
    {
        if (dismembered || body == null || force <= 0f) return;
        float dmg = force * (1f - GetArmorReduction());
        muscleHealth -= dmg;
        skinHealth -= dmg * 0.6f;
        pain += dmg;
        bleedAmount += dmg * 0.05f;
        if (isHead) body.brainHealth -= dmg * 0.2f;
        // A heavy blow to the head disfigures the face; a heavier one also takes an eye.
        if (isHead && dmg >= 30f && !body.disfigured) body.Disfigure();
        if (isHead && dmg >= 50f) body.RemoveEye();
        if (!isHead && dmg > 10f) body.internalBleeding += dmg * 0.02f;
        if (dmg >= 25f && !broken) BreakBone();
        else if (dmg >= 15f && !dislocated && !isHead) { dislocated = true; dislocationTimer = 100f; }
        if (muscleHealth <= 0f && skinHealth <= 0f) Dismember();
        muscleHealth = Mathf.Max(0f, muscleHealth);
        skinHealth = Mathf.Max(0f, skinHealth);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakBone()
    {
        if (dismembered || broken) return;
        broken = true;
        boneHealTimer = 100f;
        pain += 30f;
        if (body != null) body.internalBleeding += 2f;
        Sound.Play("BoneBreak", transform.position);
    }

    public void MendBone() { broken = false; boneHealTimer = 0f; splinted = false; }

    public void UnDislocate() { dislocated = false; dislocationTimer = 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dismember()
    {
        if (dismembered) return;
        dismembered = true;
        if (prostheticInfo.hasProsthetic && !string.IsNullOrEmpty(prostheticInfo.destroyItem))
            Utils.Create(prostheticInfo.destroyItem, transform.position, 0f);
        muscleHealth = 0f; skinHealth = 0f; broken = false; dislocated = false; splinted = false;
        // The game tells the limb's other components it came off, as Unity's SendMessage would.
        foreach (var mb in GetComponents<MonoBehaviour>())
            mb.GetType().GetMethod("OnDismember", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, System.Type.EmptyTypes, null)?.Invoke(mb, null);
        if (body != null)
        {
            body.bloodVolume -= 5f;
            if (isHead) body.brainHealth = 0f;
            foreach (Limb l in connectedLimbs)
                if (l != null && l.distanceToHeart > distanceToHeart) l.Dismember();
            body.DoGoreSound();
        }
        Debug.Log(name + " dismembered");
    }

    public void Reattach()
    {
        dismembered = false;
        muscleHealth = 10f; skinHealth = 10f; bleedAmount = 1f;
    }

    public void AttachProsthetic(ProstheticInfo info, bool attachChildren)
    {
        dismembered = false;
        muscleHealth = 100f; skinHealth = 100f; bleedAmount = 0f; broken = false; dislocated = false; infectionAmount = 0f;
        ApplyProstheticValues(info);
        if (attachChildren)
            foreach (Limb l in connectedLimbs)
                if (l != null && l.distanceToHeart > distanceToHeart) l.AttachProsthetic(info, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyProstheticValues(ProstheticInfo prosthetic)
    {
        prostheticInfo = prosthetic;
        armor = prosthetic.armorChange;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetArmorReduction()
    {
        float a = armor;
        foreach (Item it in GetLimbWearables()) a += it.Stats.wearableArmor;
        return Mathf.Clamp(a, 0f, 0.9f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Color GetBaseColor() => prostheticInfo.hasProsthetic ? new Color(prostheticInfo.r, prostheticInfo.g, prostheticInfo.b, 1f) : Color.white;

    public List<Item> GetLimbWearables()
    {
        var list = new List<Item>();
        foreach (Transform child in transform)
            if (child.TryGetComponent<Item>(out var it) && it.Stats != null && it.Stats.wearable) list.Add(it);
        return list;
    }

    public void CreateTemporarySprite(Sprite sprite, float duration, Color? color, bool flip, float lifetime, WoundView.LimbCondition removeWhen)
    {
        tempSprites.Add((sprite, lifetime > 0f ? Time.time + lifetime : 0f, removeWhen));
    }
}
