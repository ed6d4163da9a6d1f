// Stand-in for the game's minigames (Minigame, MinigameBase and the keypad, amputation, syringe and prosthesis-repair minigames): only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// One minigame; MinigameBase starts it, ticks it every frame and ends it.
public class Minigame
{
    public static MinigameBase game;
    public virtual void Start() { }
    public virtual void Update(List<RaycastResult> uiCasts) { }
    public virtual void PhysicsUpdate() { }
    public virtual HandSpriteType HandType() => HandSpriteType.Default;
    public virtual bool NeedsItem() => false;
    public virtual string GuideLocaleString() => "";
}

// The minigame screen: the player's hand (handPos follows the pointer, handClicking is the button) over a panel.
public class MinigameBase : MonoBehaviour
{
    public static MinigameBase main;
    public Body body;
    public Item currentItem;
    public Minigame currentMinigame;
    public RectTransform minigameScreen;
    public Transform spawnedMiniGame;
    public TextMeshProUGUI guideText;
    public Image itemImage;
    public Sprite[] handSprites = new Sprite[16];
    public Vector2 handPos, handVelocity;
    public bool handClicking;
    public float handShakeForce = 1f;
    private Image handSprite;
    private Vector2 lastHandPos;

    private void Awake()
    {
        main = this;
        Minigame.game = this;
        minigameScreen = new GameObject("MinigameScreen", typeof(RectTransform)).GetComponent<RectTransform>();
        minigameScreen.SetParent(transform, false);
        itemImage = new GameObject("ItemImage", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        itemImage.transform.SetParent(minigameScreen, false);
        guideText = new GameObject("GuideText", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        guideText.transform.SetParent(minigameScreen, false);
        handSprite = new GameObject("Hand", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        handSprite.transform.SetParent(minigameScreen, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMinigame(Minigame minigame, Item item)
    {
        if (minigame == null) return;
        body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        currentItem = item;
        var sr = item != null ? item.GetComponent<SpriteRenderer>() : null;
        itemImage.enabled = item != null;
        itemImage.sprite = sr != null ? sr.sprite : null;
        guideText.text = Locale.GetOther(minigame.GuideLocaleString());
        currentMinigame = minigame;
        lastHandPos = handPos;
        minigame.Start();
        UpdateHandSprite(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHandSprite(bool force)
    {
        if (currentMinigame == null && !force) return;
        int i = currentMinigame != null && currentMinigame.HandType() == HandSpriteType.Torch ? 8 : 0;
        if (handClicking) i += 2;
        if (handSprites != null && i < handSprites.Length) handSprite.sprite = handSprites[i];
    }

    public void EndMinigame()
    {
        if (spawnedMiniGame != null) Destroy(spawnedMiniGame.gameObject);
        spawnedMiniGame = null;
        currentMinigame = null;
        currentItem = null;
        handClicking = false;
    }

    private void Update()
    {
        if (currentMinigame == null) return;
        if (currentMinigame.NeedsItem() && currentItem == null) { EndMinigame(); return; }
        currentMinigame.Update(new List<RaycastResult>());
        UpdateHandSprite(false);
    }

    private void FixedUpdate()
    {
        handVelocity = Time.deltaTime > 0f ? (handPos - lastHandPos) / Time.deltaTime : Vector2.zero;
        lastHandPos = handPos;
        currentMinigame?.PhysicsUpdate();
    }
}

// Typing a code: `current` collects the digits pressed; when as long as `match` it is checked, and the right code breaks the lock open.
public class KeypadMinigame : Minigame
{
    public string match, current = "";
    public BuildingEntity toDestroy;

    public KeypadMinigame(string match, BuildingEntity toDestroy) { this.match = match ?? ""; this.toDestroy = toDestroy; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start()
    {
        var root = new GameObject("Keypad", typeof(RectTransform));
        root.transform.SetParent(game.minigameScreen, false);
        var panel = new GameObject("Display", typeof(RectTransform));
        panel.transform.SetParent(root.transform, false);
        var label = new GameObject("Match", typeof(RectTransform), typeof(TextMeshProUGUI));
        label.transform.SetParent(panel.transform, false);
        label.GetComponent<TextMeshProUGUI>().text = match;
        game.spawnedMiniGame = root.transform;
    }

    public override string GuideLocaleString() => "keypadMinigameGuide";
    public override HandSpriteType HandType() => HandSpriteType.Default;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update(List<RaycastResult> uiCasts)
    {
        if (current.Length < match.Length) return;
        if (current == match)
        {
            // The right code: the lock gives on this update, and the building breaks open on the next.
            if (toDestroy != null && toDestroy.health > 0f) { toDestroy.health = 0f; return; }
            if (toDestroy != null) toDestroy.CheckDamage();
            game.EndMinigame();
        }
        else current = "";
    }
}

// Sawing a limb off: the hand saws sideways below maxHandPos; a full cut amputates.
public class AmputationMinigame : Minigame
{
    public float cutProgress, maxHandPos = 0f;
    private readonly Limb limb;

    public AmputationMinigame(Limb limb) { this.limb = limb; }

    public override bool NeedsItem() => true;
    public override string GuideLocaleString() => "amputationMinigameGuide";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void PhysicsUpdate()
    {
        if (game.handClicking && game.handPos.y <= maxHandPos)
            cutProgress = Mathf.Min(1f, cutProgress + Mathf.Abs(game.handVelocity.x) * 5E-05f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update(List<RaycastResult> uiCasts)
    {
        if (limb == null || limb.dismembered) { game.EndMinigame(); return; }
        if (cutProgress < 1f) return;
        Item.DoAmputate(game.currentItem, limb);
        game.EndMinigame();
    }
}

// Pressing a syringe's plunger: holding the button pushes it down; letting go (or the end) injects that fraction.
public class SyringeMinigame : Minigame
{
    private readonly Action<float> onInject;
    private readonly Limb limb;
    private readonly Color color;
    private float pushed;

    public SyringeMinigame(Action<float> onInject, Limb limb, Color color) { this.onInject = onInject; this.limb = limb; this.color = color; }

    public override string GuideLocaleString() => "syringeMinigameGuide";

    public override void Update(List<RaycastResult> uiCasts)
    {
        if (limb == null || limb.dismembered) { game.EndMinigame(); return; }
        if (game.handClicking) pushed = Mathf.Min(1f, pushed + Time.deltaTime);
        if (pushed >= 1f || (!game.handClicking && pushed > 0f))
        {
            onInject?.Invoke(pushed);
            game.EndMinigame();
        }
    }
}

// Patching the holes of a damaged prosthesis: each click patches one hole and restores its share of the limb.
public class ProsthesisRepairMinigame : Minigame
{
    private readonly Limb limb;
    private int holesLeft;
    private readonly float perHole;
    private bool wasClicking;

    public ProsthesisRepairMinigame(Limb limb, int holes)
    {
        this.limb = limb;
        holesLeft = Mathf.Max(1, holes);
        perHole = limb != null ? (100f - limb.muscleHealth) / holesLeft : 0f;
    }

    public override bool NeedsItem() => true;
    public override string GuideLocaleString() => "prosthesisRepairMinigameGuide";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start()
    {
        var root = new GameObject("ProsthesisRepair", typeof(RectTransform));
        root.transform.SetParent(game.minigameScreen, false);
        game.spawnedMiniGame = root.transform;
        // The layout: the prosthesis backer (its image, then the layer of holes), then the patch, the hand's patch and the frame.
        var backer = Ui("Backer", root.transform);
        Ui("Image", backer);
        holeLayer = Ui("Holes", backer);
        for (int i = 0; i < holesLeft; i++) Ui("Hole", holeLayer);
        foreach (var n in new[] { "Patch", "HeldPatch", "Frame" }) Ui(n, root.transform);
    }

    private Transform holeLayer;
    static Transform Ui(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update(List<RaycastResult> uiCasts)
    {
        if (limb == null || limb.dismembered || !limb.prostheticInfo.hasProsthetic) { game.EndMinigame(); return; }
        bool click = game.handClicking && !wasClicking;
        wasClicking = game.handClicking;
        if (!click || game.currentItem == null || game.currentItem.condition <= 0f) return;
        limb.muscleHealth = Mathf.Min(100f, limb.muscleHealth + perHole);
        if (holeLayer != null && holesLeft - 1 < holeLayer.childCount) holeLayer.GetChild(holesLeft - 1).GetComponent<Image>().color = Color.gray;   // a placed patch
        game.currentItem.condition = Mathf.Max(0f, game.currentItem.condition - 0.05f);
        if (--holesLeft <= 0) { limb.muscleHealth = Mathf.Max(limb.muscleHealth, 100f); game.EndMinigame(); }
    }
}
