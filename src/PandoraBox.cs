using System.IO;
using CUCoreLib;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;

internal static class PandoraBox
{
    public const string Id = "pandora_box";
    public const string Category = "pandora";
    /// <summary>
    /// IsFull treats 99.99 as full rather than this exact value, so float rounding in the fill
    /// amount still opens the box.
    /// </summary>
    public const float Capacity = 100f;

    // Recognition.min for the box.
    public const int UnrecognizableInt = 999;

    public static Sprite BoxSprite;

    /// <summary>
    /// Load the closed-box sprite from the plugin folder. The item registers
    /// itself on SetupItems; the sprite is assigned there.
    /// </summary>
    public static void Initialize(string dllDir)
    {
        string boxPath = Path.Combine(dllDir, "prosthetics", "crates", Id, "pandora_box.png");
        if (!File.Exists(boxPath))
        {
            ProstheticsPlugin.Log?.LogWarning($"PandoraBox: sprite missing at {boxPath}");
            return;
        }

        // The 2×2 size is a placeholder; LoadImage resizes the texture to the image's real
        // dimensions.
        Texture2D tex = new Texture2D(2, 2);
        ImageConversion.LoadImage(tex, File.ReadAllBytes(boxPath));
        tex.filterMode = FilterMode.Point;
        // Pixels per unit equal to the width makes the sprite one world unit wide at any
        // resolution, e.g. 32 px wide gives 1 unit.
        BoxSprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                  new Vector2(0.5f, 0.5f), tex.width);

        ProstheticsPlugin.Log?.LogInfo(
            $"PandoraBox assets: box={BoxSprite != null}");
    }

    /// <summary>
    /// Register "pandora_box" as a liquid container. Runs from the
    /// Item.SetupItems postfix; re-clears destroyAtZeroCondition and re-seeds
    /// the recognition minimum after registration.
    /// </summary>
    internal static void RegisterItem()
    {
        var info = new LiquidItemInfo
        {
            capacity      = Capacity,
            autoFill      = false,
            defaultContents = new System.Collections.Generic.List<LiquidStack>(),
            category      = Category,
            usable        = true,
            useAction     = PandoraVision.Use,
            usableOnLimb  = false,
            destroyAtZeroCondition = false,
            combineable   = false,
            weight        = 2.5f,
            scaleWeightWithCondition = false,
            value         = 20,
            rec           = new Recognition(UnrecognizableInt),
        };
        info.fullName      = ModLocale.Get("main", Id);
        info.description   = ModLocale.Get("main", "pandora_boxdsc");
        info.rotSpeed      = 0f;
        info.SetTags();

        // A failed registration is logged and swallowed, so the box item simply does not exist
        // that session.
        try
        {
            ItemRegistry.Register(Id, info, BoxSprite, 1);
            if (Item.GlobalItems != null
                && Item.GlobalItems.TryGetValue(Id, out var reg) && reg != null)
            {
                // The registered entry is re-read because registration can apply its own defaults
                // over the info; false keeps an emptied or worn box alive.
                if (reg.destroyAtZeroCondition)
                {
                    reg.destroyAtZeroCondition = false;
                    ProstheticsPlugin.Log?.LogInfo(
                        "PandoraBox: re-cleared destroyAtZeroCondition after smart defaults");
                }
                // Registration defaults may overwrite rec.min, so re-seed it.
                if (reg.rec != null) reg.rec.min = UnrecognizableInt;
            }
            ProstheticsPlugin.Log?.LogInfo(
                $"PandoraBox: registered '{Id}' in category '{Category}'");
        }
        catch (System.Exception e)
        {
            ProstheticsPlugin.Log?.LogWarning(
                $"PandoraBox: register failed: {e.GetType().Name}: {e.Message}");
        }
    }

    public static bool Is(Item item)
        => item != null && item.id == Id;

    /// <summary>
    /// Full = the box holds a whole relic chip's worth of neural connectomes.
    /// </summary>
    public static bool IsFull(Item item)
    {
        var c = item != null ? item.GetComponent<WaterContainerItem>() : null;
        // Only the connectome amount counts; other liquids never make the box full.
        return c != null && c.AmountOf("neuralconnectomes") >= 99.99f;
    }

    /// <summary>
    /// Replace a full box with the relic chip. If the box was held, the chip
    /// goes into the same hand slot. Returns the spawned chip, or null.
    /// </summary>
    public static Item Open(Item box)
    {
        if (box == null) return null;
        Vector3 pos = box.transform.position;
        // A box lying on the ground has no parent, so there is no holder and the chip lands at the
        // box's position.
        var holder = box.transform.parent != null
            ? box.transform.parent.GetComponentInParent<Body>() : null;
        // The slot must be read before DropItem; once dropped, the box is in no slot and this
        // would return -1.
        int slot = HeldSlotOf(holder, box);

        // Reveal: drop the box, then crack it open.
        if (holder != null) holder.DropItem(box);
        Sound.Play("explosion", pos, false, true, null, 1f, 1f, false, false);
        Sound.Play("scrapmetal", pos, false, true, null, 1f, 0.7f, false, false);
        FlashbangOverlay.PlayFlashUnconditional();   // the reveal: full blind, ignoring flashresist

        // The chip is spawned at the position captured before the drop.
        Item chip = RelicChip.Spawn(pos);
        UnityEngine.Object.Destroy(box.gameObject);

        // A box that was not held (slot -1) leaves the chip on the ground.
        if (chip != null && holder != null && slot >= 0)
            holder.PickUpItem(chip, slot, true); // into the opener's hand
        PlayerCamera.main?.DoAlert(
            ModLocale.T("alert.the_reliquary_opens"), false);
        ProstheticsPlugin.Log?.LogInfo(
            $"[Pandora] box opened — relic chip revealed{(slot >= 0 ? $" in slot {slot}" : " on the ground")}");
        return chip;
    }

    private static int HeldSlotOf(Body holder, Item item)
    {
        if (holder == null || holder.slots == null) return -1;
        for (int i = 0; i < holder.slots.Length; i++)
            if (holder.HoldingItem(i) && holder.GetItem(i) == item) return i;
        return -1;
    }
}

/// <summary>
/// Polls the box contents every frame and opens it once when it becomes full.
/// </summary>
internal class PandoraBoxWatcher : MonoBehaviour
{
    private Item _item;
    private bool _opened;

    private void Start()
    {
        _item = GetComponent<Item>();
    }

    private void Update()
    {
        // Open runs once per watcher; _opened stays true even if Open returns null.
        if (_opened || _item == null) return;
        if (!PandoraBox.IsFull(_item)) return;
        _opened = true;
        PandoraBox.Open(_item);
    }
}

/// <summary>
/// Attach the fill watcher to every box at spawn.
/// </summary>
[HarmonyPatch(typeof(Item), "Start")]
internal static class PandoraBoxWatcherPatch
{
    private static void Postfix(Item __instance)
    {
        if (!PandoraBox.Is(__instance)) return;
        // The check keeps a second Start call from adding a second watcher.
        if (__instance.GetComponent<PandoraBoxWatcher>() == null)
            __instance.gameObject.AddComponent<PandoraBoxWatcher>();
    }
}

/// <summary>
/// Only neural connectomes go into the box: combining anything else with it
/// is refused outright (alert, method false).
/// </summary>
[HarmonyPatch(typeof(Body), "CombineItems")]
internal static class PandoraBoxLiquidGuardPatch
{
    internal static bool Refused(Item it1, Item it2)
    {
        // Only combining into the box (box as it1) is gated; the box as it2 is not checked here.
        if (!PandoraBox.Is(it1)) return false;
        var wc = it2 != null ? it2.GetComponent<WaterContainerItem>() : null;
        // A source with more than 0.01 connectomes passes even if it also holds other liquids; a
        // source with no liquid container is always refused.
        return wc == null || !(wc.AmountOf("neuralconnectomes") > 0.01f);
    }

    private static bool Prefix(Body __instance, Item it1, Item it2)
    {
        if (!Refused(it1, it2)) return true;
        // The alert shows only for the local body, while the refusal applies on every peer.
        if (GallanixMPBridge.IsBodyLocal(__instance))
            PlayerCamera.main?.DoAlert(
                ModLocale.T("alert.nothing_else_will_go_into_it"), false);
        // Returning false skips the original CombineItems entirely.
        return false;
    }
}

/// <summary>
/// Stop the combine UI from offering anything but connectomes into the box.
/// </summary>
[HarmonyPatch(typeof(Body), "CanCombine")]
internal static class PandoraBoxCanCombineGuardPatch
{
    private static void Postfix(Item it1, Item it2, ref bool __result)
    {
        // This can only turn true into false; it never enables a combine.
        if (__result && PandoraBoxLiquidGuardPatch.Refused(it1, it2)) __result = false;
    }
}

/// <summary>
/// An unrecognized box hovers with the unknown-object text plus the
/// box-unreadable line. The charge line is always appended.
/// </summary>
[HarmonyPatch(typeof(PlayerCamera), "ItemHoverDescription")]
internal static class PandoraBoxHoverPatch
{
    private static void Postfix(Item item, ref (string, string) __result)
    {
        if (!PandoraBox.Is(item)) return;
        // A missing Stats or rec counts as unrecognized.
        if (item.Stats == null || item.Stats.rec == null || !item.Stats.rec.recognizable)
        {
            // This replaces the whole description; the name in Item1 is left as is.
            __result.Item2 = Locale.GetOther("unknownobjectdsc")
                             + "\n\n" + ModLocale.T("pandora.box_unreadable");
        }
        // Appended in both the recognized and unrecognized cases.
        __result.Item2 += "\n" + PandoraVision.ChargeLine();
    }
}

/// <summary>
/// Register the box at the end of Item.SetupItems.
/// </summary>
[HarmonyPatch(typeof(Item), "SetupItems")]
internal static class PandoraBoxSetupPatch
{
    private static void Postfix()
    {
        // Runs on every SetupItems call, so registration repeats each time.
        PandoraBox.RegisterItem();
    }
}
