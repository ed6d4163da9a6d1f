// Stand-in for the game's player camera and HUD controller (PlayerCamera): only the members this plug-in uses.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class PlayerCamera : MonoBehaviour
{
    public enum UISoundType { Click, Open, Close }

    public static PlayerCamera main;
    public Body body;
    public Item dragItem;
    public Limb selectedLimb;
    public GameObject craftingPanel, tradeMenu, woundView;
    GameObject gunMenu;
    public Canvas mainCanvas;
    public Image gunBulletImage, holdingImage;
    public Material damagePass, mainScreenPass;
    public bool radialOpen, didDeathScreen;
    public bool[] showInfection = new bool[16];
    public float satSmooth = 1f, threatMusicTime;
    public int currentThreatTheme;
    public readonly List<string> alerts = new List<string>();
    public readonly List<Recipe> recipeList = new List<Recipe>();
    public readonly Dictionary<Recipe, Image> recipeIcons = new Dictionary<Recipe, Image>();

    void Awake()
    {
        main = this;
        // The player camera's object is the scene's main camera (Camera.main).
        gameObject.tag = "MainCamera";
        if (GetComponent<Camera>() == null) gameObject.AddComponent<Camera>();
        gameObject.AddComponent<MinigameBase>();   // each camera has its minigame screen (the old one goes with the old camera)
        var canvasGo = new GameObject("MainCanvas");
        canvasGo.transform.SetParent(transform, false);
        mainCanvas = canvasGo.AddComponent<Canvas>();
        craftingPanel = Panel("CraftingPanel");
        tradeMenu = Panel("TradeMenu");
        woundView = Panel("WoundView");
        gunMenu = Panel("GunMenu");
        gunBulletImage = Panel("GunBullets").AddComponent<Image>();
        holdingImage = Panel("Holding").AddComponent<Image>();
        damagePass = new Material(Shader.Find("Sprites/Default")) { name = "DamagePass" };
        mainScreenPass = new Material(Shader.Find("Sprites/Default")) { name = "MainScreenPass" };
    }

    GameObject Panel(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(mainCanvas.transform, false);
        go.SetActive(false);
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { RefreshRecipeList(); }

    void Update()
    {
        HandleInput();
        HandleCursorIcon();
        HandleGunMenu();
        HandleScreenShaders();
        if (body != null && !body.alive && !didDeathScreen) { didDeathScreen = true; DoAlert("you died", true); }
    }

    // Keys: wound view, crafting and pause panels open and close.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleInput()
    {
        if (ConsoleScript.instance != null && ConsoleScript.instance.active) return;
        if (Input.GetKeyDown(KeyBinds.GetBind("woundview"))) Toggle(woundView);
        if (Input.GetKeyDown(KeyBinds.GetBind("craft"))) { Toggle(craftingPanel); if (craftingPanel.activeSelf) RefreshRecipeList(); }
        if (Input.GetKeyDown(KeyBinds.GetBind("pause"))) { woundView.SetActive(false); craftingPanel.SetActive(false); tradeMenu.SetActive(false); }
        if (dragItem != null && Input.GetMouseButtonUp(0)) dragItem = null;   // a released item stays where it was
    }

    void Toggle(GameObject panel) { panel.SetActive(!panel.activeSelf); PlayUISound(panel.activeSelf ? UISoundType.Open : UISoundType.Close, 1f); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleCursorIcon() { }

    // The gun menu shows while the player holds a gun.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleGunMenu()
    {
        bool gun = body != null && body.HoldingItem(body.handSlot) && body.GetItem(body.handSlot)?.GetComponent<GunScript>() != null;
        if (gunMenu.activeSelf != gun) gunMenu.SetActive(gun);
    }

    // Screen effects follow the player's state.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleScreenShaders()
    {
        if (body == null) return;
        float eyes = 0f;
        if (body.limbs != null && body.limbs.Length > 0 && body.limbs[0] != null) eyes = body.limbs[0].dismembered ? 2f : 0f;
        // No eyes or a blindfold: the screen goes dark; one eye gone dims it.
        if (body.bothEyesGone || body.GetWearable("blindfold") != null) eyes = 2f;
        else if (body.eyeGone) eyes = Mathf.Max(eyes, 1f);
        damagePass.SetFloat("_EyeDamage", eyes);
        mainScreenPass.SetFloat("_BloodAmount", 0f);
        mainScreenPass.SetFloat("_Stamina", 0f);
    }

    public void DoAlert(string text, bool important = false)
    {
        alerts.Add(text);
        Debug.Log("[alert] " + text);
    }

    public static void PlayUISound(string sound, float volume) { }

    public void PlayUISound(UISoundType type, float volume) { PlayUISound(type.ToString(), volume); }

    public void PlayBackpackSound() { }

    public static Vector2 ImageSizeDelta(Texture2D tex, float scale, float max)
    {
        if (tex == null) return Vector2.zero;
        var v = new Vector2(tex.width, tex.height) * scale;
        float m = Mathf.Max(v.x, v.y);
        return m > max && m > 0f ? v * (max / m) : v;
    }

    public IEnumerator FlashBrain()
    {
        satSmooth = 0f;
        yield return new WaitForSeconds(0.2f);
        satSmooth = 1f;
    }

    // The recipes the player can see in the crafting panel, each shown with its result's icon.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshRecipeList()
    {
        recipeList.Clear();
        recipeList.AddRange(Recipes.recipes);
        foreach (Recipe r in recipeList)
        {
            if (!recipeIcons.TryGetValue(r, out Image icon))
            {
                recipeIcons[r] = icon = new GameObject("RecipeIcon", typeof(RectTransform)).AddComponent<Image>();
                icon.transform.SetParent(craftingPanel.transform, false);
            }
            icon.gameObject.SetActive(r.visible);
            if (r.visible) (icon.sprite, icon.color) = r.resultSprite;
        }
    }

    // The craft button of a recipe in the crafting panel.
    public bool TryCraft(Recipe recipe)
    {
        if (recipe == null || body == null) return false;
        bool made = recipe.TryMake();
        if (made) { DoAlert("crafted " + recipe.result?.id, false); RefreshRecipeList(); }
        return made;
    }

    // Drag and drop: the dragged item is dropped on a limb.
    public void DropItemOnLimb(Item item, Limb limb)
    {
        dragItem = item;
        selectedLimb = limb;
        ApplyWoundItem(item);
        dragItem = null;
    }

    // The item reaches the selected limb through its limb use.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyWoundItem(Item item)
    {
        if (item == null || selectedLimb == null) return;
        var info = item.Stats;
        if (info == null || !info.ActuallyUsableOnLimb(item)) { DoAlert("can't use that here", false); return; }
        if (info.useLimbAction != null) info.useLimbAction(selectedLimb, item);
        // A liquid container with no limb use of its own gives the limb a dose of its liquids (the plug-in's dose on a wooden limb).
        else if (item.TryGetComponent<WaterContainerItem>(out var wc)) wc.Inject(selectedLimb, 35f);
    }

    // The hover text of an item: its name and description.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public (string, string) ItemHoverDescription(Item item)
    {
        if (item == null) return ("", "");
        var info = item.Stats;
        string name = info != null && !string.IsNullOrEmpty(info.fullName) ? info.fullName : Locale.GetItem(item.id);
        return (name, info?.description ?? "");
    }
}
