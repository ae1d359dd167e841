/*
 * Keeps red-locked items from being counted, found or removed by inventory lookups while a
 * crafting, building or chest context is active. The context is held in counters, GcHooks.RedCraft
 * and RedContext.Chests, which callers raise with Enter and lower with Exit or Leave;
 * RedContext.Applies reads them. Each patch in RedInventoryPatches first asks Applies and, when it
 * holds, replaces the original method with a version that skips red-locked items.
 */
using HarmonyLib;

namespace GC.ValheimPlusPlus.ItemLock;

/// <summary>
/// Red lock: the item counts as present, but never as consumable while a crafting, building or
/// chest context is active.
/// </summary>
internal static class RedContext
{
    /// <summary>
    /// Chest context depth; unlike the crafting counter it does not filter the local player's own
    /// inventory.
    /// </summary>
    internal static int Chests;

    internal static bool Applies(Inventory inventory)
    {
        // Without any active context the original inventory methods run unchanged.
        if (GcHooks.RedCraft <= 0 && Chests <= 0) return false;
        if (!Plugin.ItemsOn) return false;
        // With only the chest context active, the player's own inventory is counted normally.
        if (GcHooks.RedCraft <= 0 && Player.m_localPlayer != null && inventory == Player.m_localPlayer.GetInventory()) return false;
        // Inventories without a red-locked item fall back to the original methods as well.
        return inventory.m_inventory.Exists(Gc.IsHardLocked);
    }

    internal static void Leave(ref int depth) => depth = System.Math.Max(0, depth - 1);

    /// <summary>
    /// Always returns true, so a caller can hand the result to Exit and lower the counter once.
    /// </summary>
    internal static bool Enter(ref int depth)
    {
        depth++;
        return true;
    }

    internal static void Exit(ref int depth, bool entered)
    {
        if (entered) Leave(ref depth);
    }

    /// <summary>
    /// Counts the items of that name that red locks leave usable.
    /// </summary>
    internal static int CountUsable(Inventory inventory, string name)
    {
        // The crafting counter is raised only around this count, and the finally block lowers it
        // again even when counting throws.
        GcHooks.RedCraft++;
        try { return inventory.CountItems(name); }
        finally { Leave(ref GcHooks.RedCraft); }
    }
}

/// <summary>
/// Inventory lookups and removals that skip red-locked items while RedContext applies.
/// </summary>
[HarmonyPatch]
internal static class RedInventoryPatches
{
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems), typeof(string), typeof(int), typeof(bool))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static bool CountItems(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
    {
        // The replacement count skips red-locked items; a null name matches any item and a quality
        // below zero matches any quality.
        if (!RedContext.Applies(__instance)) return true;
        int sum = 0;
        foreach (ItemDrop.ItemData item in __instance.m_inventory)
        {
            if (Gc.IsHardLocked(item)) continue;
            if (name != null && item.m_shared.m_name != name) continue;
            if (quality >= 0 && quality != item.m_quality) continue;
            if (matchWorldLevel && item.m_worldLevel < Game.m_worldLevel) continue;
            sum += item.m_stack;
        }
        __result = sum;
        return false;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), typeof(string), typeof(bool))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static bool HaveItem(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
    {
        if (!RedContext.Applies(__instance)) return true;
        // True as soon as one unlocked item of that name meets the world level rule.
        __result = __instance.m_inventory.Exists(item =>
            !Gc.IsHardLocked(item) && item.m_shared.m_name == name && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel));
        return false;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetItem), typeof(string), typeof(int), typeof(bool))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static bool GetItem(Inventory __instance, string name, int quality, bool isPrefabName, ref ItemDrop.ItemData __result)
    {
        if (!RedContext.Applies(__instance)) return true;
        __result = null;
        foreach (ItemDrop.ItemData item in __instance.m_inventory)
        {
            // The name is matched either against the drop prefab name or against the shared item
            // name, as the flag chooses; unlike the count, the world level check always applies.
            bool matches = isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name : item.m_shared.m_name == name;
            if (!matches || Gc.IsHardLocked(item)) continue;
            if (quality >= 0 && quality != item.m_quality) continue;
            if (item.m_worldLevel < Game.m_worldLevel) continue;
            __result = item;
            break;
        }
        return false;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(string), typeof(int), typeof(int), typeof(bool))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.VeryHigh)]
    private static bool RemoveItem(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased)
    {
        if (!RedContext.Applies(__instance)) return true;
        // Takes from unlocked matching stacks in list order until the amount is met. Example:
        // removing 5 from stacks of 3, red 4 and 6 takes 3, skips the red stack and takes 2 from
        // the 6. If there is too little, it removes what there is.
        foreach (ItemDrop.ItemData item in __instance.m_inventory)
        {
            if (Gc.IsHardLocked(item) || item.m_shared.m_name != name) continue;
            if (itemQuality >= 0 && item.m_quality != itemQuality) continue;
            if (worldLevelBased && item.m_worldLevel < Game.m_worldLevel) continue;
            int x = UnityEngine.Mathf.Min(item.m_stack, amount);
            item.m_stack -= x;
            amount -= x;
            if (amount <= 0) break;
        }
        // Drops every stack emptied by the loop before the change is signalled.
        __instance.m_inventory.RemoveAll(item => item.m_stack <= 0);
        __instance.Changed(false, false);
        return false;
    }
}
