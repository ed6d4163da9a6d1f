/*
 * Plays a short UI spark burst. Spawn creates a centred RectTransform child under the given
 * parent, attaches this component, sets its tint and calls Init. Init builds six to nine thin
 * Image bars that radiate from the centre at random angles and speeds. Each frame, Update moves
 * the sparks under gravity on unscaled time, so the burst still runs while the game is paused or
 * slowed. It fades their alpha linearly and destroys the whole object after 0.28 seconds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class WeldSparkBurst : MonoBehaviour {
    private const float Lifetime = 0.28f;
    private const float Gravity = 620f;
    private static readonly Color DefaultTint =
        new Color(1.00f, 0.85f, 0.30f, 1f);

    private readonly List<Spark> _sparks = new List<Spark>();
    private float _life;
    private Color _tint = DefaultTint;

    public static void Spawn(Transform parent, Vector2 pos,
                             Color? tint = null) {
        if (parent == null) return;
        GameObject go = new GameObject("WeldSpark",
            typeof(RectTransform));
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;

        WeldSparkBurst burst = go.AddComponent<WeldSparkBurst>();
        // The tint must be set before Init, because Init copies it into each spark's colour.
        burst._tint = tint ?? DefaultTint;
        burst.Init();
    }

    void Init() {
        int count = Random.Range(6, 10);
        for (int i = 0; i < count; ++i) {
            GameObject spark = new GameObject("s",
                typeof(RectTransform), typeof(Image));
            RectTransform rt = spark.GetComponent<RectTransform>();
            rt.SetParent(transform, false);
            rt.pivot = rt.anchorMin = rt.anchorMax =
                new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;

            float angle = Random.Range(0f, 360f);
            rt.sizeDelta = new Vector2(
                Random.Range(5f, 10f), 3f);
            // Rotating each 5–10 by 3 bar to its travel angle makes it point along its velocity.
            rt.localEulerAngles = new Vector3(0f, 0f, angle);

            Image img = spark.GetComponent<Image>();
            // Only green is randomised; for the default tint, green 0.85 becomes roughly
            // 0.70–0.85, shifting sparks toward orange.
            img.color = new Color(_tint.r,
                _tint.g * Random.Range(0.82f, 1f), _tint.b, 1f);
            img.raycastTarget = false;

            Vector2 vel = new Vector2(
                Mathf.Cos(angle * Mathf.Deg2Rad),
                Mathf.Sin(angle * Mathf.Deg2Rad)) *
                Random.Range(190f, 360f);

            _sparks.Add(new Spark { rt = rt, img = img, vel = vel });
        }
    }

    void Update() {
        float dt = Time.unscaledDeltaTime;
        _life += dt;
        // t runs from 0 to 1 over Lifetime; after 0.14 s, t is 0.5 and every spark's alpha is 0.5.
        float t = _life / Lifetime;
        if (t >= 1f) {
            Destroy(gameObject);
            return;
        }
        float fade = 1f - t;
        for (int i = 0; i < _sparks.Count; ++i) {
            // Spark is a struct, so this is a copy; the write-back at the end of the loop is what
            // keeps the new velocity.
            Spark s = _sparks[i];
            // Gravity pulls y down in UI units per second squared, bending each spark's path into
            // an arc.
            s.vel.y -= Gravity * dt;
            s.rt.anchoredPosition += s.vel * dt;
            Color c = s.img.color;
            c.a = fade;
            s.img.color = c;
            _sparks[i] = s;
        }
    }

    private struct Spark {
        public RectTransform rt;
        public Image img;
        public Vector2 vel;
    }
}
