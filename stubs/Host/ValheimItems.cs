// Stand-in für Valheims Gegenstände (ItemDrop, ItemData, Inventory, ObjectDB, Recipe): Inventare legen ab,
// verschieben, stapeln, zählen und nehmen weg, so schlicht wie das Spiel es meint.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => x * 1000 + y;
    public override string ToString() => $"({x}, {y})";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Legt die Menge des Items als eigenes Objekt in die Welt.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab ?? ObjectDB.instance?.m_items.FirstOrDefault(p => p.GetComponent<ItemDrop>().m_itemData.m_shared == item.m_shared);
        ItemDrop drop = UnityEngine.Object.Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_pickedUp;
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public bool IsEquipable() => m_shared.m_itemType is ItemType.Tool or ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs
            or ItemType.Hands or ItemType.Shoulder or ItemType.Ammo or ItemType.Torch or ItemType.Utility or ItemType.Trinket;

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Torch;

        /// <summary>
        /// This builds only the name, the description and, for stackable items, the stack line; the
        /// game's tooltip adds further lines such as weight and durability.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1)
        {
            string text = Localization.instance.Localize(m_shared.m_name) + "\n" + Localization.instance.Localize(m_shared.m_description);
            if (m_shared.m_maxStackSize > 1) text += $"\n$item_stack: {(stackOverride >= 0 ? stackOverride : m_stack)}/{m_shared.m_maxStackSize}";
            return text;
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public string m_ammoType = "";
            public bool m_questItem;
        }
    }
}

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int NrOfItemsIncludingStacks() => m_inventory.Sum(i => i.m_stack);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Any(i => i.m_shared.m_name == name);

    public void Changed(bool noSave = false, bool noSort = false) => m_onChanged?.Invoke();

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>Ausrüstung füllt von oben, alles andere von unten.</summary>
    public bool TopFirst(ItemDrop.ItemData item)
        => item.IsWeapon() || item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Shield
            or ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Consumable;

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
        => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == worldLevel
            && i.m_stack < i.m_shared.m_maxStackSize);

    public int FindFreeStackSpace(string name, float worldLevel)
        => m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == worldLevel).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>Erst in freie Stapel gleicher Art, der Rest als eigener Stapel. False, wenn nicht alles Platz fand.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool all = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            while (item.m_stack > 0)
            {
                ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null) break;
                int move = Math.Min(free.m_shared.m_maxStackSize - free.m_stack, item.m_stack);
                free.m_stack += move;
                item.m_stack -= move;
            }
        }
        if (item.m_stack > 0)
        {
            Vector2i pos = FindEmptySlot(TopFirst(item));
            if (pos.x >= 0)
            {
                item.m_gridPos = pos;
                m_inventory.Add(item);
            }
            else all = false;
        }
        Changed();
        return all;
    }

    /// <summary>Die Menge des Items an genau diese Stelle: leer oder ein Stapel gleicher Art mit Platz.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool notify)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality
                || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        if (notify) Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y, true);

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            if (worldLevelBased && item.m_worldLevel < Game.m_worldLevel) continue;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
        }
        m_inventory.RemoveAll(i => i.m_stack <= 0);
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)
            && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel)).Sum(i => i.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true)
        => m_inventory.Any(i => i.m_shared.m_name == name && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel));

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
        => m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : i.m_shared.m_name == name)
            && (quality < 0 || i.m_quality == quality) && i.m_worldLevel >= Game.m_worldLevel);

    /// <summary>Ein Teil eines Stapels aus einem anderen Inventar an diese Stelle.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (fromInventory == this && amount == item.m_stack && GetItemAt(x, y) == null)
        {
            item.m_gridPos = new Vector2i(x, y);
            Changed();
            return true;
        }
        if (!AddItem(item, amount, x, y, true)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Alles herüber: jedes Item an seine alte Stelle, sonst wohin es passt.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList())
        {
            if (AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y, false)) fromInventory.m_inventory.Remove(item);
            else if (AddItem(item)) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
        Changed();
    }

    /// <summary>Stapelt aus dem anderen Inventar alles hierher, wovon hier schon etwas liegt.</summary>
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList())
        {
            if (item.m_equipped || !ContainsItemByName(item.m_shared.m_name)) continue;
            int before = item.m_stack;
            bool all = AddItem(item);
            moved += before - item.m_stack + (all ? item.m_stack : 0);
            if (all) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
        Changed();
        if (message && MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, $"$msg_stackall {moved}");
        return moved;
    }

    /// <summary>
    /// Unlike the game's inventory format, this writes no leading format version and does not store
    /// the equipped flag, and its field order differs, so the two formats cannot read each other's
    /// data.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = pkg.ReadInt();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_worldLevel = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_pickedUp = pkg.ReadBool();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_customData = new Dictionary<string, string>();
            int extra = pkg.ReadInt();
            for (int j = 0; j < extra; j++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p != null && p.name == name);
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;

    /// <summary>Wie viele Stück dieses Rezept ergibt; bei "nur eine Zutat" die erste, von der genug da ist.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        if (m_requireOnlyOneIngredient && Player.m_localPlayer != null)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            foreach (Piece.Requirement req in m_resources)
            {
                int amount = req.GetAmount(quality) * craftMultiplier;
                if (inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < amount) continue;
                need = amount;
                singleReqItem = inventory.GetItem(req.m_resItem.m_itemData.m_shared.m_name);
                break;
            }
        }
        return m_amount * craftMultiplier;
    }
}
