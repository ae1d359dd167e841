/*
 * Lets players open a menu with alt plus use on smelters, beehives, sap collectors and the
 * enchanting table, and assign storage boxes to each station as inputs and outputs. Init binds the
 * settings, and Update drives the chest picker and the station window each frame while the menu is
 * switched on. Assignments live on the station's ZDO as semicolon-separated box id lists, and
 * Resolve turns them into containers that can be used. Queue, fuel and output changes run only on
 * the ZDO owner through RPCs registered when a station wakes. Whatever the owner removes, or
 * cannot accept, goes back to the requesting peer through the give RPC, which fills the local
 * inventory and drops the excess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

/*
 * GC_StationStorage: filling and clearing crafting stations through storage boxes,
 * including bees, sap collectors and the enchanting table (EpicLoot).
 */

namespace GC.ValheimPlusPlus.StationStorage
{
    internal static class Plugin
    {
        /// <summary>
        /// Blocked looks this id up in the chainloader's list of loaded plugins.
        /// </summary>
        public const string Guid = "sollavex.gc_stationstorage";
        public const string ModName = "GC_StationStorage";
        public const string Version = "1.0.0";

        /// <summary>
        /// These RPC names are registered on each station's view in the Awake patches, and sender
        /// and receiver must use the same strings.
        /// </summary>
        internal const string RpcTake = "GC_SS_Take";         // remove item from output queue
        internal const string RpcTakeFuel = "GC_SS_TakeFuel"; // remove fuel
        internal const string RpcTakeOutput = "GC_SS_TakeOutput"; // remove refined product
        internal const string RpcGive = "GC_SS_Give";          // hand over to client
        internal const string RpcAssign = "GC_SS_Assign";        // store assignment
        internal const string RpcAddOre = "GC_SS_AddOre";        // server queues ore
        internal const string RpcAddFuel = "GC_SS_AddFuel";      // server adds fuel

        /// <summary>
        /// Assignment fields on the ZDO are named KeyPrefix plus a key: OutputKey for output boxes,
        /// FuelKey for fuel, a conversion source prefab name per ore, or the table key for the
        /// enchanting table.
        /// </summary>
        internal const string KeyPrefix = "gc_ss_";
        internal const string OutputKey = "out";
        internal const string FuelKey = "fuel";

        /// <summary>
        /// Copied from ModContext in Init and null until Init runs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Bound by Init. Entries bound with BindSynced take the server's values, while
        /// HighlightWhileOpen stays a local setting.
        /// </summary>
        internal static ConfigEntry<bool> MenuEnabled;
        internal static ConfigEntry<bool> ChestsEnabled;
        internal static ConfigEntry<float> MaxChestDistance;
        internal static ConfigEntry<bool> HighlightWhileOpen;
        internal static ConfigEntry<bool> TableChests;

        // ---- Blocked while the standalone station storage mod is loaded: it brings its
        // own version of the menu and the transfer.
        internal static bool Blocked
        {
            // Every RPC registration and both effective switches check this, so a true value turns
            // the whole feature off.
            get { return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid); }
        }

        // ---- effective switches ----
        internal static bool MenuOn { get { return MenuEnabled.Value && !Blocked && ModContext.Allowed && ModContext.OnServer; } }
        /// <summary>
        /// Like MenuOn, this needs the setting, Blocked false, and both ModContext.Allowed and
        /// ModContext.OnServer. Both switches are evaluated on every read, so a changed synced
        /// value takes effect at once.
        /// </summary>
        internal static bool ChestsOn { get { return ChestsEnabled.Value && !Blocked && ModContext.Allowed && ModContext.OnServer; } }

        /// <summary>
        /// Must run before MenuOn, ChestsOn or Update are read, because those dereference the
        /// entries bound here.
        /// </summary>
        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = ModContext.Log;

            MenuEnabled = Gc.BindSynced(Config,
                "4 - Station Storage", "MenuEnabled", true,
                "Gebäude-Menü mit Umschalt+E: Inhalt ansehen, zurücknehmen, einfüllen, Kisten wählen (wird vom Server vorgegeben).");
            ChestsEnabled = Gc.BindSynced(Config,
                "4 - Station Storage", "ChestsEnabled", true,
                "Ein- und Ausgangskisten pro Gebäude für die ValheimPlus-Automatik, auch für Bienenstock, Vogelnest und Saftzapfer (wird vom Server vorgegeben).");
            // Values outside 2 to 100 metres are rejected by the acceptable range; the default is
            // 30.
            MaxChestDistance = Gc.BindSynced(Config,
                "4 - Station Storage", "MaxChestDistance", 30f,
                "Größte Entfernung zwischen Gebäude und zugewiesener Kiste in Metern.",
                new AcceptableValueRange<float>(2f, 100f));
            HighlightWhileOpen = Gc.Bind(Config,
                "4 - Station Storage - Interface", "HighlightWhileOpen", true,
                "Zugewiesene Kisten leuchten, solange das Menü offen ist.");
            TableChests = Gc.BindSynced(Config,
                "4 - Station Storage", "EpicLootTableChests", true,
                "EpicLoot-Verzaubertisch bezahlt auch aus Kisten: ohne Zuweisung wie ValheimPlus beim Craften (Craft from Chest), mit Eingangskisten (Umschalt+E am Tisch) nur aus diesen (wird vom Server vorgegeben).");

            VPlusBridge.Apply(harmony);
        }

        internal static void Update()
        {
            // A headless instance has no UI to drive.
            if (Gc.IsHeadless) { return; }
            // When the menu switch turns off, for example because the server changed the setting,
            // an open window is closed and an active pick is cancelled so no UI is left hanging.
            if (!MenuOn)
            {
                if (StationWindow.IsOpen) { StationWindow.Close(); }
                if (ChestPicker.Active) { ChestPicker.Cancel(false); }
                return;
            }
            // The picker runs before the window each frame.
            ChestPicker.Update();
            StationWindow.Update();
        }

        // ------------------------------------------------------------------
        // queue: indexed ZDO fields item0..itemN
        // ------------------------------------------------------------------

        internal static List<string> Queue(ZDO zdo)
        {
            // Reads the smelter's ore queue as s_queued indexed string fields. A count of 3 reads
            // item0, item1 and item2, and a missing field comes back as "".
            int Count = zdo.GetInt(ZDOVars.s_queued, 0);
            var Result = new List<string>(Count);
            for (int i = 0; i < Count; i++)
            {
                Result.Add(zdo.GetString("item" + i, ""));
            }
            return Result;
        }

        /// <summary>
        /// Writes entries 0 to Count-1 and then the new count. Fields past the new count stay on
        /// the ZDO but are never read, because Queue stops at s_queued; shrinking from 3 to 2
        /// leaves item2 in place, unread.
        /// </summary>
        internal static void WriteQueue(ZDO zdo, List<string> Queue)
        {
            for (int i = 0; i < Queue.Count; i++)
            {
                zdo.Set("item" + i, Queue[i]);
            }
            zdo.Set(ZDOVars.s_queued, Queue.Count);
        }

        /// <summary>
        /// Falls back to the raw prefab name when ObjectDB isn't ready or the prefab has no
        /// ItemDrop.
        /// </summary>
        internal static string ItemName(string Prefab)
        {
            GameObject Obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Prefab) : null;
            ItemDrop Drop = Obj != null ? Obj.GetComponent<ItemDrop>() : null;
            return Drop != null ? Localization.instance.Localize(Drop.m_itemData.m_shared.m_name) : Prefab;
        }

        // ------------------------------------------------------------------
        // assigned boxes: ";"-separated id list per station and key.
        // ------------------------------------------------------------------

        internal static List<string> Assigned(Station Station, string Key)
        {
            // An invalid station or a missing ZDO gives an empty list, not null.
            ZDO zdo = Station.Valid ? Station.View.GetZDO() : null;
            if (zdo == null) { return new List<string>(); }
            string Raw = zdo.GetString(KeyPrefix + Key, "");
            // Empty segments are dropped and duplicates removed, so "a;;a;b" gives [a, b], and an
            // unassigned or cleared key gives an empty list.
            return Raw
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Distinct()
                .ToList();
        }

        /// <summary>Assigned boxes currently usable for the station: linked, public,
        /// same ward, not locked.</summary>
        internal static List<Container> Resolve(Station Station, IEnumerable<string> Ids)
        {
            // Found removes duplicates by canonical anchor, and List keeps the order in which
            // anchors are first seen.
            var List = new List<Container>();
            var Found = new HashSet<Container>();
            foreach (string id in Ids)
            {
                // Ids that no longer resolve to a container are skipped without notice.
                Container Seed = LinkedChests.Links.Find(id);
                if (Seed == null) { continue; }
                // Each assigned id stands for its whole linked group. Every member is checked and
                // then mapped to its canonical anchor, and the anchor is what gets returned.
                foreach (Container Member in LinkedChests.Links.Group(Seed, false))
                {
                    if (Member == null || !LinkedChests.LinkedView.Usable(Member)) { continue; }
                    if (Gc.IsAutoLocked(Member)) { continue; }
                    // Members of one group map to the same anchor, so the group appears only once
                    // in the result.
                    Container Anchor = LinkedChests.LinkedView.Canonical(Member);
                    if (Anchor == null || Anchor.GetInventory() == null) { continue; }
                    if (Gc.IsAutoLocked(Anchor)) { continue; }
                    if (LinkedChests.LinkedView.LockedView(Anchor)) { continue; }
                    if (Anchor.m_privacy != Container.PrivacySetting.Public) { continue; }
                    // The box and the station must be under the same wards, as judged by
                    // GcWard.SameWards.
                    if (!GcWard.SameWards(Station.Position, Anchor.transform.position)) { continue; }
                    if (Found.Add(Anchor)) { List.Add(Anchor); }
                }
            }
            return List;
        }

        /// <summary>
        /// For the table this is one shared key. For a smelter it is the fuel key, if the smelter
        /// burns fuel, followed by one key per distinct source prefab. Producers get none. A
        /// fuelled smelter whose two conversions share one source gives [fuel, that source's prefab
        /// name].
        /// </summary>
        internal static List<string> InputKeys(Station Station)
        {
            var Keys = new List<string>();
            // enchanting table: one pool
            if (Station.IsTable) { Keys.Add(EnchantingChests.TableKey); return Keys; }

            Smelter Smelter = Station.Smelter;
            if (Smelter == null) { return Keys; }
            if (Smelter.m_fuelItem != null) { Keys.Add(FuelKey); }
            foreach (Smelter.ItemConversion Conversion in Smelter.m_conversion)
            {
                // Duplicates are skipped here because several conversions can start from the same
                // source.
                if (Conversion.m_from != null && !Keys.Contains(Conversion.m_from.gameObject.name))
                {
                    Keys.Add(Conversion.m_from.gameObject.name);
                }
            }
            return Keys;
        }

        // ------------------------------------------------------------------
        // key look-up by item
        // ------------------------------------------------------------------

        internal static string KeyForItem(Smelter Smelter, ItemDrop.ItemData Item)
        {
            // Fuel is matched by shared name before anything else, so the fuel item always maps to
            // FuelKey, even if it is also a conversion source.
            if (Smelter.m_fuelItem != null
                && Item.m_shared.m_name == Smelter.m_fuelItem.m_itemData.m_shared.m_name)
            {
                return FuelKey;
            }
            // Otherwise the key is the drop prefab name, which matches the names in InputKeys. An
            // item without a drop prefab is looked up by its shared name.
            return Item.m_dropPrefab != null ? Item.m_dropPrefab.name : KeyForSharedName(Smelter, Item.m_shared.m_name);
        }

        /// <summary>
        /// Maps a shared name to FuelKey, or to the source prefab name of the first conversion
        /// whose item has that shared name. A name that matches nothing is returned unchanged as
        /// its own key.
        /// </summary>
        internal static string KeyForSharedName(Smelter Smelter, string SharedName)
        {
            if (Smelter.m_fuelItem != null && Smelter.m_fuelItem.m_itemData.m_shared.m_name == SharedName)
            {
                return FuelKey;
            }
            foreach (Smelter.ItemConversion Conversion in Smelter.m_conversion)
            {
                if (Conversion.m_from != null && Conversion.m_from.m_itemData.m_shared.m_name == SharedName)
                {
                    return Conversion.m_from.gameObject.name;
                }
            }
            return SharedName;
        }

        /// <summary>Which roles a box has at this station: (Input, Output).</summary>
        internal static (bool Input, bool Output) Roles(Station Station, Container Chest)
        {
            // A box counts as input if it resolves under any input key. Each key runs a fresh
            // Assigned and Resolve, so the ZDO is read once per input key plus once for outputs.
            bool Input = InputKeys(Station).Any(key => Resolve(Station, Assigned(Station, key)).Contains(Chest));
            bool Output = Resolve(Station, Assigned(Station, OutputKey)).Contains(Chest);
            return (Input, Output);
        }
    }

    /// <summary>A station as far as storage is concerned: a smelter or oven, a
    /// beehive, a sap collector or the enchanting table - each a monobehaviour with
    /// its own ZNetView.
    /// </summary>
    internal sealed class Station
    {
        /// <summary>
        /// The wrapped component; its concrete type decides which of the typed accessors below is
        /// non-null.
        /// </summary>
        public readonly MonoBehaviour Component;
        public readonly ZNetView View;

        private Station(MonoBehaviour Component, ZNetView View)
        {
            this.Component = Component;
            this.View = View;
        }

        /// <summary>
        /// Searches the component and its parents in the order smelter, beehive, sap collector,
        /// table, and the first match with a network view wins. A part under a smelter therefore
        /// always yields the smelter, and a component with no match gives null.
        /// </summary>
        public static Station Of(Component Component)
        {
            if (Component == null) { return null; }
            Smelter Smelter = Component.GetComponentInParent<Smelter>();
            if (Smelter != null && Smelter.m_nview != null) { return new Station(Smelter, Smelter.m_nview); }
            Beehive Hive = Component.GetComponentInParent<Beehive>();
            if (Hive != null && Hive.m_nview != null) { return new Station(Hive, Hive.m_nview); }
            SapCollector Sap = Component.GetComponentInParent<SapCollector>();
            if (Sap != null && Sap.m_nview != null) { return new Station(Sap, Sap.m_nview); }
            if (EnchantingChests.TableType != null)
            {
                // EpicLoot not loaded without the type: no table.
                MonoBehaviour Table = Component.GetComponentInParent(EnchantingChests.TableType) as MonoBehaviour;
                if (Table != null)
                {
                    // The view must sit on the same object as the table component; a table without
                    // one is not a station.
                    ZNetView View = Table.GetComponent<ZNetView>();
                    if (View != null) { return new Station(Table, View); }
                }
            }
            return null;
        }

        public Smelter Smelter { get { return Component as Smelter; } }
        public Beehive Hive { get { return Component as Beehive; } }
        public SapCollector Sap { get { return Component as SapCollector; } }
        /// <summary>
        /// Producers hold a product level instead of an ore queue.
        /// </summary>
        public bool IsProducer { get { return Hive != null || Sap != null; } }
        public bool IsTable { get { return EnchantingChests.IsTable(Component); } }
        /// <summary>
        /// Also false once the Unity object is destroyed, because Unity's null check treats
        /// destroyed objects as null.
        /// </summary>
        public bool Valid { get { return Component != null && View != null && View.IsValid(); } }

        public GameObject GameObject { get { return Component.gameObject; } }
        public Vector3 Position { get { return Component.transform.position; } }

        public string Name
        {
            get
            {
                if (Smelter != null) { return Smelter.m_name; }
                if (Hive != null) { return Hive.m_name; }
                if (Sap != null) { return Sap.m_name; }
                if (!IsTable) { return ""; }
                Piece Piece = Component.GetComponent<Piece>();
                // Uses the piece name if there is one, otherwise a fixed localization token.
                return Piece != null ? Piece.m_name : "$mod_epicloot_assets_enchantingtable";
            }
        }

        /// <summary>Current honey/sap level and capacity (producers only).</summary>
        public (int Level, int Max) Level
        {
            get
            {
                if (Hive != null) { return (Hive.GetHoneyLevel(), Hive.m_maxHoney); }
                if (Sap != null) { return (Sap.GetLevel(), Sap.m_maxLevel); }
                // Stations that are not producers report (0, 0).
                return (0, 0);
            }
        }

        /// <summary>Name of the product (honey, sap).</summary>
        public string ProductName
        {
            get
            {
                ItemDrop Item = Hive != null ? Hive.m_honeyItem : Sap != null ? Sap.m_spawnItem : null;
                // Gives "" when the station is no producer or the product item is unset.
                return Item != null ? Localization.instance.Localize(Item.m_itemData.m_shared.m_name) : "";
            }
        }

        /// <summary>Empty the producer.</summary>
        public void Extract()
        {
            if (Hive != null) { Hive.Extract(); return; }
            if (Sap != null) { Sap.Extract(); }
        }

        /// <summary>
        /// Equality and hash follow the wrapped component, so two Of calls for the same object
        /// compare equal and collapse into one entry in a hash set.
        /// </summary>
        public override bool Equals(object obj)
        {
            Station Other = obj as Station;
            return Other != null && Other.Component == Component;
        }

        public override int GetHashCode()
        {
            return Component != null ? Component.GetHashCode() : 0;
        }
    }

    // ------------------------------------------------------------------
    // RPC registration
    // ------------------------------------------------------------------

    [HarmonyPatch(typeof(Smelter), "Awake")]
    internal static class SmelterAwakePatch
    {
        /// <summary>
        /// Captures this smelter and view in the handlers. Registration is skipped when the view
        /// has no ZDO or Blocked is true, and such a smelter then ignores these calls.
        /// </summary>
        static void Postfix(Smelter __instance)
        {
            ZNetView view = __instance.m_nview;
            if (view == null || view.GetZDO() == null || Plugin.Blocked) { return; }
            Smelter smelter = __instance;
            view.Register<string, int>(Plugin.RpcTake,
                (sender, item, amount) => Rpcs.Take(smelter, sender, item, amount));
            view.Register<int>(Plugin.RpcTakeFuel,
                (sender, amount) => Rpcs.TakeFuel(smelter, sender, amount));
            view.Register(Plugin.RpcTakeOutput,
                (sender) => Rpcs.TakeOutput(smelter, sender));
            // Give ignores the sender: the owner sends it to the requesting peer, which runs it on
            // its own side.
            view.Register<string, int>(Plugin.RpcGive,
                (sender, item, amount) => Rpcs.Give(item, amount));
            // Assign is the only one of these RPCs that producers also register.
            view.Register<string, string>(Plugin.RpcAssign,
                (sender, key, value) => Rpcs.Assign(view, key, value));
            view.Register<string, int, bool>(Plugin.RpcAddOre,
                (sender, item, amount, cheated) => Rpcs.AddOre(smelter, sender, item, amount, cheated));
            view.Register<int>(Plugin.RpcAddFuel,
                (sender, amount) => Rpcs.AddFuel(smelter, sender, amount));
        }
    }

    // Beehive: only the assignment RPC.
    [HarmonyPatch(typeof(Beehive), "Awake")]
    internal static class BeehiveAwakePatch
    {
        static void Postfix(Beehive __instance)
        {
            ProducerRpcs.Register(__instance.m_nview);
        }
    }

    // Sap collector: only the assignment RPC.
    [HarmonyPatch(typeof(SapCollector), "Awake")]
    internal static class SapAwakePatch
    {
        static void Postfix(SapCollector __instance)
        {
            ProducerRpcs.Register(__instance.m_nview);
        }
    }

    internal static class ProducerRpcs
    {
        /// <summary>
        /// Producers only store assignments, because the queue and fuel RPCs have nothing to act on
        /// there.
        /// </summary>
        public static void Register(ZNetView nview)
        {
            if (nview == null || nview.GetZDO() == null || Plugin.Blocked) { return; }
            nview.Register<string, string>(Plugin.RpcAssign,
                (sender, key, value) => Rpcs.Assign(nview, key, value));
        }
    }

    internal static class Rpcs
    {
        // ------------------------------------------------------------------
        // owner side
        // ------------------------------------------------------------------

        public static void Take(Smelter smelter, long sender, string item, int amount)
        {
            // Only the owner changes the queue. Up to amount entries equal to item are removed,
            // the rest keep their order, and the removed count goes back to the sender. Queue [A,
            // B, A, A] with item A and amount 2 leaves [B, A] and gives 2 A.
            ZNetView view = smelter.m_nview;
            if (!view.IsOwner()) { return; }
            ZDO zdo = view.GetZDO();
            List<string> Queue = Plugin.Queue(zdo);
            var Keep = new List<string>();
            int Taken = 0;
            foreach (string prefab in Queue)
            {
                if (prefab == item && Taken < amount) { Taken++; continue; }
                Keep.Add(prefab);
            }
            // When nothing matched, the ZDO is left untouched and no give is sent.
            if (Taken == 0) { return; }
            Plugin.WriteQueue(zdo, Keep);
            view.InvokeRPC(sender, Plugin.RpcGive, item, Taken);
        }

        public static void TakeFuel(Smelter smelter, long sender, int amount)
        {
            ZNetView view = smelter.m_nview;
            if (!view.IsOwner() || smelter.m_fuelItem == null) { return; }
            ZDO zdo = view.GetZDO();
            float Fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // Only whole units leave: fuel 3.6 with amount 5 gives 3 back and leaves 0.6.
            int Taken = Mathf.Min(amount, Mathf.FloorToInt(Fuel));
            // Fuel under 1, or an amount of 0 or less, sends nothing.
            if (Taken <= 0) { return; }
            zdo.Set(ZDOVars.s_fuel, Fuel - Taken);
            view.InvokeRPC(sender, Plugin.RpcGive, smelter.m_fuelItem.gameObject.name, Taken);
        }

        public static void TakeOutput(Smelter smelter, long sender)
        {
            ZNetView view = smelter.m_nview;
            if (!view.IsOwner()) { return; }
            ZDO zdo = view.GetZDO();
            // The product waiting in s_spawnOre and s_spawnAmount is handed out in one go.
            int Amount = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
            string Ore = zdo.GetString(ZDOVars.s_spawnOre, "");
            Smelter.ItemConversion Conversion = smelter.GetItemConversion(Ore);
            // With no pending amount, or an ore without a known conversion target, the fields stay
            // as they are.
            if (Amount <= 0 || (Conversion != null ? Conversion.m_to : null) == null) { return; }
            // Both fields are cleared before the give, so a repeated call finds nothing to hand
            // out.
            zdo.Set(ZDOVars.s_spawnOre, "");
            zdo.Set(ZDOVars.s_spawnAmount, 0);
            view.InvokeRPC(sender, Plugin.RpcGive, Conversion.m_to.gameObject.name, Amount);
        }

        // ------------------------------------------------------------------
        // client side: item into inventory, excess to the ground
        // ------------------------------------------------------------------

        public static void Give(string item, int amount)
        {
            // Runs on the receiving client. The amount is split into parts of at most one max
            // stack, and each part is added as a fresh item at full durability and the current
            // world level; 120 with a stack of 50 goes as 50, 50 and 20.
            Player player = Player.m_localPlayer;
            GameObject Obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop Drop = Obj != null ? Obj.GetComponent<ItemDrop>() : null;
            if (player == null || Drop == null || amount <= 0) { return; }

            Inventory Inventory = player.GetInventory();
            // A max stack of 0 would keep the loop from ever ending, so the stack is at least 1.
            int Stack = Mathf.Max(1, Drop.m_itemData.m_shared.m_maxStackSize);
            int Left = amount;
            int Dropped = 0;
            while (Left > 0)
            {
                int Part = Mathf.Min(Left, Stack);
                Left -= Part;
                ItemDrop.ItemData Inst = Drop.m_itemData.Clone();
                Inst.m_dropPrefab = Obj;
                Inst.m_stack = Part;
                Inst.m_durability = Inst.GetMaxDurability();
                Inst.m_worldLevel = (byte)Game.m_worldLevel;

                // The added count is the inventory total after minus before, because AddItem may
                // merge into existing stacks.
                int Before = Inventory.NrOfItemsIncludingStacks();
                if (Inventory.CanAddItem(Inst, Part)) { Inventory.AddItem(Inst); }
                int CouldAdd = Inventory.NrOfItemsIncludingStacks() - Before;

                // A part of 50 where only 30 fit drops 20. If CanAddItem refuses, the whole part
                // drops.
                int Over = Part - CouldAdd;
                if (Over > 0)
                {
                    ItemDrop.ItemData Drops = Drop.m_itemData.Clone();
                    Drops.m_dropPrefab = Obj;
                    Drops.m_durability = Drops.GetMaxDurability();
                    Drops.m_worldLevel = (byte)Game.m_worldLevel;
                    // The drop point is 0.7 m in front of the player and 1 m up.
                    Vector3 At = player.transform.position + player.transform.forward * 0.7f + Vector3.up;
                    ItemDrop.DropItem(Drops, Over, At, Quaternion.identity);
                    Dropped += Over;
                }
            }

            // Reports the full amount as received, shows a second message for the dropped share,
            // then refreshes the window.
            Gc.TopLeft(GcLoc.Get("gcss_received", amount, Plugin.ItemName(item)));
            if (Dropped > 0) { Gc.Center(GcLoc.Get("gcss_dropped", Dropped)); }
            StationWindow.Refresh();
        }

        /// <summary>Assignment on the owner and save: "" deletes.</summary>
        public static void Assign(ZNetView nview, string key, string value)
        {
            // Non-owners ignore the call. The value is the raw semicolon-separated id list that
            // Assigned reads back.
            if (!nview.IsOwner()) { return; }
            nview.GetZDO().Set(Plugin.KeyPrefix + key, value);
        }

        // The owner adds up to the MaxOre/MaxFuel limit; the rest goes back to the
        // sender through the give RPC.
        public static void AddOre(Smelter smelter, long sender, string item, int amount, bool cheated)
        {
            // The owner queues as many as fit: maxOre 10, a queue of 7 and amount 5 queue 3 and
            // give 2 back. A disallowed item, or a receiver that is not the owner, queues nothing
            // and returns the whole amount.
            ZNetView view = smelter.m_nview;
            // An empty item or an amount of 0 or less queues nothing and returns nothing.
            if (amount <= 0 || string.IsNullOrEmpty(item)) { return; }
            int Added = 0;
            if (view.IsOwner() && smelter.IsItemAllowed(item))
            {
                Added = Mathf.Clamp(smelter.m_maxOre - smelter.GetQueueSize(), 0, amount);
                for (int i = 0; i < Added; i++) { smelter.QueueOre(item, cheated); }
                if (Added > 0)
                {
                    // The effect plays once per call, not once per queued unit.
                    smelter.m_oreAddedEffects.Create(smelter.transform.position, smelter.transform.rotation);
                }
            }
            if (amount > Added) { view.InvokeRPC(sender, Plugin.RpcGive, item, amount - Added); }
        }

        public static void AddFuel(Smelter smelter, long sender, int amount)
        {
            // Fills up to maxFuel in whole units: maxFuel 20, fuel 17.5 and amount 4 add
            // floor(2.5) = 2 and give 2 back. A receiver that is not the owner returns the whole
            // amount.
            ZNetView view = smelter.m_nview;
            // A smelter without a fuel item ignores the call and returns nothing.
            if (amount <= 0 || smelter.m_fuelItem == null) { return; }
            int Added = 0;
            if (view.IsOwner())
            {
                float Fuel = smelter.GetFuel();
                Added = Mathf.Clamp(Mathf.FloorToInt(smelter.m_maxFuel - Fuel), 0, amount);
                if (Added > 0)
                {
                    smelter.SetFuel(Fuel + Added);
                    smelter.m_fuelAddedEffects.Create(smelter.transform.position, smelter.transform.rotation, smelter.transform);
                }
            }
            if (amount > Added) { view.InvokeRPC(sender, Plugin.RpcGive, smelter.m_fuelItem.gameObject.name, amount - Added); }
        }

        // ------------------------------------------------------------------
        // client side sender: claims ownership if nobody holds it
        // ------------------------------------------------------------------

        public static void ToOwner(ZNetView nview, string method, params object[] args)
        {
            // The ZDO is claimed only when no peer owns it, so there is an owner to receive the
            // call; an existing owner is left in place.
            if (!nview.GetZDO().HasOwner()) { nview.ClaimOwnership(); }
            nview.InvokeRPC(method, args);
        }
    }

    // ------------------------------------------------------------------
    // menu on alt + use, hover text and input blocks
    // ------------------------------------------------------------------

    [HarmonyPatch(typeof(Switch), "Interact")]
    internal static class SwitchInteractPatch
    {
        static bool Prefix(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Only the local player's alt use without hold opens the menu. Every other case, and
            // switches not under a smelter, run the game's own interaction.
            if (!Plugin.MenuOn || !alt || hold || character != Player.m_localPlayer) { return true; }
            Smelter smelter = __instance.GetComponentInParent<Smelter>();
            if (smelter == null) { return true; }
            return OpenMenu.Try(Station.Of(smelter), ref __result);
        }
    }

    [HarmonyPatch(typeof(Beehive), "Interact")]
    internal static class BeehiveInteractPatch
    {
        static bool Prefix(Beehive __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            // Same rule as for smelter switches, with repeat in place of hold.
            if (!Plugin.MenuOn || !alt || repeat || character != Player.m_localPlayer) { return true; }
            return OpenMenu.Try(Station.Of(__instance), ref __result);
        }
    }

    [HarmonyPatch(typeof(SapCollector), "Interact")]
    internal static class SapInteractPatch
    {
        static bool Prefix(SapCollector __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            if (!Plugin.MenuOn || !alt || repeat || character != Player.m_localPlayer) { return true; }
            return OpenMenu.Try(Station.Of(__instance), ref __result);
        }
    }

    /// <summary>Opens the station menu and blocks the game interaction while doing so.</summary>
    internal static class OpenMenu
    {
        public static bool Try(Station Station, ref bool Result)
        {
            // Returning true lets the original run: no station, an invalid view, or no ward access
            // at the station position.
            if (Station == null || !Station.Valid) { return true; }
            if (!PrivateArea.CheckAccess(Station.Position, 0f, true, false)) { return true; }
            StationWindow.Open(Station);
            // Result true marks the interaction as handled, and returning false skips the game's
            // own handling.
            Result = true;
            return false;
        }

        public static string Hover
        {
            // The key hint is built from the alt-place and use key tokens and followed by the
            // localized hint text.
            get { return Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ") + GcLoc.Get("gcss_hover"); }
        }
    }

    [HarmonyPatch(typeof(Switch), "GetHoverText")]
    internal static class SwitchHoverPatch
    {
        static void Postfix(Switch __instance, ref string __result)
        {
            // Added only to hover text that is not empty, so hidden hovers stay hidden, and only
            // for switches under a smelter.
            if (Plugin.MenuOn && !string.IsNullOrEmpty(__result)
                && __instance.GetComponentInParent<Smelter>() != null)
            {
                __result += "\n" + OpenMenu.Hover;
            }
        }
    }

    [HarmonyPatch(typeof(Beehive), "GetHoverText")]
    internal static class BeehiveHoverPatch
    {
        static void Postfix(ref string __result)
        {
            // The same rule for hives: empty hover text stays empty.
            if (Plugin.MenuOn && !string.IsNullOrEmpty(__result))
            {
                __result += "\n" + OpenMenu.Hover;
            }
        }
    }

    [HarmonyPatch(typeof(SapCollector), "GetHoverText")]
    internal static class SapHoverPatch
    {
        static void Postfix(ref string __result)
        {
            // The same rule for sap collectors.
            if (Plugin.MenuOn && !string.IsNullOrEmpty(__result))
            {
                __result += "\n" + OpenMenu.Hover;
            }
        }
    }

    // no attack while a chest is being picked
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class AttackBlockPatch
    {
        static bool Prefix(Humanoid __instance)
        {
            // Returning false skips StartAttack for the local player during picking; other
            // humanoids attack as usual.
            return !(ChestPicker.Active && __instance == Player.m_localPlayer);
        }
    }

    // no placement input while a chest is being picked
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class PlacementBlockPatch
    {
        static void Prefix(Player __instance, ref bool takeInput)
        {
            if (ChestPicker.Active && __instance == Player.m_localPlayer)
            {
                // The original still runs, but it reads no placement input during picking.
                takeInput = false;
            }
        }
    }
}
