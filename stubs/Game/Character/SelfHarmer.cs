// Stand-in for the game's SelfHarmer (a despairing body hurts itself): only the members this plug-in uses.
// The iterator methods must keep the compiler names <Suicide>d__11 and <SelfHarm>d__12: the member order below sets them.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SelfHarmer : MonoBehaviour
{
    public bool harming;
    public float cooldownTime = 120f;
    Body body;
    float checkTimer;
    const float Cooldown = 300f;

    void Awake() => body = GetComponent<Body>();

    void Update()
    {
        if (body == null || !body.alive || !body.conscious || harming) return;
        if (cooldownTime > 0f) { cooldownTime -= Time.deltaTime; return; }
        if ((checkTimer += Time.deltaTime) < 5f) return;
        checkTimer = 0f;
        if (body.totalHappiness < 5f) AttemptHarm();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttemptHarm()
    {
        harming = true;
        Debug.Log("ALERT: " + body.name + " is hurting themself");
        StartCoroutine(body.totalHappiness < -30f ? Suicide() : SelfHarm());
    }

    void Finish()
    {
        harming = false;
        cooldownTime = Cooldown;
    }

    Limb RandomArm() => body.limbs[Random.Range(3, 9)];

    void Cut(Limb l, float skin, float bleed)
    {
        l.skinHealth = Mathf.Max(0f, l.skinHealth - skin);
        l.bleedAmount += bleed;
        l.pain += skin;
    }

    IEnumerator Suicide()
    {
        body.talker?.Talk("I can't do this anymore.", null, true);
        yield return new WaitForSeconds(2f);
        foreach (Limb l in body.limbs)
        {
            if (l == null || l.dismembered || !l.isHead && !l.isArm) continue;
            Cut(l, 100f, 40f);
            yield return new WaitForSeconds(0.5f);
        }
        Finish();
    }

    IEnumerator SelfHarm()
    {
        yield return new WaitForSeconds(1f);
        for (int i = 0; i < 3; i++)
        {
            Limb l = RandomArm();
            if (l == null || l.dismembered) continue;
            Cut(l, 15f, 2f);
            yield return new WaitForSeconds(0.5f);
        }
        body.happiness += 5f;
        Finish();
    }
}
