// Stand-in für das Mod EpicLoot: die Teile, die die GC-Mods über den Namen finden (API mit Opferfilter und
// Inventar-Anbieter, ItemFavorites, InventoryManagement, EnchantingTable und sein Fenster), mit ihrer Arbeit:
// der Tisch zählt und bezahlt Materialien aus dem Inventar und von den Anbietern, das Fenster listet die Opfergaben.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.10.0")]
    public class EpicLoot : BaseUnityPlugin
    {
        private void Awake() => new Harmony("randyknapp.mods.epicloot").PatchAll(typeof(EpicLoot).Assembly);
    }

    public static class API
    {
        internal static readonly Dictionary<string, Func<ItemDrop.ItemData, bool>> SacrificeFilters = new Dictionary<string, Func<ItemDrop.ItemData, bool>>();
        internal static readonly Dictionary<string, (Func<List<ItemDrop.ItemData>> items, Func<string, int> count, Func<string, int, int> remove, Func<ItemDrop.ItemData, int, int> removeItem)> Providers
            = new Dictionary<string, (Func<List<ItemDrop.ItemData>>, Func<string, int>, Func<string, int, int>, Func<ItemDrop.ItemData, int, int>)>();

        /// <summary>Ein Filter entscheidet mit, was zum Opfern angeboten wird.</summary>
        public static bool RegisterSacrificeFilter(string id, Func<ItemDrop.ItemData, bool> filter)
        {
            if (string.IsNullOrEmpty(id) || filter == null || SacrificeFilters.ContainsKey(id)) return false;
            SacrificeFilters[id] = filter;
            return true;
        }

        /// <summary>Ein weiterer Ort, aus dem der Tisch zählt und bezahlt.</summary>
        public static bool RegisterInventoryProvider(string id, Func<List<ItemDrop.ItemData>> items, Func<string, int> count,
            Func<string, int, int> remove, Func<ItemDrop.ItemData, int, int> removeItem)
        {
            if (string.IsNullOrEmpty(id) || count == null || remove == null || Providers.ContainsKey(id)) return false;
            Providers[id] = (items, count, remove, removeItem);
            return true;
        }
    }

    // Der Tisch und sein Material kommen mit dem Mod in die Welt.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class Prefabs
    {
        private static void Prefix(ZNetScene __instance)
        {
            if (ObjectDB.instance.GetItemPrefab("DustMagic") != null) return;
            GameObject dust = GameObject.CreatePrefab("DustMagic", typeof(ZNetView));
            ItemDrop drop = dust.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
                { m_name = "$mod_epicloot_dust_magic", m_maxStackSize = 100, m_ammoType = "EpicLoot|MagicCraftingMaterial" };
            drop.m_itemData.m_dropPrefab = dust;
            ObjectDB.instance.m_items.Add(dust);
            __instance.m_prefabs.Add(dust);

            GameObject table = GameObject.CreatePrefab("piece_enchanting_table", typeof(ZNetView));
            table.layer = LayerMask.NameToLayer("piece");
            table.AddComponent<Piece>().m_name = "$mod_epicloot_assets_enchantingtable";
            table.AddComponent<BoxCollider>();
            table.AddComponent<MeshRenderer>();
            table.AddComponent<EpicLoot_UnityLib.EnchantingTable>().m_cost = new List<(string, int)> { ("$mod_epicloot_dust_magic", 5) };
            __instance.m_prefabs.Add(table);
        }
    }
}

namespace EpicLoot.Compatibility
{
    public static class ItemFavorites
    {
        /// <summary>Als Favorit markierte Items werden nie verbraucht oder geopfert.</summary>
        public static bool IsProtected(ItemDrop.ItemData item) => item != null && item.m_customData.ContainsKey("EpicLoot_Favorite");
    }
}

namespace EpicLoot_UnityLib
{
    /// <summary>Zählt und nimmt Materialien: erst das Inventar des Spielers, dann die angemeldeten Anbieter.</summary>
    public static class InventoryManagement
    {
        public static int CountItem(string name)
        {
            int count = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory().CountItems(name) : 0;
            return count + global::EpicLoot.API.Providers.Values.Sum(p => p.count(name));
        }

        public static void RemoveItem(string name, int amount)
        {
            if (Player.m_localPlayer != null)
            {
                Inventory inventory = Player.m_localPlayer.GetInventory();
                int own = Mathf.Min(amount, inventory.CountItems(name));
                if (own > 0) inventory.RemoveItem(name, own);
                amount -= own;
            }
            foreach (var provider in global::EpicLoot.API.Providers.Values)
            {
                if (amount <= 0) break;
                amount -= provider.remove(name, amount);
            }
        }
    }

    public class EnchantingTable : MonoBehaviour, Hoverable
    {
        public List<(string name, int amount)> m_cost = new List<(string, int)>();

        private void Start() { }

        public bool Interact(Humanoid user, bool repeat, bool alt)
        {
            if (repeat || user != Player.m_localPlayer) return false;
            EnchantingTableUI.Show(this);
            return true;
        }

        public string GetHoverText() => Localization.instance.Localize("$mod_epicloot_assets_enchantingtable\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
        public string GetHoverName() => "$mod_epicloot_assets_enchantingtable";
    }

    public class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance { get; private set; }
        public EnchantingTable SourceTable { get; private set; }

        public static bool IsVisible() => instance != null && instance.gameObject.activeSelf;

        public static void Show(EnchantingTable table)
        {
            if (instance == null) instance = new GameObject("EnchantingTableUI").AddComponent<EnchantingTableUI>();
            instance.SourceTable = table;
            instance.gameObject.SetActive(true);
        }

        public void Hide() => gameObject.SetActive(false);

        /// <summary>Was das Fenster zum Opfern anbietet: jedes Item des Spielers, das alle Filter durchlässt.</summary>
        public List<ItemDrop.ItemData> GetSacrificeItems()
            => Player.m_localPlayer.GetInventory().GetAllItems()
                .Where(item => global::EpicLoot.API.SacrificeFilters.Values.All(filter => filter(item))).ToList();

        /// <summary>Verzaubert das Item, wenn die Kosten gedeckt sind; bezahlt wird über InventoryManagement.</summary>
        public bool Enchant(ItemDrop.ItemData item)
        {
            if (SourceTable.m_cost.Any(c => InventoryManagement.CountItem(c.name) < c.amount)) return false;
            foreach (var (name, amount) in SourceTable.m_cost) InventoryManagement.RemoveItem(name, amount);
            item.m_customData["EpicLoot_Magic"] = "1";
            return true;
        }
    }
}
