// Stand-in for the game's WoundView (the health panel of the player's limbs): only the members this plug-in uses. Nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WoundView : MonoBehaviour
{
    public delegate bool LimbCondition(Limb limb);

    public static WoundView view;
    public static int specimenId = 1;
    public Body body;
    public Image[] limbImages;
    public float[] limbImageFlash;
    public int limbLookingAt = 1;
    public Image skinFill;
    public TextMeshProUGUI skinText;
    readonly List<(Limb limb, Image image, LimbCondition removeWhen)> extraImages = new List<(Limb, Image, LimbCondition)>();
    float[] lastHealth;

    void Awake()
    {
        view = this;
        skinFill = NewChild<Image>("SkinFill");
        skinText = NewChild<TextMeshProUGUI>("SkinText");
    }

    T NewChild<T>(string n) where T : Component
    {
        var go = new GameObject(n);
        go.transform.SetParent(transform);
        return go.AddComponent<T>();
    }

    void Update()
    {
        if (body == null && PlayerCamera.main != null) body = PlayerCamera.main.body;
        if (body == null || body.limbs == null) return;
        if (limbImages == null || limbImages.Length != body.limbs.Length)
        {
            limbImages = new Image[body.limbs.Length];
            for (int i = 0; i < limbImages.Length; i++) limbImages[i] = NewChild<Image>("Limb" + i);
            limbImageFlash = new float[limbImages.Length];
            lastHealth = new float[limbImages.Length];
        }
        UpdateView();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateView()
    {
        for (int i = 0; i < limbImages.Length; i++)
        {
            Limb l = body.limbs[i];
            if (l == null) continue;
            float hp = l.muscleHealth + l.skinHealth;
            if (hp < lastHealth[i]) limbImageFlash[i] = 1f;
            lastHealth[i] = hp;
            limbImageFlash[i] = Mathf.Max(0f, limbImageFlash[i] - Time.deltaTime * 2f);
            float m = l.dismembered ? 0f : l.muscleHealth * 0.01f;
            limbImages[i].color = new Color(1f, m - limbImageFlash[i], m - limbImageFlash[i], l.dismembered ? 0.2f : 1f);
        }
        extraImages.RemoveAll(e =>
        {
            bool gone = e.limb == null || e.removeWhen != null && e.removeWhen(e.limb);
            if (gone && e.image != null) Destroy(e.image.gameObject);
            return gone;
        });
        if (limbLookingAt < 0 || limbLookingAt >= body.limbs.Length) return;
        Limb look = body.limbs[limbLookingAt];
        skinFill.fillAmount = look.skinHealth * 0.01f;
        skinText.text = Mathf.RoundToInt(look.skinHealth).ToString();
    }

    // An icon shown on a limb of the panel until removeWhen says otherwise.
    public void AddImageToLimb(Limb limb, Sprite sprite, bool flash, LimbCondition removeWhen)
    {
        // The icon is drawn over the limb's image, named after its sprite.
        int i = body != null && body.limbs != null ? System.Array.IndexOf(body.limbs, limb) : -1;
        Image img = null;
        if (i >= 0 && limbImages != null && i < limbImages.Length)
        {
            var go = new GameObject(sprite != null ? sprite.name : "LimbIcon");
            go.transform.SetParent(limbImages[i].transform, false);
            img = go.AddComponent<Image>();
            img.sprite = sprite;
        }
        extraImages.Add((limb, img, removeWhen));
    }
}
