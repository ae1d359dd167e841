/*
 * Lets the player put a white or red lock on inventory items and keeps the game's inventory
 * routines from merging, moving or taking those items. Init binds the settings and Update handles
 * the chest shortcut, while the Harmony patch classes hook item clicks, grid drawing, tooltips,
 * stack searches and the bulk move routines. Most patches check Plugin.ItemsOn and read lock state
 * through Level and Closed. Bulk moves pair a prefix, which hides locked items or raises a context
 * counter, with a finalizer that undoes it, so lists and counters recover even when the patched
 * method throws. TakeAllContext's counters tell the MoveAll patches whether a chest or the
 * player's own grave is being emptied.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GC.ValheimPlusPlus.ItemLock;

internal static class Plugin
{
    public const string Guid = "sollavex.gc_itemlock";
    public const string ModName = "GC_ItemLock";
    public const string Version = "1.0.0";
    internal static ManualLogSource Log = null!;

    internal static ConfigEntry<bool> ItemsEnabled = null!;
    internal static ConfigEntry<bool> ChestsEnabled = null!;
    internal static ConfigEntry<KeyCode> ItemModifier = null!;
    internal static ConfigEntry<KeyboardShortcut> ChestKey = null!;
    internal static ConfigEntry<bool> ProtectFromStacking = null!;
    internal static ConfigEntry<bool> ProtectFromTakeAll = null!;
    internal static ConfigEntry<bool> RestoreAfterDeath = null!;
    internal static ConfigEntry<bool> WhiteStacksTakeNew = null!;
    internal static ConfigEntry<bool> RedStacksTakeNew = null!;

    internal static Sprite LockIcon = null!;

    /// <summary>
    /// Tints for the lock badge: white is nearly opaque, red is fully opaque.
    /// </summary>
    internal static readonly Color WhiteLock = new(1f, 1f, 1f, 0.95f);
    internal static readonly Color RedLock = new(1f, 0.28f, 0.22f, 1f);

    /// <summary>
    /// True when the chainloader already lists a plugin under this same GUID, which switches every
    /// feature here off.
    /// </summary>
    internal static bool Blocked => global::BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);

    internal static bool ItemsOn => ItemsEnabled.Value && !Blocked && VppPlugin.Allowed;

    /// <summary>
    /// Chest locking also needs VppPlugin.OnServer, and its switch is bound through BindSynced,
    /// unlike the item switches.
    /// </summary>
    internal static bool ChestsOn => ChestsEnabled.Value && !Blocked && VppPlugin.Allowed && VppPlugin.OnServer;

    internal static void Init(ConfigFile Config, Harmony harmony)
    {
        Log = VppPlugin.Log;
        ItemsEnabled = Gc.Bind(Config, "2 - Item Lock", "ItemsEnabled", true,
            "Items fixieren: Alt+Linksklick = weißes Schloss (nicht einlagern, nicht sortieren, Platz nach dem Tod), Alt+Rechtsklick = rotes Schloss (zusätzlich nie zum Craften oder Bauen verbrauchen). Im Inventar und in Kisten.");
        ChestsEnabled = Gc.BindSynced(Config, "2 - Item Lock", "ChestsEnabled", true,
            "Kisten mit Alt+L für Automatik sperren (wird vom Server vorgegeben).");
        ItemModifier = Gc.Bind(Config, "2 - Item Lock", "ItemLockModifier", KeyCode.LeftAlt,
            "Diese Taste halten: Linksklick auf ein Item setzt oder löst das weiße Schloss, Rechtsklick das rote.");
        ChestKey = Gc.Bind(Config, "2 - Item Lock", "ChestLockKey", new KeyboardShortcut(KeyCode.L, KeyCode.LeftAlt),
            "Auf eine Kiste schauen und diese Tasten drücken: Kiste für Automatik sperren oder freigeben.");
        ProtectFromStacking = Gc.Bind(Config, "2 - Item Lock - Rules", "ProtectFromStacking", true,
            "Fixierte Items nie in Kisten stapeln (Stapel ablegen, E halten, V+ Auto-Stack).");
        ProtectFromTakeAll = Gc.Bind(Config, "2 - Item Lock - Rules", "ProtectFromTakeAll", true,
            "Fixierte Items in Kisten und Fahrzeugen bleiben bei 'Alles nehmen' liegen (Grabsteine ausgenommen).");
        WhiteStacksTakeNew = Gc.Bind(Config, "2 - Item Lock - Rules", "WhiteStacksTakeNewItems", true,
            "Neue Items gleicher Art (Aufheben, Alles nehmen, Craften) dürfen in weiß fixierte Stapel. Aus = sie bekommen einen eigenen Stapel.");
        RedStacksTakeNew = Gc.Bind(Config, "2 - Item Lock - Rules", "RedStacksTakeNewItems", false,
            "Neue Items gleicher Art dürfen in rot fixierte Stapel und sind dann ebenfalls gesperrt. Aus = sie bekommen einen eigenen Stapel.");
        RestoreAfterDeath = Gc.Bind(Config, "2 - Item Lock - Rules", "RestoreAfterDeath", true,
            "Beim Leeren des eigenen Grabsteins kommen fixierte Items auf ihren alten Platz. Was dort liegt, wandert auf einen freien Platz oder in den Grabstein.");

        // Runs after every entry above is bound.
        VPlusFilter.Apply(harmony);
    }

    internal static void Update()
    {
        // Acts only while a local player exists and the inventory screen is closed, and only on
        // the frame the chest shortcut is pressed.
        if (!ChestsOn || Gc.IsHeadless || Player.m_localPlayer == null || InventoryGui.IsVisible()) return;
        if (!Gc.Down(ChestKey)) return;
        Container container = Gc.Hovered<Container>();
        if (!GcWard.IsPlayerChest(container)) return;
        // The hovered object must be a player chest that the local player can access under ward
        // rules.
        if (!PrivateArea.CheckAccess(container.transform.position, 0f, true, false)) return;
        ZNetView view = container.m_nview;
        if (view == null || !view.IsValid()) return;
        // The new state is the inverse of the stored "gc_noauto" flag; it is not written here but
        // handed to ChestLockRpcPatch.Send.
        bool locking = !view.GetZDO().GetBool("gc_noauto", false);
        ChestLockRpcPatch.Send(view, locking);
        Gc.Center(GcLoc.Get(locking ? "gcl_chest_locked" : "gcl_chest_unlocked"));
    }

    /// <summary>
    /// Locks may be toggled only in the local player's own inventory or in the inventory of the
    /// container currently open in the GUI; any other grid, or one without an inventory, returns
    /// false.
    /// </summary>
    internal static bool Lockable(InventoryGui gui, InventoryGrid grid)
    {
        Inventory inventory = grid != null ? grid.GetInventory() : null;
        if (inventory == null) return false;
        Player player = Player.m_localPlayer;
        if (player != null && inventory == player.GetInventory()) return true;
        Container container = gui.m_currentContainer;
        return container != null && inventory == container.GetInventory();
    }

    /// <summary>
    /// Ranks an item 0 (free), 1 (white) or 2 (red); the red check comes first, so a red item is
    /// never reported as 1.
    /// </summary>
    internal static int Level(ItemDrop.ItemData item) => Gc.IsHardLocked(item) ? 2 : Gc.IsLocked(item) ? 1 : 0;

    /// <summary>
    /// Level 2 writes both keys, so a red item also carries the white key; level 1 drops only the
    /// red key; zero or below removes both.
    /// </summary>
    internal static void SetLevel(ItemDrop.ItemData item, int level)
    {
        if (level <= 0)
        {
            item.m_customData.Remove("gc_locked");
            item.m_customData.Remove("gc_locked_red");
            return;
        }
        item.m_customData["gc_locked"] = "1";
        if (level >= 2)
            item.m_customData["gc_locked_red"] = "1";
        else
            item.m_customData.Remove("gc_locked_red");
    }

    internal static void Toggle(ItemDrop.ItemData item, bool red)
    {
        int old = Level(item);
        // A click of the same colour clears the lock, any other click sets that colour. Example:
        // white click on a red item (old 2) gives 1, red click on it gives 0.
        int now = red ? old == 2 ? 0 : 2 : old == 1 ? 0 : 1;
        SetLevel(item, now);
        Gc.TopLeft(GcLoc.Get(now == 1 ? "gcl_item_locked" : now == 0 ? "gcl_item_unlocked" : "gcl_item_locked_red",
            Localization.instance.Localize(item.m_shared.m_name)));
    }

    /// <summary>
    /// True when new items of the same kind must not merge into this locked stack: red stacks
    /// follow RedStacksTakeNew, white stacks follow WhiteStacksTakeNew. Unlocked items, or items
    /// with the feature off, are never closed.
    /// </summary>
    internal static bool Closed(ItemDrop.ItemData item)
    {
        if (!ItemsOn || !Gc.IsLocked(item)) return false;
        return Gc.IsHardLocked(item) ? !RedStacksTakeNew.Value : !WhiteStacksTakeNew.Value;
    }

    /// <summary>
    /// Cheap pre-check: false when both colours accept new items, so the per-item scans below can
    /// be skipped.
    /// </summary>
    internal static bool AnyClosed => ItemsOn && (!RedStacksTakeNew.Value || !WhiteStacksTakeNew.Value);
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
internal static class SelectPatch
{
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, bool __runOriginal)
    {
        // A prefix that already cancelled the original keeps it cancelled; Priority.Last makes
        // this prefix run after the others.
        if (!__runOriginal) return false;
        // Any missing condition, such as an active drag or the modifier key not held, leaves the
        // normal click behaviour untouched.
        if (!Plugin.ItemsOn || item == null || __instance.m_dragGo != null ||
            !Input.GetKey(Plugin.ItemModifier.Value) || !Plugin.Lockable(__instance, grid)) return true;
        Plugin.Toggle(item, false);
        grid.GetInventory().Changed(false, false);
        // Returning false stops the original, so the modified click only toggles the lock and does
        // not pick the item up.
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
internal static class RightClickPatch
{
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        if (!Plugin.ItemsOn || item == null || !Input.GetKey(Plugin.ItemModifier.Value) || !Plugin.Lockable(__instance, grid)) return true;
        Plugin.Toggle(item, true);
        // Same flow as the left click, but it sets or clears the red lock.
        grid.GetInventory().Changed(false, false);
        return false;
    }
}

/// <summary>
/// Lock badge in the corner of the slot image, one child object per element.
/// </summary>
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
internal static class GridIconPatch
{
    private const string IconName = "GC_LockIcon";
    /// <summary>
    /// Reused on every call and cleared first; it maps a slot key to the locked item in that slot.
    /// </summary>
    private static readonly Dictionary<int, ItemDrop.ItemData> Locked = new();

    private static void Postfix(InventoryGrid __instance)
    {
        Inventory inventory = __instance.m_inventory;
        if (inventory == null) return;
        // The sprite is created once, on the first grid redraw.
        if (Plugin.LockIcon is null) Plugin.LockIcon = GcUi.LockSprite();

        Locked.Clear();
        // With item locking off the map stays empty, so every existing badge is hidden below.
        if (Plugin.ItemsOn)
            foreach (ItemDrop.ItemData item in inventory.m_inventory)
                if (Gc.IsLocked(item)) Locked[item.m_gridPos.y * 1000 + item.m_gridPos.x] = item;

        foreach (InventoryElement element in __instance.m_elements)
        {
            bool has = Locked.TryGetValue(element.Position.y * 1000 + element.Position.x, out ItemDrop.ItemData item);
            Transform badge = element.transform.Find(IconName);
            // Badges are created only for locked slots and then kept on the element; later redraws
            // only recolour them or switch them on and off.
            if (badge == null)
            {
                if (!has) continue;
                GameObject obj = new(IconName, typeof(RectTransform), typeof(Image));
                obj.transform.SetParent(element.transform, false);
                RectTransform rect = (RectTransform)obj.transform;
                // Anchored to the slot's top-left corner, 3 pixels in and 16 by 16 pixels.
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(3f, -3f);
                rect.sizeDelta = new Vector2(16f, 16f);
                Image image = obj.GetComponent<Image>();
                image.sprite = Plugin.LockIcon;
                // Keeps the badge from catching clicks meant for the slot underneath.
                image.raycastTarget = false;
                badge = obj.transform;
            }
            if (has)
                badge.GetComponent<Image>().color = Gc.IsHardLocked(item) ? Plugin.RedLock : Plugin.WhiteLock;
            // Changes the active state only when it differs.
            if (badge.gameObject.activeSelf != has) badge.gameObject.SetActive(has);
        }
    }
}

[HarmonyPatch]
internal static class StackMergePatches
{
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
    [HarmonyPostfix]
    private static void FindItem(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
    {
        // When the game picked a stack that refuses new items, the result is cleared and replaced
        // by the first stack in list order with the same name, quality and world level that still
        // has room and is not closed; null makes the caller start a new stack.
        if (__result == null || !Plugin.Closed(__result)) return;
        __result = null;
        foreach (ItemDrop.ItemData candidate in __instance.m_inventory)
        {
            if (candidate.m_shared.m_name != name || candidate.m_quality != quality) continue;
            if (candidate.m_stack >= candidate.m_shared.m_maxStackSize || candidate.m_worldLevel != worldLevel) continue;
            if (Plugin.Closed(candidate)) continue;
            __result = candidate;
            return;
        }
    }

    /// <summary>
    /// Nesting depth of MoveAll, raised in its prefix and lowered in its finalizer, so it also
    /// drops when MoveAll throws and never goes below zero.
    /// </summary>
    private static int moveAllDepth;

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
    [HarmonyPrefix]
    private static void MoveAllEnter() => moveAllDepth++;

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
    [HarmonyFinalizer]
    private static void MoveAllLeave() => moveAllDepth = System.Math.Max(0, moveAllDepth - 1);

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
        typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    [HarmonyPrefix]
    private static bool AddAtSlot(Inventory __instance, int x, int y, ref bool __result)
    {
        // Only inside MoveAll: adding at a slot that holds a closed stack is refused with a false
        // result instead of merging into it.
        if (moveAllDepth <= 0 || !Plugin.AnyClosed || !Plugin.Closed(__instance.GetItemAt(x, y))) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackSpace))]
    [HarmonyPostfix]
    private static void FindSpace(Inventory __instance, string name, float worldLevel, ref int __result)
    {
        // The game's free stack room counts closed stacks too, so their room is subtracted.
        // Example: result 70 and a closed stack at 30 of 50 gives 70 - 20 = 50; the result is
        // clamped at 0.
        if (__result <= 0 || !Plugin.AnyClosed) return;
        foreach (ItemDrop.ItemData candidate in __instance.m_inventory)
        {
            if (candidate.m_shared.m_name != name || candidate.m_stack >= candidate.m_shared.m_maxStackSize) continue;
            if (candidate.m_worldLevel != worldLevel || !Plugin.Closed(candidate)) continue;
            __result -= candidate.m_shared.m_maxStackSize - candidate.m_stack;
        }
        __result = System.Math.Max(0, __result);
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(int))]
internal static class TooltipPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
    {
        if (Plugin.ItemsOn && Gc.IsLocked(__instance))
            __result += "\n\n" + GcLoc.Get(Gc.IsHardLocked(__instance) ? "gcl_tooltip_red" : "gcl_tooltip_white");
    }
}

/// <summary>
/// Hides locked items of the source inventory during StackAll. The finalizer restores exactly
/// what was hidden, also when the original throws.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
internal static class StackAllPatch
{
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(Inventory fromInventory, out List<ItemDrop.ItemData> __state)
    {
        __state = null;
        if (!Plugin.ItemsOn || !Plugin.ProtectFromStacking.Value) return;
        // Locked items are taken out of the source list for the run so StackAll cannot see them;
        // VeryHigh priority does this before most other prefixes.
        List<ItemDrop.ItemData> found = fromInventory.m_inventory.FindAll(Gc.IsLocked);
        if (found.Count == 0) return;
        fromInventory.m_inventory.RemoveAll(Gc.IsLocked);
        __state = found;
    }

    [HarmonyPriority(Priority.Last)]
    private static void Finalizer(Inventory fromInventory, List<ItemDrop.ItemData> __state)
    {
        if (__state == null) return;
        // Hidden items are appended again with their grid positions unchanged, so they reappear in
        // their old slots even if StackAll threw.
        fromInventory.m_inventory.AddRange(__state);
        fromInventory.Changed(false, false);
    }
}

/// <summary>
/// "Take all" without the locked items. MoveAll does not know why it is called.
/// </summary>
[HarmonyPatch]
internal static class TakeAllContext
{
    /// <summary>
    /// Counters for a take-all running on a chest and on the player's own grave; the MoveAll
    /// patches read them.
    /// </summary>
    internal static int Depth;
    internal static int GraveDepth;

    private const int None = 0;
    private const int Chest = 1;
    private const int OwnGrave = 2;

    private static int Kind(Container container)
    {
        if (container == null) return None;
        TombStone grave = container.GetComponent<TombStone>();
        if (grave == null) return Chest;
        // A container without a TombStone counts as a chest; a grave counts only when its net view
        // is valid and the local player owns it, so another player's grave gives None and no
        // protection or restore happens.
        return grave.m_nview != null && grave.m_nview.IsValid() && grave.IsOwner() ? OwnGrave : None;
    }

    private static void Enter(int kind)
    {
        if (kind == Chest) Depth++;
        else if (kind == OwnGrave) GraveDepth++;
    }

    private static void Leave(int kind)
    {
        if (kind == Chest) Depth = System.Math.Max(0, Depth - 1);
        else if (kind == OwnGrave) GraveDepth = System.Math.Max(0, GraveDepth - 1);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
    [HarmonyPrefix]
    private static void GuiPrefix(InventoryGui __instance, out int __state)
    {
        // The kind is kept in __state so the finalizer lowers the same counter, even when the kind
        // would read differently later.
        __state = Kind(__instance.m_currentContainer);
        Enter(__state);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
    [HarmonyFinalizer]
    private static void GuiFinalizer(int __state) => Leave(__state);

    /// <summary>
    /// Take-all also arrives as a network response; it is wrapped the same way as the GUI button.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_TakeAllResponse))]
    [HarmonyPrefix]
    private static void RpcPrefix(Container __instance, out int __state)
    {
        __state = Kind(__instance);
        Enter(__state);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.RPC_TakeAllResponse))]
    [HarmonyFinalizer]
    private static void RpcFinalizer(int __state) => Leave(__state);
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
internal static class MoveAllPatch
{
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(Inventory fromInventory, out List<ItemDrop.ItemData> __state)
    {
        __state = null;
        // Applies only inside a chest take-all; grave take-alls and other MoveAll calls move
        // everything.
        if (!Plugin.ItemsOn || !Plugin.ProtectFromTakeAll.Value || TakeAllContext.Depth <= 0) return;
        List<ItemDrop.ItemData> found = fromInventory.m_inventory.FindAll(Gc.IsLocked);
        if (found.Count == 0) return;
        fromInventory.m_inventory.RemoveAll(Gc.IsLocked);
        __state = found;
    }

    [HarmonyPriority(Priority.Last)]
    private static void Finalizer(Inventory fromInventory, List<ItemDrop.ItemData> __state)
    {
        if (__state == null) return;
        fromInventory.m_inventory.AddRange(__state);
        fromInventory.Changed(false, false);
    }
}

/// <summary>
/// Emptying your own grave puts locked items back in their former slot. Whatever sits there now
/// moves to a free slot, or into the grave when there is none; equipped gear and quest items stay,
/// and the locked item then stays in the grave.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
internal static class GraveRestorePatch
{
    /// <summary>
    /// Results of a grave restore: locked items put back, occupants moved to a free slot, and
    /// occupants pushed into the grave.
    /// </summary>
    internal sealed class State
    {
        public int Restored;
        public int Moved;
        public readonly List<ItemDrop.ItemData> Swapped = new();
    }

    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(Inventory __instance, Inventory fromInventory, out State __state)
    {
        __state = null;
        Player player = Player.m_localPlayer;
        // Runs only while the local player's own grave is being emptied into the local player's
        // inventory.
        if (!Plugin.ItemsOn || !Plugin.RestoreAfterDeath.Value || TakeAllContext.GraveDepth <= 0 || player == null || __instance != player.GetInventory())
            return;
        // Only locked items whose stored slot fits inside the player's grid are restored; the rest
        // are left for the normal MoveAll.
        List<ItemDrop.ItemData> locked = fromInventory.m_inventory.FindAll(item =>
            Gc.IsLocked(item)
            && item.m_gridPos.x >= 0 && item.m_gridPos.y >= 0
            && item.m_gridPos.x < __instance.m_width && item.m_gridPos.y < __instance.m_height);
        if (locked.Count == 0) return;

        // Every target slot of a locked item is reserved, so a displaced occupant is never parked
        // on another locked item's slot.
        HashSet<int> reserved = new();
        foreach (ItemDrop.ItemData item in locked) reserved.Add(Key(item.m_gridPos));

        State state = __state = new State();
        foreach (ItemDrop.ItemData lockedItem in locked)
        {
            ItemDrop.ItemData occupant = __instance.GetItemAt(lockedItem.m_gridPos.x, lockedItem.m_gridPos.y);
            bool swapOut = false;
            if (occupant != null)
            {
                // The search direction comes from TopFirst for the occupant.
                Vector2i free = FreeSlot(__instance, reserved, __instance.TopFirst(occupant));
                if (free.x >= 0)
                {
                    occupant.m_gridPos = free;
                    state.Moved++;
                }
                else if (player.IsItemEquiped(occupant) || occupant.m_shared.m_questItem)
                {
                    // With no free slot, equipped or quest items are not swapped out; that locked
                    // item stays in the grave and its slot is released for other occupants.
                    reserved.Remove(Key(lockedItem.m_gridPos));
                    continue;
                }
                else
                {
                    // Any other occupant trades places with the locked item and goes into the
                    // grave.
                    swapOut = true;
                }
            }
            // The locked item keeps its stored grid position, so adding it to the player's list
            // puts it back in its old slot.
            fromInventory.m_inventory.Remove(lockedItem);
            if (swapOut)
            {
                __instance.m_inventory.Remove(occupant);
                fromInventory.m_inventory.Add(occupant);
                state.Swapped.Add(occupant);
            }
            __instance.m_inventory.Add(lockedItem);
            state.Restored++;
        }
        // Both inventories are refreshed before the original MoveAll carries the rest over.
        __instance.Changed(false, false);
        fromInventory.Changed(false, false);
    }

    [HarmonyPriority(Priority.Last)]
    private static void Finalizer(Inventory fromInventory, State __state)
    {
        // No message when nothing was restored.
        if (__state == null || __state.Restored == 0) return;
        Gc.TopLeft(GcLoc.Get("gcl_grave_moved", __state.Restored, __state.Moved));
        // Swapped occupants that MoveAll could not bring back still lie in the grave; only those
        // are counted for the second message.
        int stillAway = 0;
        foreach (ItemDrop.ItemData item in __state.Swapped)
            if (fromInventory.m_inventory.Contains(item)) stillAway++;
        if (stillAway > 0) Gc.Center(GcLoc.Get("gcl_grave_kept", stillAway));
    }

    /// <summary>
    /// Same y * 1000 + x key as the grid badges.
    /// </summary>
    private static int Key(Vector2i pos) => pos.y * 1000 + pos.x;

    /// <summary>
    /// Scans rows top to bottom, or bottom to top when topFirst is false, each row left to right,
    /// skipping reserved and occupied slots. Example: height 4 and topFirst false checks rows 3, 2,
    /// 1, 0. Returns (-1, -1) when the grid is full.
    /// </summary>
    private static Vector2i FreeSlot(Inventory inventory, HashSet<int> reserved, bool topFirst)
    {
        for (int row = 0; row < inventory.m_height; row++)
        {
            int y = topFirst ? row : inventory.m_height - 1 - row;
            for (int x = 0; x < inventory.m_width; x++)
            {
                if (reserved.Contains(y * 1000 + x) || inventory.GetItemAt(x, y) != null) continue;
                return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }
}
