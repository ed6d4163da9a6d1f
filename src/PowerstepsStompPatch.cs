using HarmonyLib;
using UnityEngine;

/// <summary>
/// Powersteps stomp: while the local player falls with active Powersteps,
/// the first animal found in a thin box under the feet takes damage scaled
/// by the player's weight, the fall speed and the number of active legs.
/// In multiplayer a client relays the stomp to the host, which owns entity
/// health.
/// </summary>
[HarmonyPatch(typeof(Body), "Update")]
internal class PowerstepsStompPatch
{
    /// <summary>
    /// Earliest Time.time for the next stomp, set 0.4 s after each hit. It is static, so every Body
    /// instance shares it.
    /// </summary>
    private static float _nextStompTime;
    private static float _nextLogTime;

    private static void Postfix(Body __instance)
    {
        // Only the local player's body stomps; remote players' bodies are skipped here.
        if (PlayerCamera.main == null || __instance != PlayerCamera.main.body) return;
        Body body = __instance;
        if (body.rb == null || body.col == null) return;

        int legCount = PowerstepsRules.CountActivePowerstepsLegs(body);
        if (legCount < 1) return; // no active powersteps → no stomp

        // Descending fast enough to matter (m/s; negative = downward). The
        // landing frame's own velocity may already have collapsed — measure
        // against the previous frame as well.
        float vy = Mathf.Min(body.rb.velocity.y, body.lastTimeStepVelocity.y);
        bool descending = vy <= -1f;

        bool logNow = descending && Time.time >= _nextLogTime;
        if (logNow) _nextLogTime = Time.time + 0.2f;

        if (!descending) return;
        if (Time.time < _nextStompTime) return;

        // Box height is this frame's fall distance capped at 3, plus 0.5: at vy -10 and a 0.02 s
        // frame, 0.2 + 0.5 = 0.7.
        float traveled = Mathf.Clamp(-vy * Time.deltaTime, 0f, 3f) + 0.5f;
        // Danger zone: a thin box just under the feet.
        Vector2 center = (Vector2)body.transform.position + body.col.offset
                         + Vector2.down * (body.col.size.y * 0.5f + traveled * 0.5f);
        // As wide as the collider; the center offset puts the box's top at the collider's bottom
        // edge.
        Vector2 size = new Vector2(body.col.size.x, traveled);
        // -1 = every layer.
        Collider2D[] hits = Physics2D.OverlapBoxAll(center, size, 0f, -1);

        BuildingEntity target = null;
        foreach (Collider2D hit in hits)
        {
            if (hit == null) continue;
            BuildingEntity b = hit.GetComponentInParent<BuildingEntity>();
            if (logNow) ProstheticsPlugin.Log?.LogInfo(
                $"[PowerstepsStomp]   below collider '{hit.name}' layer={hit.gameObject.layer} " +
                $"bld={(b != null ? b.id : "none")} animal={b != null && b.animal}");
            if (b == null || !b.animal) continue;
            if (b.GetComponentInParent<Body>() != null) continue; // can't stomp players
            target = b;
            // Only the first animal in OverlapBoxAll's order takes the hit.
            break;
        }
        if (target == null)
        {
            if (logNow) ProstheticsPlugin.Log?.LogInfo(
                $"[PowerstepsStomp] descending vy={vy:0.00} n={legCount} but no animal below " +
                $"among {hits.Length} colliders. box center={center} size={size}");
            return;
        }

        float fullMass = body.rb.mass;
        float fed = body.weightOffset;
        float carry = body.GetTotalEncumberance();
        float fall = -vy;
        float weight = fullMass + fed + carry;
        // Example: mass 70 + fed 5 + carry 10 = 85, so falling at 8 m/s on 2 legs gives 85 + 16 =
        // 101.
        float dmg = Mathf.Max(1f, weight) + fall * legCount;

        SpiderHandler sh = target.GetComponent<SpiderHandler>();
        bool elder = sh is SpiderHandlerTBE || target.GetComponent<ElderThornbackBehaviour>() != null;
        // Only spiders that are not elder variants get stunned.
        bool stunMe = sh != null && !elder;

        // MP: the host owns entity health — relay the stomp to it.
        bool client = GallanixMPBridge.IsClient();
        float healthBefore = target.health;
        if (client)
            GallanixMPBridge.SendStomp(target.gameObject, dmg, stunMe);
        else
        {
            target.health -= dmg;
            if (stunMe) sh.stunTime = Mathf.Max(sh.stunTime, 0.5f);
        }

        // Pop-up number + bone hit.
        WorldGeneration.CreateDamageNumber(target.transform.position, (int)dmg);
        Sound.Play("boneHit", target.transform.position);

        ProstheticsPlugin.Log?.LogInfo(
            $"[PowerstepsStomp] STOMP target='{target.name}' id='{target.id}' legs={legCount} vy={vy:0.00} " +
            $"weight={weight:0.0} (mass={fullMass:0.0}+fed={fed:0.0}+carry={carry:0.0}) fall={fall:0.0} " +
            $"dmg={dmg:0.0} health {healthBefore:0.0}{(client ? " (relayed to host)" : $" -> {target.health:0.0}")} " +
            $"elder={elder} stun={(stunMe ? 0.5f : 0f)}");
        // The cooldown arms only after a hit; misses leave it alone.
        _nextStompTime = Time.time + 0.4f;
    }
}
