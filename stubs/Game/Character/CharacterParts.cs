// Stand-in for the game's small character types (face, skills, attacks, speech, sound, moodles, drugs): only the members this plug-in uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public enum Character { BOLT = 1, DUNESTALKER = 2 }

public enum SkillID { Intelligence = 2 }

public enum HandSpriteType { Default, Torch }

// Base of a status a body can carry (saved with the body).
public abstract class BodyStatus { }

public class AttackInfo
{
    public float damage, structuralDamage;
}

// How much intelligence an item needs before its name is known.
public class Recognition
{
    public int min;
    public bool recognizable => PlayerCamera.main != null && PlayerCamera.main.body != null && PlayerCamera.main.body.skills != null && PlayerCamera.main.body.skills.INT >= min;
    public Recognition(int min) { this.min = min; }
}

public class Skills
{
    public int INT = 5;
    public float expINT, minINT, maxINT;

    public Skills() { UpdateExpBoundaries(); expINT = minINT; }

    static float Threshold(int level) => 10f * level * level;

    public void UpdateExpBoundaries() { minINT = Threshold(INT); maxINT = Threshold(INT + 1); }

    public void AddExp(SkillID skill, float amount) => AddExp((int)skill, amount);

    public void AddExp(int skill, float amount)
    {
        if (skill != (int)SkillID.Intelligence) return;
        expINT += amount;
        while (expINT >= maxINT) { INT++; UpdateExpBoundaries(); }
    }
}

public class FacialExpression : MonoBehaviour
{
    public Sprite defaultHeadMouth, defaultHeadMouthHalf;
    public Sprite[] disfiguredHead = new Sprite[3];
    public int disfiguredIndex;
    public SpriteRenderer eyes;

    void Awake()
    {
        var go = new GameObject("Eyes");
        go.transform.SetParent(transform);
        eyes = go.AddComponent<SpriteRenderer>();
    }
}

// Sounds are not played: the stand-in has no audio output.
public class Sound
{
    public static void Play(string sound, Vector2 position, bool randomizePitch = true, bool spatial = true, Transform parent = null,
        float pitch = 1f, float volume = 1f, bool loop = false, bool ignorePause = false) { }
}

// Speech bubble of a body; every line said is written to standard output.
public class Talker : MonoBehaviour
{
    public Body body;
    public TextMeshPro text;
    public GameObject textPrefab;
    string currentString = "", shownString = "";
    float timeSinceTalked = 100f;

    void Awake()
    {
        var go = new GameObject("TalkText");
        go.transform.SetParent(transform);
        text = go.AddComponent<TextMeshPro>();
    }

    public void Talk(string line, Limb limb = null, bool force = false, bool important = false) => Talk(new List<string> { line }, limb, force, important);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Talk(List<string> lines, Limb limb = null, bool force = false, bool important = false)
    {
        if (lines == null || lines.Count == 0) return;
        if (body != null && (!body.alive || !body.conscious) && !force) return;
        if (!force && !FinishedTalking()) return;
        currentString = lines[Random.Range(0, lines.Count)];
        timeSinceTalked = 0f;
    }

    public bool FinishedTalking() => string.IsNullOrEmpty(currentString) || timeSinceTalked > 2f + currentString.Length * 0.05f;

    public void EatBad() => Talk(Locale.GetCharacter("eatbad"));

    void TalkGlass() => Talk(Locale.GetCharacter("glass"));

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        timeSinceTalked += Time.deltaTime;
        if (currentString != shownString)
        {
            shownString = currentString;
            if (!string.IsNullOrEmpty(shownString)) System.Console.WriteLine("[Talker] " + (body != null ? body.name : name) + ": " + shownString);
        }
        if (text != null) text.text = FinishedTalking() ? "" : currentString;
    }
}

public class MoodleManager : MonoBehaviour
{
    public Dictionary<string, Sprite> icons;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { icons = new Dictionary<string, Sprite>(); }
}

public class TailScript : MonoBehaviour { }

// A mind wipe: the body forgets what it knew.
public class MindwipeScript : MonoBehaviour
{
    public bool active;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        var body = GetComponent<Body>();
        if (body == null) return;
        body.mindWipe = this;
        if (active) return;
        active = true;
        body.skills.INT = 1;
        body.skills.UpdateExpBoundaries();
        body.skills.expINT = body.skills.minINT;
        body.happiness = 0f;
        body.talker?.Talk("Who... am I?", null, true);
    }
}

// Drug components added to a body when pills are taken; they wear off over time.
public class Painkillers : MonoBehaviour
{
    public float opiateAmount, opiateTolerance, opiateReception, actualOpiateReception;

    void Update()
    {
        float dt = Time.deltaTime;
        opiateReception = Mathf.Clamp01(opiateAmount / 100f);
        actualOpiateReception = opiateReception * (1f - Mathf.Clamp01(opiateTolerance / 100f));
        opiateTolerance = Mathf.Min(100f, opiateTolerance + opiateAmount * dt * 0.001f);
        opiateAmount = Mathf.Max(0f, opiateAmount - dt * 0.5f);
    }
}

public class Antidepressants : MonoBehaviour
{
    float time = 600f;
    void Update()
    {
        var body = GetComponent<Body>();
        if (body != null) body.happiness = Mathf.Min(100f, body.happiness + Time.deltaTime * 0.05f);
        if ((time -= Time.deltaTime) <= 0f) Destroy(this);
    }
}

public class SleepingPills : MonoBehaviour
{
    float time = 120f;
    void Update()
    {
        var body = GetComponent<Body>();
        if (body != null) body.energy = Mathf.Max(0f, body.energy - Time.deltaTime * 0.5f);
        if ((time -= Time.deltaTime) <= 0f) Destroy(this);
    }
}
