// Stand-in for the game's Body class (a character: player or NPC): only the members this plug-in uses, with plain behaviour.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Body : MonoBehaviour
{
    public enum WorkoutType { Squat }

    // The part of the body that throws up.
    public class Vomiter
    {
        readonly Body body;
        public Vomiter(Body body) { this.body = body; }
        public void Vomit()
        {
            if (!body.alive) return;
            body.hunger = Mathf.Max(0f, body.hunger - 20f);
            body.thirst = Mathf.Max(0f, body.thirst - 10f);
            body.sicknessAmount = Mathf.Max(0f, body.sicknessAmount - 15f);
            body.talker?.Talk("*vomits*");
        }
    }

    // Limbs of a body, in the order of Body.limbs: name, parent index, arm, leg.
    static readonly (string name, int parent, bool arm, bool leg)[] Layout =
    {
        ("Head", 1, false, false), ("UpTorso", -1, false, false), ("DownTorso", 1, false, false),
        ("UpArmF", 1, true, false), ("DownArmF", 3, true, false), ("HandF", 4, true, false),
        ("UpArmB", 1, true, false), ("DownArmB", 6, true, false), ("HandB", 7, true, false),
        ("ThighF", 2, false, true), ("ShinF", 9, false, true), ("FootF", 10, false, true),
        ("ThighB", 2, false, true), ("ShinB", 12, false, true), ("FootB", 13, false, true),
    };

    public Limb[] limbs, legLimbs;
    public InventorySlot[] slots;
    public int handSlot, charType;
    public Talker talker;
    public Skills skills = new Skills();
    public MindwipeScript mindWipe;
    public Vomiter vomiter;
    public Rigidbody2D rb;
    public BoxCollider2D col;
    public Animator armsAnimator;
    public Transform tail;
    public AnimationCurve staminaStrength = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
    public bool alive = true, conscious = true, standing = true, sleeping, grounded = true, isRight = true, forceWalk, exercising, peekingBehind;
    public bool disfigured, eyeGone, bothEyesGone, hasPulmonaryEmbolism;
    public float brainHealth = 100f, consciousness = 100f, bloodVolume = 100f, bloodOxygen = 100f, bloodPressure = 120f, bloodVesselSize = 1f, bloodViscosity;
    public float heartRate = 80f, heartRatePressureOffset, respiratoryRate = 100f, fibrillationProgress, strokeAmount, septicShock, internalBleeding, hemothorax;
    public float hunger = 100f, thirst = 100f, energy = 100f, stamina = 100f, weightOffset, happiness = 50f, traumaAmount, horrifiedLevel, shock, adrenaline;
    public float temperature = 37f, wetness, dirtyness, sicknessAmount, radiationSickness, venomCurrent, venomTotal, caffeinated, antibioticImmunityTime, clawHealth = 100f;
    public float brainShakeIntensity, eyeCloseTime, eyeScareTime, overrideLookTime, temporarySlowdown, jumpSpeed = 6f;
    public Vector2 moveDir, targetLookPos, lastTimeStepVelocity;
    public Vector3 overrideLookPos;
    float timeRagdolled, periodicTimer, groundY, walkTime, maxSpeed = 4f;
    // What the hands and slots hold: each slot's item is its first child, so an item moved elsewhere leaves the slot.
    Item[] held => slots == null ? null : System.Array.ConvertAll(slots, SlotItem);
    static Item SlotItem(InventorySlot s) => s.transform.childCount > 0 ? s.transform.GetChild(0).GetComponent<Item>() : null;
    Body lastAttacker;
    bool aimingGun, lastStandUsed;

    public float legSpeedMult
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (legLimbs == null || legLimbs.Length == 0) return 0f;
            float sum = 0f;
            foreach (Limb l in legLimbs) if (l != null && !l.dismembered) sum += staminaStrength.Evaluate(l.totalForce);
            return sum / legLimbs.Length;
        }
    }

    public float actualMaxSpeed
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            float s = maxSpeed * legSpeedMult * (1f - Mathf.Clamp01(temporarySlowdown)) * Mathf.Lerp(0.5f, 1f, stamina / 100f);
            if (forceWalk) s *= 0.5f;
            return Mathf.Max(0f, s / (1f + GetTotalEncumberance() / 50f));
        }
    }

    public float totalHappiness
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => happiness - traumaAmount * 0.5f - sicknessAmount * 0.2f + (hunger < 20f ? -10f : 0f);
    }

    // Builds a character: the body object with its limbs as children and the components the game puts on a body.
    public static Body CreateCharacter(Vector3 position, bool isPlayer)
    {
        var go = new GameObject(isPlayer ? "Player" : "Character");
        go.transform.position = position;
        if (isPlayer) go.tag = "Player";
        var rb = go.AddComponent<Rigidbody2D>();
        var col = go.AddComponent<BoxCollider2D>();
        var limbs = new Limb[Layout.Length];
        for (int i = 0; i < Layout.Length; i++)
        {
            var lgo = new GameObject(Layout[i].name);
            lgo.transform.SetParent(go.transform);
            lgo.transform.localPosition = new Vector3(0f, 1.5f - i * 0.1f, 0f);
            limbs[i] = lgo.AddComponent<Limb>();
            // Each limb is drawn with its own sprite.
            lgo.GetComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(8, 8) { name = Layout[i].name }, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 16f);
            lgo.AddComponent<LiquidAffect>();
        }
        var body = go.AddComponent<Body>();
        body.rb = rb; body.col = col;
        for (int i = 0; i < Layout.Length; i++)
        {
            Limb l = limbs[i];
            l.body = body;
            l.rb = l.gameObject.AddComponent<Rigidbody2D>();
            l.isHead = i == 0; l.isArm = Layout[i].arm; l.isLegLimb = Layout[i].leg;
            int d = 0;
            for (int p = Layout[i].parent; p >= 0; p = Layout[p].parent) d++;
            l.distanceToHeart = d;
            var conn = new List<Limb>();
            if (Layout[i].parent >= 0) conn.Add(limbs[Layout[i].parent]);
            for (int j = 0; j < Layout.Length; j++) if (Layout[j].parent == i) conn.Add(limbs[j]);
            l.connectedLimbs = conn.ToArray();
        }
        body.limbs = limbs;
        body.legLimbs = System.Array.FindAll(limbs, l => l.isLegLimb);
        var tailGo = new GameObject("Tail");
        tailGo.transform.SetParent(go.transform);
        tailGo.AddComponent<TailScript>();
        body.tail = tailGo.transform;
        string[] slotLimbs = { "HandF", "HandB", "UpTorso", "DownTorso", "DownTorso", "UpTorso" };
        body.slots = new InventorySlot[slotLimbs.Length];
        for (int i = 0; i < slotLimbs.Length; i++)
        {
            var sgo = new GameObject("Slot" + i);
            sgo.transform.SetParent(go.transform);
            var s = sgo.AddComponent<InventorySlot>();
            s.isHand = i < 2; s.canPickUp = true; s.limb = body.LimbByName(slotLimbs[i]);
            sgo.transform.position = s.limb.transform.position;   // a slot sits at its limb, so a held item is at its hand
            s.useLimbs = i == 0 ? new List<Limb> { limbs[3], limbs[4], limbs[5] } : i == 1 ? new List<Limb> { limbs[6], limbs[7], limbs[8] } : new List<Limb>();
            body.slots[i] = s;
        }
        body.talker = go.AddComponent<Talker>();
        body.talker.body = body;
        go.AddComponent<MoodleManager>();
        go.AddComponent<SelfHarmer>();
        limbs[0].gameObject.AddComponent<FacialExpression>();
        body.vomiter = new Vomiter(body);
        if (isPlayer)
        {
            // The screen objects of the game's scene that follow the player.
            if (WoundView.view == null) new GameObject("WoundViewPanel").AddComponent<WoundView>();
            WoundView.view.body = body;
            if (GlobalDark.main == null) new GameObject("GlobalDark").AddComponent<GlobalDark>();
            if (PauseHandler.main == null) new GameObject("PauseHandler").AddComponent<PauseHandler>();
        }
        return body;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (rb == null) rb = GetComponent<Rigidbody2D>();
        if (col == null) col = GetComponent<BoxCollider2D>();
        if (talker == null) talker = GetComponent<Talker>();
        skills.UpdateExpBoundaries();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (limbs == null) return;
        // Only the body this machine's camera follows takes this machine's keys.
        if (CompareTag("Player") && PlayerCamera.main != null && PlayerCamera.main.body == this) HandleInput();
        HandleVariableUpdates();
        HandleBody(GetComponent<Painkillers>());
        HandleBodyTemperature();
        HandleRadiationSickness();
        HandlePeriodicChecks();
        HandleVisuals();
    }

    // The player's keys: a press of A/D walks for a second, S squats for a second, Space jumps, left mouse uses the held item, Q drops it.
    void HandleInput()
    {
        if ((walkTime -= Time.deltaTime) <= 0f) { moveDir = Vector2.zero; exercising = false; }
        if (!alive || !conscious || ConsoleScript.instance != null && ConsoleScript.instance.active) return;
        if (Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.A)) { moveDir.x = Input.GetKeyDown(KeyCode.D) ? 1f : -1f; walkTime = 1f; }
        if (Input.GetKeyDown(KeyCode.S) && standing) { DoWorkout(WorkoutType.Squat); walkTime = 1f; }
        if (Input.GetKeyDown(KeyCode.Space)) Jump();
        if (Input.GetKeyDown(KeyCode.Mouse0)) UseItemInHand();
        if (Input.GetKeyDown(KeyCode.Q)) DropItem(handSlot);
    }

    void FixedUpdate()
    {
        if (rb == null) return;
        lastTimeStepVelocity = rb.velocity;
        if (alive && conscious && standing && timeRagdolled <= 0f)
        {
            rb.velocity = new Vector2(moveDir.x * actualMaxSpeed, rb.velocity.y);
            if (moveDir.x > 0f != isRight && moveDir.x != 0f) SwitchDir();
        }
        transform.position += (Vector3)(rb.velocity * Time.fixedDeltaTime);
        if (grounded) return;
        rb.velocity += new Vector2(0f, -9.81f * Time.fixedDeltaTime);
        // No physics: the body lands back on the height it jumped from.
        if (rb.velocity.y < 0f && transform.position.y <= groundY)
        {
            transform.position = new Vector3(transform.position.x, groundY, transform.position.z);
            lastTimeStepVelocity = rb.velocity;
            OnCollisionEnter2D(null);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleVariableUpdates()
    {
        float dt = Time.deltaTime;
        if (!alive) return;
        hunger = Mathf.Max(0f, hunger - dt * 0.02f);
        thirst = Mathf.Max(0f, thirst - dt * 0.03f);
        energy = Mathf.Max(0f, energy - dt * (sleeping ? -0.5f : 0.01f));
        if (energy > 100f) energy = 100f;
        stamina = Mathf.Min(100f, stamina + dt * 10f);
        temporarySlowdown = Mathf.Max(0f, temporarySlowdown - dt);
        if (timeRagdolled > 0f) { timeRagdolled -= dt; if (timeRagdolled <= 0f && conscious) Stand(true); }
        if (overrideLookTime > 0f) overrideLookTime -= dt;
        if (eyeCloseTime > 0f) eyeCloseTime -= dt;
        if (eyeScareTime > 0f) eyeScareTime -= dt;
        if (antibioticImmunityTime > 0f) antibioticImmunityTime -= dt;
        caffeinated = Mathf.Max(0f, caffeinated - dt);
        adrenaline = Mathf.Max(0f, adrenaline - dt);
        brainShakeIntensity = Mathf.Max(0f, brainShakeIntensity - dt);
        float bleed = internalBleeding * 0.1f;
        foreach (Limb l in limbs) if (l != null && !l.dismembered) bleed += l.bleedAmount;
        bloodVolume = Mathf.Clamp(bloodVolume - bleed * dt * 0.1f + (bleed <= 0f ? dt * 0.02f : 0f), 0f, 100f);
        internalBleeding = Mathf.Max(0f, internalBleeding - dt * 0.01f);
        venomCurrent = Mathf.Max(0f, venomCurrent - dt * 0.1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleBody(Painkillers painkillers)
    {
        if (!alive) return;
        float dt = Time.deltaTime;
        float pain = 0f;
        foreach (Limb l in limbs) if (l != null && !l.dismembered) pain += l.pain;
        if (painkillers != null) pain *= 1f - Mathf.Clamp01(painkillers.actualOpiateReception);
        shock = Mathf.MoveTowards(shock, Mathf.Clamp(pain / 5f, 0f, 100f), dt * 10f);
        bloodOxygen = Mathf.MoveTowards(bloodOxygen, Mathf.Clamp(bloodVolume + 20f, 0f, 100f), dt * 5f);
        if (bloodOxygen < 50f || bloodVolume < 40f) brainHealth -= dt * 2f;
        else if (brainHealth > 0f && brainHealth < 100f) brainHealth = Mathf.Min(100f, brainHealth + dt * 0.1f);   // a fed brain slowly heals
        heartRate = Mathf.MoveTowards(heartRate, 80f + shock * 0.5f + (100f - bloodVolume), dt * 10f);
        bloodPressure = Mathf.MoveTowards(bloodPressure, 120f * bloodVolume / 100f + heartRatePressureOffset, dt * 10f);
        consciousness = Mathf.Clamp(Mathf.Min(brainHealth, bloodOxygen) - shock * 0.5f + adrenaline, 0f, 100f);
        bool wasConscious = conscious;
        conscious = consciousness > 20f && !sleeping;
        // Passing out (or falling asleep) lets go of what the hands and mouth hold.
        if (wasConscious && !conscious) { Ragdoll(); for (int i = 0; i < 3; i++) DropItem(i); }
        if (hunger <= 0f || thirst <= 0f) brainHealth -= dt * 0.1f;
        // Severe brain damage wipes the mind.
        if (brainHealth < 10f && brainHealth > 0f && GetComponent<MindwipeScript>() == null) gameObject.AddComponent<MindwipeScript>();
        if (brainHealth <= 0f || bloodVolume <= 0f || limbs[0] != null && limbs[0].dismembered) Die();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleBodyTemperature()
    {
        float target = 37f - wetness * 0.02f;
        temperature = Mathf.MoveTowards(temperature, target, Time.deltaTime * 0.05f);
        wetness = Mathf.Max(0f, wetness - Time.deltaTime * 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleRadiationSickness()
    {
        if (radiationSickness <= 0f) return;
        float dt = Time.deltaTime;
        sicknessAmount = Mathf.Min(100f, sicknessAmount + radiationSickness * dt * 0.01f);
        if (radiationSickness > 20f)
            foreach (Limb l in limbs)
                if (l != null && !l.dismembered) { l.muscleHealth -= dt * 0.02f; l.skinHealth -= dt * 0.05f; l.pain += dt * 0.1f; }
        radiationSickness = Mathf.Max(0f, radiationSickness - dt * 0.05f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandlePeriodicChecks()
    {
        periodicTimer += Time.deltaTime;
        if (periodicTimer < 1f) return;
        periodicTimer = 0f;
        sicknessAmount = Mathf.Max(0f, sicknessAmount - 0.1f);
        if (sicknessAmount > 60f) vomiter?.Vomit();
        if (alive && conscious && (hunger < 10f || thirst < 10f)) talker?.Talk(Locale.GetCharacter(hunger < thirst ? "hungry" : "thirsty"));
        weightOffset = Mathf.MoveTowards(weightOffset, 0f, 0.01f);
        // Absorbed weight shows as wider limbs.
        foreach (Limb l in limbs)
            if (l != null && !l.isHead) l.transform.localScale = new Vector3(1f + weightOffset * 0.01f, l.transform.localScale.y, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleVisuals()
    {
        // The player aims with a held item tagged "gun", whose GunScript the aim reads.
        Item item = HoldingItem(handSlot) ? GetItem(handSlot) : null;
        aimingGun = item != null && item.Stats != null && item.Stats.HasTag("gun") && item.GetComponent<GunScript>() != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D collision)
    {
        float speed = lastTimeStepVelocity.magnitude;
        grounded = true;
        if (rb != null) rb.velocity = new Vector2(rb.velocity.x, Mathf.Max(0f, rb.velocity.y));
        if (speed < 8f) return;
        float force = (speed - 8f) * 5f;
        foreach (Limb l in legLimbs) if (l != null && !l.dismembered) l.ImpactDamage(force);
        if (speed > 12f) Ragdoll();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Ragdoll()
    {
        standing = false;
        timeRagdolled = Mathf.Max(timeRagdolled, 2f);
    }

    public void Stand(bool force)
    {
        if (!alive || (!conscious && !force)) return;
        standing = true;
        timeRagdolled = 0f;
    }

    void Die()
    {
        TryLastStand();
        if (brainHealth > 0f && bloodVolume > 0f && !limbs[0].dismembered) return;
        alive = false; conscious = false; standing = false;
        Debug.Log((CompareTag("Player") ? "Player" : name) + " died");
        if (!CompareTag("Player")) gameObject.AddComponent<CorpseScript>();
        if (lastAttacker != null && lastAttacker.alive)
        {
            lastAttacker.talker?.Talk(Locale.GetCharacter("murderregret"));
            lastAttacker.happiness -= 10f;
        }
    }

    // A last burst of adrenaline when the body is about to die.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryLastStand()
    {
        if (lastStandUsed || limbs[0].dismembered) return;
        lastStandUsed = true;
        adrenaline = 30f;
        if (bloodVolume <= 0f) bloodVolume = 5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (!alive || !standing || !grounded || rb == null) return;
        rb.velocity = new Vector2(rb.velocity.x, jumpSpeed * Mathf.Max(0.2f, legSpeedMult));
        grounded = false;
        groundY = transform.position.y;
        stamina -= 5f;
    }

    public void SwitchDir()
    {
        isRight = !isRight;
        transform.localScale = new Vector3(isRight ? 1f : -1f, 1f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoWorkout(WorkoutType type)
    {
        exercising = true;
        stamina -= 10f;
        energy -= 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack(AttackInfo atk, int hand)
    {
        if (!alive || !conscious) return;
        Vector2 pos = transform.position;
        foreach (Body other in FindObjectsOfType<Body>())
        {
            if (other == this || !other.alive || Vector2.Distance(other.transform.position, pos) > 1.5f) continue;
            var targets = System.Array.FindAll(other.limbs, l => l != null && !l.dismembered);
            if (targets.Length > 0) targets[Random.Range(0, targets.Length)].ImpactDamage(atk.damage);
            other.lastAttacker = this;
            break;
        }
        foreach (BuildingEntity b in FindObjectsOfType<BuildingEntity>())
            if (Vector2.Distance(b.transform.position, pos) <= 1.5f) { b.health -= atk.structuralDamage; b.CheckDamage(); break; }
        stamina -= 5f;
    }

    // Left mouse button: run the held item's use action (a way of its own, not through UseItem), or punch with the empty hand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItemInHand()
    {
        if (!alive || !conscious) return;
        if (HoldingItem(handSlot)) { var item = GetItem(handSlot); item.Stats?.useAction?.Invoke(this, item); }
        else Attack(new AttackInfo { damage = 5f, structuralDamage = 5f }, handSlot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Item item)
    {
        if (item == null || item.Stats == null) return;
        if (item.Stats.wearable) { WearWearable(item); return; }
        item.Stats.useAction?.Invoke(this, item);
    }

    public void Eat(float food, float weight, int quality)
    {
        hunger = Mathf.Min(100f, hunger + food);
        weightOffset += weight;
        if (quality < 0) { sicknessAmount += -quality * 5f; talker?.EatBad(); }
        else happiness = Mathf.Min(100f, happiness + quality);
    }

    public void Drink(float amount) { thirst = Mathf.Min(100f, thirst + amount); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disfigure()
    {
        disfigured = true;
        happiness -= 20f;
        var face = GetComponentInChildren<FacialExpression>();
        if (face != null) face.disfiguredIndex = Random.Range(0, 3);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEye()
    {
        if (bothEyesGone) return;
        if (eyeGone) bothEyesGone = true; else eyeGone = true;
        limbs[0].ImpactDamage(10f);
    }

    public void DoGoreSound() => Sound.Play("gore", transform.position);

    public void CreateCloudMini(Vector3 position) { }

    public Limb LimbByName(string name) => limbs == null ? null : System.Array.Find(limbs, l => l != null && l.name == name);

    // The limb of an arm or leg that joins the torso.
    public Limb GetTopOfExtremity(Limb limb)
    {
        if (limb == null || !limb.isArm && !limb.isLegLimb) return null;
        Limb top = limb;
        for (bool moved = true; moved;)
        {
            moved = false;
            foreach (Limb c in top.connectedLimbs)
                if (c != null && c.distanceToHeart < top.distanceToHeart && (c.isArm || c.isLegLimb)) { top = c; moved = true; break; }
        }
        return top;
    }

    // ---- inventory ----
    public Item GetItem(int slot) => slots != null && slot >= 0 && slot < slots.Length ? SlotItem(slots[slot]) : null;
    public bool HoldingItem(int slot) => GetItem(slot) != null;
    public bool HoldingItem(Item item) => item != null && held != null && System.Array.IndexOf(held, item) >= 0;

    public bool DoPickupCheck(Item item, bool ignoreDistance = false)
    {
        if (item == null || !alive) return false;
        if (HoldingItem(item)) return true;
        return ignoreDistance || Vector2.Distance(item.transform.position, transform.position) < 3f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUpItem(Item item, int slot, bool playSound)
    {
        if (item == null || slot < 0 || slot >= slots.Length || GetItem(slot) != null) return;
        item.transform.SetParent(slots[slot].transform);
        item.transform.localPosition = Vector3.zero;
        if (item.rb != null) item.rb.simulated = false;
    }

    public void AutoPickUpItem(Item item)
    {
        if (item == null || held == null) return;
        int slot = HoldingItem(handSlot) ? System.Array.IndexOf(held, null) : handSlot;
        if (slot >= 0) PickUpItem(item, slot, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItem(int slot)
    {
        Item item = GetItem(slot);
        if (item == null) return;
        item.transform.SetParent(null);
        item.transform.position = transform.position;
        if (item.rb != null) { item.rb.simulated = true; item.rb.velocity = ThrowVelocity() * 0.1f; }
    }

    public void DropItem(Item item) { int i = held == null ? -1 : System.Array.IndexOf(held, item); if (i >= 0) DropItem(i); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 ThrowVelocity() => new Vector2(isRight ? 8f : -8f, 3f) * Mathf.Lerp(0.3f, 1f, stamina / 100f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTotalEncumberance()
    {
        float w = 0f;
        foreach (Item it in GetAllItemsThorough()) w += it.totalWeight;
        return w;
    }

    public List<Item> GetAllItemsThorough()
    {
        var list = new List<Item>();
        if (held != null) foreach (Item it in held) if (it != null) list.Add(it);
        if (limbs != null) foreach (Limb l in limbs) if (l != null) list.AddRange(l.GetLimbWearables());
        return list;
    }

    public bool FindByIdThorough(string id, out Item it)
    {
        it = GetAllItemsThorough().Find(x => x.id == id);
        return it != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindByTagThorough(string tag, out Item it)
    {
        it = GetAllItemsThorough().Find(x => x.Stats != null && x.Stats.HasTag(tag));
        return it != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanCombine(Item it1, Item it2) => it1 != null && it2 != null && it1 != it2 && it1.Stats.combineable && it2.Stats.combineable;

    // Combining pours the second container's liquids into the first; other items merge the first into the second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CombineItems(Item it1, Item it2)
    {
        var into = it1 != null ? it1.GetComponent<WaterContainerItem>() : null;
        var from = it2 != null && it2 != it1 ? it2.GetComponent<WaterContainerItem>() : null;
        if (into != null && from != null)
        {
            foreach (var st in from.stack.ToArray())
            {
                float moved = Mathf.Min(st.amount, into.SpaceLeft);
                into.AddLiquid(st.liquidId, moved);
                st.amount -= moved;
                if (st.amount <= 0f) from.stack.Remove(st);
            }
            from.Fill();
            return;
        }
        if (!CanCombine(it1, it2)) return;
        it2.SetCondition(Mathf.Min(1f, it1.condition + it2.condition));
        DropItem(it1);
        Destroy(it1.gameObject);
    }

    // ---- wearables: worn items are children of their limb ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WearWearable(Item item)
    {
        if (item == null || !item.Stats.wearable || GetWearableBySlotID(item.Stats.wearSlotId) != null) return;
        Limb limb = LimbByName(item.Stats.desiredWearLimb) ?? limbs[1];
        if (limb.dismembered) return;
        DropItem(item);
        item.transform.SetParent(limb.transform);
        item.transform.localPosition = Vector3.zero;
        if (item.rb != null) item.rb.simulated = false;
        if (item.TryGetComponent<Wearable>(out var w)) w.CreateSprites(this);
    }

    public void DropWearable(Item item)
    {
        if (item == null) return;
        item.transform.SetParent(null);
        item.transform.position = transform.position;
        if (item.rb != null) item.rb.simulated = true;
        if (item.TryGetComponent<Wearable>(out var w)) w.ClearSprites();
    }

    List<Item> Worn()
    {
        var list = new List<Item>();
        if (limbs != null) foreach (Limb l in limbs) if (l != null) list.AddRange(l.GetLimbWearables());
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Item GetWearable(string itemid) => Worn().Find(x => x.id == itemid);

    public Item GetWearableBySlotID(string slotId) => Worn().Find(x => x.Stats.wearSlotId == slotId);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasWearable(string itemid) => GetWearable(itemid) != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasWearable(Item item) => item != null && Worn().Contains(item);
}
