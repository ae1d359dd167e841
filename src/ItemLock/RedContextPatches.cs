/*
 * Harmony prefix and finalizer pairs put the game's requirement checks, resource consumption,
 * requirement display and recipe amounts inside the RedCraft context. Fireplace interaction goes
 * inside the Chests context instead. Each prefix stores in __state whether it entered, and the
 * matching finalizer hands that flag to Exit; Harmony runs finalizers even when the method throws.
 * Crafting raises RedCraft directly and, when a locked item is upgraded, carries its lock level
 * onto the item that replaces it.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using GC.Shared;
using static GC.Shared.GcHooks;
using GC.ValheimPlusPlus;

namespace GC.ValheimPlusPlus.ItemLock
{
    // Wraps the game's crafting and building checks in the red-lock context.
    [HarmonyPatch]
    internal static class RedContextPatches
    {
        // Recipe requirements, except when only checking for discovery.
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        [HarmonyPrefix]
        static void RecipePrefix(bool discover, out bool __state) => __state = !discover && RedContext.Enter(ref RedCraft);

        /// <summary>
        /// Receives the prefix's flag. With discover true, the &amp;&amp; never called Enter, so
        /// Exit gets false.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        [HarmonyFinalizer]
        static void RecipeFinalizer(bool __state) => RedContext.Exit(ref RedCraft, __state);

        // Piece requirements, except the CanAlmostBuild check.
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPrefix]
        static void PiecePrefix(Player.RequirementMode mode, out bool __state) =>
            __state = mode != Player.RequirementMode.CanAlmostBuild && RedContext.Enter(ref RedCraft);

        /// <summary>
        /// Same pairing for pieces: in CanAlmostBuild mode, __state stays false and nothing is
        /// entered.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyFinalizer]
        static void PieceFinalizer(bool __state) => RedContext.Exit(ref RedCraft, __state);

        [HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
        [HarmonyPrefix]
        static void FirstPrefix(out bool __state) => __state = RedContext.Enter(ref RedCraft);

        [HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
        [HarmonyFinalizer]
        static void FirstFinalizer(bool __state) => RedContext.Exit(ref RedCraft, __state);

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        [HarmonyPrefix]
        static void ConsumePrefix(out bool __state) => __state = RedContext.Enter(ref RedCraft);

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        [HarmonyFinalizer]
        static void ConsumeFinalizer(bool __state) => RedContext.Exit(ref RedCraft, __state);

        /// <summary>
        /// First priority, so the other prefixes on SetupRequirement already run inside the
        /// context.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static void RequirementPrefix(out bool __state) => __state = RedContext.Enter(ref RedCraft);

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        [HarmonyFinalizer]
        static void RequirementFinalizer(bool __state) => RedContext.Exit(ref RedCraft, __state);

        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetAmount))]
        [HarmonyPrefix]
        static void AmountPrefix(out bool __state) => __state = RedContext.Enter(ref RedCraft);

        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetAmount))]
        [HarmonyFinalizer]
        static void AmountFinalizer(bool __state) => RedContext.Exit(ref RedCraft, __state);

        // Feeding a fire runs in the chest context.
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        [HarmonyPrefix]
        static void FireplacePrefix(out bool __state) => __state = RedContext.Enter(ref RedContext.Chests);

        /// <summary>
        /// Paired with the fireplace prefix above, and it uses the Chests counter, not RedCraft.
        /// </summary>
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        [HarmonyFinalizer]
        static void FireplaceFinalizer(bool __state) => RedContext.Exit(ref RedContext.Chests, __state);

        // An upgrade replaces the item by a new one at the same slot; the
        // lock level of the old item is carried over to it.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static void CraftPrefix(InventoryGui __instance, out UpgradeLock __state)
        {
            // Raised unconditionally for the whole crafting run. CraftFinalizer calls Leave on the
            // same counter, also when crafting throws.
            RedCraft++;
            var item = __instance.m_craftUpgradeItem;
            // State is produced only for an upgrade of an item whose level is above zero.
            // Otherwise __state is null and the finalizer only leaves the context.
            var level = item == null ? 0 : Plugin.Level(item);
            __state = level > 0 ? new UpgradeLock(item, level) : null;
        }

        /// <summary>
        /// Snapshot of the upgraded item. The reference tells whether the item survived, and the
        /// name, grid slot and level let the finalizer recognise and mark its replacement.
        /// </summary>
        internal sealed class UpgradeLock
        {
            public UpgradeLock(ItemDrop.ItemData item, int level)
            { Item = item; Name = item.m_shared.m_name; Position = item.m_gridPos; Level = level; }

            public ItemDrop.ItemData Item { get; }
            public string Name { get; }
            public Vector2i Position { get; }
            public int Level { get; }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        [HarmonyFinalizer]
        static void CraftFinalizer(Player player, UpgradeLock __state)
        {
            RedContext.Leave(ref RedCraft);
            if (__state == null || player == null)
                return;
            var inv = player.GetInventory();
            // If the original is still present, no replacement happened and nothing is carried
            // over.
            if (inv.ContainsItem(__state.Item))
                return;
            // The original is gone: the new item at its slot takes over the level.
            var now = inv.GetItemAt(__state.Position.x, __state.Position.y);
            // Example: a sword with level 2 at slot (3,1) is upgraded. The old object is gone, and
            // the new sword at (3,1) has the same name and level 0, so it gets level 2. A
            // different item, or one that already has a level, is left alone.
            if (now != null && now.m_shared.m_name == __state.Name && Plugin.Level(now) == 0)
                Plugin.SetLevel(now, __state.Level);
        }
    }
}
