/*
 * Makes V+'s auto-stack also return armour, shields, jewellery and EpicLoot materials to chests
 * that already hold the same item. It also keeps the local player's hotbar row out of StackAll.
 * Init binds the two settings and, only when V+ is loaded, attaches a postfix to V+'s
 * ContainsItemByName through VppPatch, logging whether it went in. Both features stand down while
 * Chainloader lists a plugin under this Guid or VppPlugin.Allowed is false.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using GC.Shared;
using GC.ValheimPlusPlus;

namespace GC.ValheimPlusPlus.StackFix
{
    internal static class Plugin
    {
        public const string Guid = "sollavex.gc_stackfix";
        public const string ModName = "GC_StackFix";
        public const string Version = "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled, ProtectHotbar;

        // Suffixes of m_ammoType that mark EpicLoot materials.
        private static readonly string[] EpicLootMaterialTags =
            { "MagicCraftingMaterial","Runestone","ShardStone","ShardSlotChisel","Unidentified" };

        // The standalone plugin with this Guid is loaded and does the work itself.
        internal static bool Blocked => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);
        /// <summary>
        /// The settings are read on every call, so changes take effect without a restart.
        /// </summary>
        internal static bool On => Enabled.Value && !Blocked && VppPlugin.Allowed;
        internal static bool HotbarOn => ProtectHotbar.Value && !Blocked && VppPlugin.Allowed;

        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = VppPlugin.Log;

            Enabled = Gc.Bind(Config, "1 - Auto-Stack Fix", "Enabled", true,
                "V+ Auto-Stack lagert Rüstung, Schilde und Schmuck (auch EpicLoot) und EpicLoot-Materialien wieder ein, " +
                "wenn die Kiste dasselbe Item enthält. Waffen, Werkzeuge und echte Munition folgen der V+-Einstellung.");

            ProtectHotbar = Gc.Bind(Config, "1 - Auto-Stack Fix", "ProtectHotbar", true,
                "Items in der Schnellleiste (oberste Inventarreihe) nie in Kisten stapeln.");

            if (Gc.VPlusLoaded)
            {
                var target = VppPatch.Find(AccessTools.TypeByName("ValheimPlus.GameClasses.Inventory_StackAll_Patch"),
                    "ContainsItemByName", new[] { typeof(Inventory), typeof(string) });
                var post = new HarmonyMethod(typeof(Plugin), nameof(ContainsItemByNamePostfix));
                if (VppPatch.Try(harmony, target, "Inventory_StackAll_Patch.ContainsItemByName", postfix: post))
                    Log.LogInfo($"ValheimPlus erkannt: 1 von 1 V+-Einhängungen aktiv. Auto-Stack lagert Rüstung, Schilde, Schmuck und EpicLoot-Materialien wieder ein (Waffen, Werkzeuge und Munition nach V+-Einstellung).");
                else
                    Log.LogWarning($"ValheimPlus: 0 von 1 V+-Einhängungen aktiv (Inventory_StackAll_Patch.ContainsItemByName). Ausrüstungs-Fix inaktiv.");
            }
        }

        // Only turns a negative result positive, never the other way round.
        private static void ContainsItemByNamePostfix(Inventory __0, string __1, ref bool __result)
        {
            // Nothing to do when V+ already found the name, the fix is off, or the inventory is
            // missing.
            if (__result || !On || __0 == null)
                return;
            foreach (var i in __0.m_inventory)
            {
                if (i.m_shared.m_name != __1)
                    continue;
                // Example: a chest holding a helmet of that name answers true, since a helmet is
                // equipable and is neither ammo, weapon nor tool. A chest holding only an axe
                // keeps V+'s false.
                if (TaggedMaterial(i) || (i.IsEquipable() && !IsAmmo(i) && !i.IsWeapon() &&
                    i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool))
                {
                    __result = true;
                    return;
                }
            }
        }

        // EpicLoot materials carry their kind as a suffix of m_ammoType.
        private static bool TaggedMaterial(ItemDrop.ItemData item)
        {
            // An empty m_ammoType never marks a material.
            string ammo = item.m_shared.m_ammoType;
            if (string.IsNullOrEmpty(ammo)) return false;
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material)
            {
                // For materials, any tag counts as an ordinal suffix match.
                foreach (var tag in EpicLootMaterialTags) if (ammo.EndsWith(tag, StringComparison.Ordinal)) return true;
                return false;
            }
            // Other item types match only the |ShardSlotChisel suffix, and only when the item is
            // neither ammo nor equipable.
            return ammo.EndsWith("|ShardSlotChisel", StringComparison.Ordinal) &&
                !IsAmmo(item) && !item.IsEquipable();
        }

        private static bool IsAmmo(ItemDrop.ItemData item)
            => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
               item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
    }

    // Keeps the hotbar row of the local player's inventory out of StackAll:
    // the prefix takes those items out, the finalizer puts them back.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
    internal static class StackAllPatch
    {
        // Runs first, so no other patch sees the hotbar items.
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Inventory fromInventory, out List<ItemDrop.ItemData> __state)
        {
            // Items in the top row, y 0, are protected.
            bool Protect(ItemDrop.ItemData item) => item.m_gridPos.y == 0;
            __state = null;
            // Only the local player's own inventory is touched; any other source leaves __state
            // null.
            if (!Plugin.HotbarOn || Player.m_localPlayer == null || fromInventory != Player.m_localPlayer.GetInventory())
                return;
            __state = fromInventory.m_inventory.FindAll(Protect);
            // Null rather than an empty list, so the finalizer has nothing to restore.
            if (__state.Count == 0)
            {
                __state = null;
                return;
            }
            fromInventory.m_inventory.RemoveAll(Protect);
        }

        // when nothing is protected there's nothing to restore either
        [HarmonyPriority(Priority.Last)]
        private static void Finalizer(Inventory fromInventory, List<ItemDrop.ItemData> __state)
        {
            // Harmony runs the finalizer even when StackAll throws, so the removed items come
            // back. They are the same objects and keep their grid positions; only their order in
            // the list changes.
            if (__state != null)
            {
                fromInventory.m_inventory.AddRange(__state);
                fromInventory.Changed();
            }
        }
    }
}
