// Stand-in für das Mod ValheimPlus: die Teile, die die GC-Mods über den Namen finden (InventoryAssistant,
// Configuration, die Patch-Klassen), mit ihrer Arbeit über die Kisten der Welt, und die Automatik, die sie aufruft:
// Schmelzofen nimmt aus Kisten und legt hinein, Bienenstock und Saftzapfer leeren in Kisten, Feuer, Kochstelle und
// Gärbottich holen aus Kisten, Stapeln legt nur dazu, was die Kiste schon hat, Alles-nehmen füllt erst Stapel auf.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimPlus.Configurations;

namespace ValheimPlus
{
    [BepInPlugin("org.bepinex.plugins.valheim_plus", "Valheim Plus", "0.9.9")]
    public class ValheimPlusPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Only applies the Harmony patches in this assembly; ValheimPlus itself also loads its
        /// settings file in Awake before it patches, which this stub never does.
        /// </summary>
        private void Awake() => new Harmony("org.bepinex.plugins.valheim_plus").PatchAll(typeof(ValheimPlusPlugin).Assembly);
    }

    public static class InventoryAssistant
    {
        /// <summary>Alle Kisten im Umkreis (ohne Grabsteine); mit checkWard nur die, auf deren Schutzzone man Zugriff hat.</summary>
        public static List<Container> GetNearbyChests(GameObject target, float range, bool checkWard = true) => Nearby(target, range, checkWard);

        public static List<Container> GetNearbyChestsForMachine(GameObject target, float range, bool checkWard = true) => Nearby(target, range, checkWard);

        public static List<ItemDrop.ItemData> GetNearbyChestItemsByContainerList(List<Container> nearbyChests)
            => nearbyChests.SelectMany(c => c.GetInventory().GetAllItems()).ToList();

        public static List<ItemDrop.ItemData> GetNearbyChestItems(GameObject target, float range = 10f, bool checkWard = true)
            => GetNearbyChests(target, range, checkWard).SelectMany(c => c.GetInventory().GetAllItems()).ToList();

        private static List<Container> Nearby(GameObject target, float range, bool checkWard)
            => Object.FindObjectsOfType<Container>()
                .Where(c => c.GetInventory() != null && c.GetComponent<TombStone>() == null && c.gameObject != target
                    && Vector3.Distance(c.transform.position, target.transform.position) <= range
                    && (!checkWard || PrivateArea.CheckAccess(c.transform.position, 0f, false, true)))
                .OrderBy(c => Vector3.Distance(c.transform.position, target.transform.position))
                .ToList();

        public static bool ChestContainsItem(Container chest, ItemDrop.ItemData needle) => chest.GetInventory().ContainsItemByName(needle.m_shared.m_name);
        public static bool ChestContainsItem(Container chest, string needle) => chest.GetInventory().ContainsItemByName(needle);

        public static int RemoveItemFromChest(Container chest, ItemDrop.ItemData needle, int amount = 1) => Take(chest, needle.m_shared.m_name, amount);
        public static int RemoveItemFromChest(Container chest, string needle, int amount = 1) => Take(chest, needle, amount);

        public static int RemoveItemInAmountFromChests(List<Container> chests, ItemDrop.ItemData needle, int amount)
        {
            int taken = 0;
            foreach (Container chest in chests)
            {
                if (taken >= amount) break;
                taken += RemoveItemFromChest(chest, needle, amount - taken);
            }
            return taken;
        }

        private static int Take(Container chest, string name, int amount)
        {
            Inventory inventory = chest.GetInventory();
            int take = Mathf.Min(inventory.CountItems(name), amount);
            if (take > 0) inventory.RemoveItem(name, take);
            return take;
        }

        /// <summary>Legt die Menge in die Kisten; zurück kommt, was keinen Platz fand.</summary>
        internal static int Deposit(List<Container> chests, ItemDrop item, int amount)
        {
            foreach (Container chest in chests)
            {
                while (amount > 0)
                {
                    ItemDrop.ItemData part = item.m_itemData.Clone();
                    part.m_dropPrefab = item.gameObject;
                    part.m_stack = Mathf.Min(amount, part.m_shared.m_maxStackSize);
                    int before = part.m_stack;
                    chest.GetInventory().AddItem(part);
                    int added = chest.GetInventory().ContainsItem(part) ? before : before - part.m_stack;
                    if (added == 0) break;
                    amount -= added;
                }
            }
            return amount;
        }

        internal static float Range => Configuration.Current.Automation.range;
    }
}

namespace ValheimPlus.Configurations
{
    public class Configuration
    {
        /// <summary>
        /// Starts with the coded defaults, and nothing here ever fills it from a settings file,
        /// unlike ValheimPlus, which builds its configuration from its own config file when it
        /// loads.
        /// </summary>
        public static Configuration Current { get; set; } = new Configuration();
        public InventoryConfiguration Inventory { get; set; } = new InventoryConfiguration();
        public CraftFromChestConfiguration CraftFromChest { get; set; } = new CraftFromChestConfiguration();
        public AutomationConfiguration Automation { get; set; } = new AutomationConfiguration();
    }

    public class InventoryConfiguration
    {
        public bool IsEnabled { get; set; } = true;
        public bool mergeWithExistingStacks { get; set; } = true;
    }

    public class CraftFromChestConfiguration
    {
        public bool IsEnabled { get; set; } = true;
        public float range { get; set; } = 20f;
        public bool checkFromWorkbench { get; set; } = true;
        public bool ignorePrivateAreaCheck { get; set; }
    }

    /// <summary>Öfen, Produzenten, Feuer, Kochstellen und Gärbottiche arbeiten mit den Kisten im Umkreis.</summary>
    public class AutomationConfiguration
    {
        public bool IsEnabled { get; set; } = true;
        public float range { get; set; } = 10f;
    }
}

namespace ValheimPlus.GameClasses
{
    // Ofen: vor jedem Schritt Brennstoff und Erz aus den Kisten im Umkreis nachfüllen.
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
    public static class Smelter_UpdateSmelter_Patch
    {
        private static void Prefix(Smelter __instance)
        {
            if (!Configuration.Current.Automation.IsEnabled || !__instance.m_nview.IsOwner()) return;
            List<Container> chests = InventoryAssistant.GetNearbyChestsForMachine(__instance.gameObject, InventoryAssistant.Range);
            if (__instance.m_fuelItem != null)
            {
                int room = Mathf.FloorToInt(__instance.m_maxFuel - __instance.GetFuel());
                if (room > 0) __instance.SetFuel(__instance.GetFuel() + InventoryAssistant.RemoveItemInAmountFromChests(chests, __instance.m_fuelItem.m_itemData, room));
            }
            foreach (Smelter.ItemConversion conversion in __instance.m_conversion)
            {
                int room = __instance.m_maxOre - __instance.GetQueueSize();
                if (room <= 0) break;
                int got = InventoryAssistant.RemoveItemInAmountFromChests(chests, conversion.m_from.m_itemData, room);
                for (int i = 0; i < got; i++) __instance.QueueOre(conversion.m_from.gameObject.name, false);
            }
        }
    }

    // Ofen: das Ergebnis in die Kisten im Umkreis, nur der Rest fällt heraus.
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.Spawn))]
    public static class Smelter_Spawn_Patch
    {
        private static bool Prefix(Smelter __instance, string ore, ref int stack)
        {
            Smelter.ItemConversion conversion = __instance.GetItemConversion(ore);
            if (!Configuration.Current.Automation.IsEnabled || conversion == null) return true;
            stack = InventoryAssistant.Deposit(InventoryAssistant.GetNearbyChestsForMachine(__instance.gameObject, InventoryAssistant.Range), conversion.m_to, stack);
            return stack > 0;
        }
    }

    // Bienenstock und Saftzapfer leeren in die Kisten im Umkreis.
    [HarmonyPatch]
    public static class Producer_Extract_Patch
    {
        [HarmonyPatch(typeof(global::Beehive), nameof(global::Beehive.RPC_Extract))]
        [HarmonyPrefix]
        private static bool Hive(global::Beehive __instance)
            => Extract(__instance.gameObject, __instance.m_nview, __instance.m_honeyItem, __instance.GetHoneyLevel());

        [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.RPC_Extract))]
        [HarmonyPrefix]
        private static bool Sap(SapCollector __instance)
            => Extract(__instance.gameObject, __instance.m_nview, __instance.m_spawnItem, __instance.GetLevel());

        private static bool Extract(GameObject machine, ZNetView view, ItemDrop item, int level)
        {
            if (!Configuration.Current.Automation.IsEnabled || level <= 0) return true;
            int left = InventoryAssistant.Deposit(InventoryAssistant.GetNearbyChestsForMachine(machine, InventoryAssistant.Range), item, level);
            view.GetZDO().Set(ZDOVars.s_level, left);
            return left > 0;
        }
    }

    // Feuer: fehlt dem Spieler der Brennstoff, kommt er aus einer Kiste im Umkreis.
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
    public static class Fireplace_Interact_Patch
    {
        private static void Postfix(Fireplace __instance, Humanoid user, bool hold, ref bool __result)
        {
            if (__result || hold || !Configuration.Current.Automation.IsEnabled || __instance.GetFuel() > __instance.m_maxFuel - 1f) return;
            string fuel = __instance.m_fuelItem.m_itemData.m_shared.m_name;
            foreach (Container chest in InventoryAssistant.GetNearbyChests(user.gameObject, InventoryAssistant.Range))
            {
                if (!chest.GetInventory().HaveItem(fuel)) continue;
                chest.GetInventory().RemoveItem(fuel, 1);
                __instance.m_nview.GetZDO().Set(ZDOVars.s_fuel, __instance.GetFuel() + 1f);
                __result = true;
                return;
            }
        }
    }

    // Kochstelle: hat der Spieler nichts Kochbares, kommt es aus einer Kiste im Umkreis.
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.FindCookableItem))]
    public static class CookingStation_FindCookableItem_Transpiler
    {
        private static void Postfix(CookingStation __instance, ref ItemDrop.ItemData __result)
        {
            if (__result == null && Configuration.Current.Automation.IsEnabled) __result = PullCookableItemFromNearbyChests(__instance);
        }

        public static ItemDrop.ItemData PullCookableItemFromNearbyChests(CookingStation station)
        {
            foreach (Container chest in InventoryAssistant.GetNearbyChests(station.gameObject, InventoryAssistant.Range))
                foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                {
                    ItemDrop.ItemData item = chest.GetInventory().GetItem(conversion.m_from.m_itemData.m_shared.m_name);
                    if (item == null) continue;
                    ItemDrop.ItemData one = item.Clone();
                    one.m_stack = 1;
                    chest.GetInventory().RemoveItem(item.m_shared.m_name, 1);
                    return one;
                }
            return null;
        }
    }

    // Gärbottich: leer holt er sich eine Zutat aus einer Kiste im Umkreis.
    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.SlowUpdate))]
    public static class Fermenter_SlowUpdate_Transpiler
    {
        private static void Postfix(Fermenter __instance)
        {
            if (Configuration.Current.Automation.IsEnabled && __instance.m_nview.IsOwner() && __instance.IsEmpty()) AddItemFromNearbyChests(__instance);
        }

        public static bool AddItemFromNearbyChests(Fermenter fermenter)
        {
            foreach (Container chest in InventoryAssistant.GetNearbyChests(fermenter.gameObject, InventoryAssistant.Range))
                foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
                {
                    string name = conversion.m_from.m_itemData.m_shared.m_name;
                    if (!chest.GetInventory().HaveItem(name)) continue;
                    chest.GetInventory().RemoveItem(name, 1);
                    fermenter.SetContent(conversion.m_from.gameObject.name);
                    return true;
                }
            return false;
        }
    }

    // Alles nehmen: erst die vorhandenen Stapel auffüllen.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
    public static class Inventory_MoveAll_Patch
    {
        public static void Prefix(Inventory __instance, Inventory fromInventory)
        {
            InventoryConfiguration config = Configuration.Current.Inventory;
            if (!config.IsEnabled || !config.mergeWithExistingStacks) return;
            foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
            {
                if (item.m_shared.m_maxStackSize <= 1) continue;
                foreach (ItemDrop.ItemData stack in __instance.m_inventory)
                {
                    if (stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality) continue;
                    int move = Mathf.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
                    stack.m_stack += move;
                    item.m_stack -= move;
                    if (item.m_stack > 0) continue;
                    fromInventory.RemoveItem(item);
                    break;
                }
            }
        }
    }

    // Stapeln in eine Kiste: nur was die Kiste schon hat; Ausrüstung und Munition bleiben beim Spieler.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
    public static class Inventory_StackAll_Patch
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ref int __result)
        {
            if (!Configuration.Current.Inventory.IsEnabled) return true;
            __result = 0;
            foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList())
            {
                if (item.m_equipped || !ContainsItemByName(__instance, item.m_shared.m_name)) continue;
                int before = item.m_stack;
                if (__instance.AddItem(item)) fromInventory.m_inventory.Remove(item);
                else __result -= item.m_stack;
                __result += before;
            }
            fromInventory.Changed();
            __instance.Changed();
            return false;
        }

        public static bool ContainsItemByName(Inventory inventory, string name)
            => inventory.m_inventory.Any(i => i.m_shared.m_name == name && !i.IsEquipable() && string.IsNullOrEmpty(i.m_shared.m_ammoType));
    }
}
