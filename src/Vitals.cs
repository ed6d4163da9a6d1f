using UnityEngine;

/// <summary>
/// Vital changes. Apply logs the change and routes it through the multiplayer
/// bridge; ApplyLocal changes the body's own values.
/// </summary>
internal static class Vitals
{
    /// <summary>
    /// Every amount defaults to 0, which means no change. A null body does nothing and is not
    /// logged.
    /// </summary>
    public static void Apply(Body body, float brain = 0f, float sickness = 0f,
        float trauma = 0f, float happiness = 0f, float intXp = 0f, float consciousnessFloor = 0f,
        float consciousness = 0f, float bloodloss = 0f, float breathingProblem = 0f, float heartProblem = 0f,
        float brainDamage = 0f, float shockAdd = 0f)
    {
        if (body == null) return;
        // The extraction's form: brainDamage adds to brain health like brain (negative = damage);
        // the rest act on this body only.
        brain += brainDamage;
        consciousnessFloor = Mathf.Max(consciousnessFloor, consciousness);
        body.bloodVolume -= bloodloss;
        body.respiratoryRate -= breathingProblem;
        body.fibrillationProgress += heartProblem;
        body.shock += shockAdd;
        ProstheticsPlugin.Log?.LogInfo(
            $"[Vitals] brain={brain:0.##} sick={sickness:0.##} trauma={trauma:0.##} "
            + $"mood={happiness:0.##} intXp={intXp:0.#} conscFloor={consciousnessFloor:0.#} "
            + $"target={(body == PlayerCamera.main?.body ? "self" : "other")}");
        GallanixMPBridge.ApplyVitals(body, brain, sickness, trauma, happiness, intXp, consciousnessFloor);
    }

    public static void ApplyLocal(Body body, float brain, float sickness, float trauma,
        float happiness, float intXp, float consciousnessFloor)
    {
        if (body == null) return;
        if (brain != 0f) body.brainHealth += brain;
        // Sickness and trauma are floored at 0. Brain health and happiness are added without a
        // clamp.
        if (sickness != 0f) body.sicknessAmount = Mathf.Max(0f, body.sicknessAmount + sickness);
        if (trauma != 0f) body.traumaAmount = Mathf.Max(0f, body.traumaAmount + trauma);
        if (happiness != 0f) body.happiness += happiness;
        if (intXp != 0f && body.skills != null)
            body.skills.AddExp(SkillID.Intelligence, intXp);
        // Only ever raises consciousness up to the floor and never lowers it. A floor of 0 or less
        // does nothing.
        if (consciousnessFloor > 0f && body.consciousness < consciousnessFloor)
            body.consciousness = consciousnessFloor;
    }
}
