/*
 * Bends ValheimPlus's chest automation around the locks by attaching handlers to its methods
 * through VppPatch. Chest and item lists it gathers lose auto-locked chests and hard-locked items,
 * and its removals and presence checks ignore hard-locked stacks. Its cooking and fermenter pulls
 * run in the Chests context, and its stack merging is replaced by one that skips closed stacks.
 * Apply counts the hooks tried and attached, then logs one summary: info when all went in, a
 * warning otherwise.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using GC.Shared;
using GC.ValheimPlusPlus;

namespace GC.ValheimPlusPlus.ItemLock
{
    // Hooking ValheimPlus. Every hook is looked up by name and checked against
    // the handler before it is attached. A version of V+ that renamed anything
    // loses that hook; it is never hung on the wrong method.
    internal static class VPlusFilter
    {
        /// <summary>
        /// Cached Configuration.Current property of V+. While it cannot be found it stays null and
        /// is looked up again on the next call.
        /// </summary>
        private static PropertyInfo configCurrent;

        internal static void Apply(Harmony harmony)
        {
            if (!Gc.VPlusLoaded)
                return;

            // total counts every Hook call and active only those VppPatch.Try attached; the
            // summary compares the two.
            int total = 0, active = 0;
            try {
                var assistant = Class("ValheimPlus.InventoryAssistant");

                // Where it searches: auto-locked chests and hard-locked items
                // are left out.
                Hook(assistant, "GetNearbyChests", postfix: "FilterChests");
                Hook(assistant, "GetNearbyChestsForMachine", postfix: "FilterChests");
                Hook(assistant, "GetNearbyChestItemsByContainerList", postfix: "FilterItems");
                Hook(assistant, "GetNearbyChestItems", postfix: "FilterItems");
                // What it takes out: never from a hard-locked stack.
                Hook(assistant, "RemoveItemFromChest", new[] { typeof(Container), typeof(ItemDrop.ItemData), typeof(int) }, "RemoveByItem", priority: Priority.Low);
                // Low priority lets normal-priority prefixes run first. Through __runOriginal, the
                // handlers see whether one of those already skipped V+'s method.
                Hook(assistant, "RemoveItemFromChest", new[] { typeof(Container), typeof(string), typeof(int) }, "RemoveByName", priority: Priority.Low);
                // ...and what it reports as present.
                Hook(assistant, "ChestContainsItem", new[] { typeof(Container), typeof(ItemDrop.ItemData) }, null, "ContainsByItem");
                // Postfix only, so V+'s answer can be narrowed but not created.
                Hook(assistant, "ChestContainsItem", new[] { typeof(Container), typeof(string) }, null, "ContainsByName");
                // The pulls of cooking stations and fermenters run in the chest
                // context; merging into stacks skips closed ones.
                Hook(Class("ValheimPlus.GameClasses.CookingStation_FindCookableItem_Transpiler"),
                    "PullCookableItemFromNearbyChests", null, "ChestsEnter", null, "ChestsLeave");
                // A prefix on V+'s own MoveAll Prefix method, so MergePrefix decides whether V+'s
                // merge runs.
                Hook(Class("ValheimPlus.GameClasses.Inventory_MoveAll_Patch"), "Prefix", null, "MergePrefix");
                Hook(Class("ValheimPlus.GameClasses.Fermenter_SlowUpdate_Transpiler"),
                    "AddItemFromNearbyChests", null, "ChestsEnter", null, "ChestsLeave");
            } catch (Exception e) {
                Plugin.Log.LogWarning("ValheimPlus: Einhängen abgebrochen: " + e.Message);
            }

            // one line, says whether the locks work with V+ here or not
            var what = $"ValheimPlus erkannt: Kistensperre und rotes Schloss, {active} von {total} V+-Einhängungen aktiv.";
            if (active == total)
                Plugin.Log.LogInfo(what);
            else
                Plugin.Log.LogWarning(what + " An den fehlenden Stellen (Warnungen oben) wirken sie bei der V+-Automatik nicht.");

            // Counts every hook, attaches it if the V+ method is found and matches.
            void Hook(Type type, string name, Type[] args = null,
                string prefix = null, string postfix = null, string finalizer = null, int priority = Priority.Normal)
            {
                // Counted before the null check, so a class that was not found still shows as a
                // missing hook.
                total++;
                if (type == null)
                    return;
                if (VppPatch.Try(harmony, VppPatch.Find(type, name, args),
                        $"{type.Name}.{name}", Handler(prefix, priority), Handler(postfix, priority), Handler(finalizer, priority)))
                    active++;
            }
        }

        private static Type Class(string name)
        {
            var type = AccessTools.TypeByName(name);
            if (type == null)
                Plugin.Log.LogWarning("ValheimPlus: " + name + " nicht gefunden.");
            return type;
        }

        /// <summary>
        /// A null handler name yields null, which Try and Harmony's Patch take as no hook of that
        /// kind.
        /// </summary>
        private static HarmonyMethod Handler(string name, int priority)
            => name != null ? new HarmonyMethod(typeof(VPlusFilter), name) { priority = priority } : null;

        // Merge into existing stacks like V+, but never into a closed stack.
        private static bool MergePrefix(ref Inventory __0, ref Inventory __1)
        {
            // V+'s merge runs unchanged when no stack is closed, when either inventory is missing,
            // or when V+'s own merge setting is off.
            if (!Plugin.AnyClosed || __0 == null || __1 == null || !VPlusMergeEnabled())
                return true;
            var inv = __0;
            var src = __1;
            // Walks a copy, because fully moved items are removed from src during the loop.
            foreach (var i in new List<ItemDrop.ItemData>(src.GetAllItems())) {
                if (i.m_shared.m_maxStackSize <= 1)
                    continue;
                foreach (var stack in inv.m_inventory) {
                    // Only open stacks of the same name and quality take items.
                    if (stack.m_shared.m_name != i.m_shared.m_name ||
                        stack.m_quality != i.m_quality || Plugin.Closed(stack))
                        continue;
                    // Example: an incoming 12 meets a stack of 45 with a maximum of 50. move is 5,
                    // the stack reaches 50, and 7 remain for the next matching stack. Had 5 or
                    // fewer come in, the item would leave src and the search would end.
                    int move = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, i.m_stack);
                    stack.m_stack += move;
                    if (i.m_stack == move) {
                        src.RemoveItem(i);
                        break;
                    }
                    i.m_stack -= move;
                }
            }
            // False skips V+'s Prefix. Items without room in an open stack stay in src.
            return false;
        }

        private static bool VPlusMergeEnabled()
        {
            try {
                configCurrent ??= AccessTools.Property(
                    AccessTools.TypeByName("ValheimPlus.Configurations.Configuration"), "Current");
                var cfg = configCurrent?.GetValue(null);
                var inv = cfg == null ? null : AccessTools.Property(cfg.GetType(), "Inventory")?.GetValue(cfg);
                // True only when Configuration.Current.Inventory has both IsEnabled and
                // mergeWithExistingStacks true. Any missing member or exception gives false, which
                // leaves merging to V+.
                return inv != null &&
                    AccessTools.Property(inv.GetType(), "IsEnabled")?.GetValue(inv) is true &&
                    AccessTools.Property(inv.GetType(), "mergeWithExistingStacks")?.GetValue(inv) is true;
            } catch {
                return false;
            }
        }

        // The V+ pulls of cooking stations and fermenters count as chest access.
        private static void ChestsEnter(out bool __state) => __state = RedContext.Enter(ref RedContext.Chests);
        private static void ChestsLeave(bool __state) => RedContext.Exit(ref RedContext.Chests, __state);

        private static void FilterChests(ref List<Container> __result)
        {
            // Removes in place from V+'s list; null and empty lists pass through.
            if (Plugin.ChestsOn && __result is { Count: > 0 })
                __result.RemoveAll(Gc.IsAutoLocked);
        }

        private static void FilterItems(ref List<ItemDrop.ItemData> __result)
        {
            if (Plugin.ItemsOn && __result is { Count: > 0 })
                __result.RemoveAll(Gc.IsHardLocked);
        }

        /// <summary>
        /// With __runOriginal false, an earlier prefix already skipped V+'s method, so this returns
        /// false and changes nothing. The item overload reduces to the item's name, and a null item
        /// lets V+ run.
        /// </summary>
        private static bool RemoveByItem(Container __0, ItemDrop.ItemData __1, int __2, ref int __result, bool __runOriginal)
            => __runOriginal && Remove(__0, __1?.m_shared.m_name, __2, ref __result);
        private static bool RemoveByName(Container __0, string __1, int __2, ref int __result, bool __runOriginal)
            => __runOriginal && Remove(__0, __1, __2, ref __result);

        // Takes only from stacks that are not hard-locked, possibly fewer than
        // asked. Without a hard-locked stack of that name V+ runs as usual.
        private static bool Remove(Container chest, string name, int amount, ref int __result)
        {
            var inv = chest != null ? chest.GetInventory() : null;
            // Returning true lets V+ remove as usual. Only a chest that holds a hard-locked stack
            // of this name gets the replacement below.
            if (!Plugin.ItemsOn || inv == null || name == null ||
                !inv.m_inventory.Exists(i => i.m_shared.m_name == name && Gc.IsHardLocked(i)))
                return true;  // V+ runs unchanged.
            int taken = 0;
            // Example: a chest holds 10 hard-locked plus free stacks of 6 and 3, and 8 are asked.
            // The loop takes 6, then 2, and the result is 8. With 20 asked, only 9 are taken and
            // reported.
            foreach (var i in inv.m_inventory) {
                if (amount <= 0)
                    break;
                if (i.m_shared.m_name != name || Gc.IsHardLocked(i))
                    continue;
                int n = Mathf.Min(i.m_stack, amount);
                i.m_stack -= n;
                amount -= n;
                taken += n;
            }
            // Empty stacks are dropped and the chest is saved and marked changed only when
            // something was taken. __result is set even when it is 0.
            if (taken > 0) {
                inv.m_inventory.RemoveAll(i => i.m_stack <= 0);
                chest.Save();
                inv.Changed();
            }
            __result = taken;
            return false;
        }

        private static void ContainsByItem(Container __0, ItemDrop.ItemData __1, ref bool __result)
        {
            // Only a true answer is rechecked, so it can turn false when every stack of that name
            // is hard-locked, never the reverse.
            if (__result && __1 != null)
                __result = HasFree(__0, __1.m_shared.m_name);
        }

        private static void ContainsByName(Container __0, string __1, ref bool __result)
        {
            if (__result)
                __result = HasFree(__0, __1);
        }

        /// <summary>
        /// Answers true, keeping V+'s result, when the items feature is off or there is no chest or
        /// inventory.
        /// </summary>
        private static bool HasFree(Container chest, string name)
            => !Plugin.ItemsOn || chest == null || chest.GetInventory() == null ||
               chest.GetInventory().m_inventory.Exists(i => i.m_shared.m_name == name && !Gc.IsHardLocked(i));
    }
}
