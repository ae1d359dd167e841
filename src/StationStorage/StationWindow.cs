/*
 * Shows one reusable panel for the station the player is using and rebuilds its rows only when the
 * station's stored values or the player's matching items change. Open sets the station, clears the
 * cached signature and calls Refresh. Update closes the panel when the player moves more than 10
 * units away, the station becomes invalid or Escape is pressed; otherwise it refreshes at most
 * every half second. Refresh picks the smelter, table or producer layout and then adds chest rows.
 * Row buttons send RPCs to the station, move items out of the inventory, or hand over to
 * ChestPicker. All state is static and shared by these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace GC.ValheimPlusPlus.StationStorage
{
    /// <summary>
    ///     One window for all stations: queue, fuel, output and yield, with buttons to take and add.
    ///     Chest rows only show up once ValheimPlus is there, without it they're waste.
    /// </summary>
    internal static class StationWindow
    {
        /// <summary>
        /// Created once by Build and kept; closing only hides it.
        /// </summary>
        private static GameObject window;
        private static Text header;
        private static RectTransform content;
        private static Station station;
        /// <summary>
        /// Last built signature. Open empties it, and a real signature is never empty because the
        /// output key alone adds a '|', so the first Refresh after opening always rebuilds.
        /// </summary>
        private static string signature = "";
        /// <summary>
        /// Frame in which Open ran; Update ignores Escape during that frame.
        /// </summary>
        private static int openedFrame = -1;
        /// <summary>
        /// Time from which Update may call Refresh again.
        /// </summary>
        private static float nextCheck;

        public static bool IsOpen
        {
            get { return window != null && window.activeSelf; }
        }

        public static void Open(Station target)
        {
            // The window does not open while a chest pick is running.
            if (ChestPicker.Active)
            {
                return;
            }

            Build();
            station = target;
            signature = "";
            openedFrame = Time.frameCount;
            window.SetActive(true);
            // Input stays blocked while the window is open. Close releases it only if the window
            // was actually active, which keeps the block and release calls paired.
            GUIManager.BlockInput(true);
            Refresh();
        }

        public static void Close()
        {
            if (window != null && window.activeSelf)
            {
                window.SetActive(false);
                GUIManager.BlockInput(false);
            }

            station = null;
            // A running picker keeps its own highlight until it's over
            if (!ChestPicker.Active)
            {
                Highlighter.Clear();
            }
        }

        public static void Update()
        {
            if (!IsOpen)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Escape read in the same frame the window opened is ignored, so it cannot close the
            // window in that frame.
            bool escape = Input.GetKeyDown(KeyCode.Escape) && Time.frameCount != openedFrame;
            // Closes when there is no local player, no station or an invalid station, more than 10
            // units between player and station, or Escape.
            if (player == null || station == null || !station.Valid || Vector3.Distance(player.transform.position, station.Position) > 10f || escape)
            {
                Close();
                return;
            }

            if (Plugin.HighlightWhileOpen.Value)
            {
                // While the setting is on, the highlight is reapplied every frame from the cached
                // assigned chests.
                Highlighter.Apply(Highlighter.AssignedCached(station));
            }

            if (Time.time >= nextCheck)
            {
                // Polls at most twice a second; Refresh itself skips the rebuild when its
                // signature is unchanged.
                nextCheck = Time.time + 0.5f;
                Refresh();
            }
        }

        public static void Refresh()
        {
            if (!IsOpen || station == null || !station.Valid)
            {
                return;
            }

            ZDO zdo = station.View.GetZDO();
            Inventory inventory = Player.m_localPlayer.GetInventory();

            // Skip if nothing changed, otherwise the list flickers
            StringBuilder sig = new StringBuilder();
            // For the output key and every input key, the assigned string stored under KeyPrefix
            // plus the key enters the signature, so assigning or clearing chests rebuilds the
            // list.
            foreach (string key in Plugin.InputKeys(station).Append(Plugin.OutputKey))
            {
                sig.Append('|').Append(zdo.GetString(Plugin.KeyPrefix + key));
            }

            Smelter smelter = station.Smelter;
            if (smelter != null)
            {
                // Fuel enters rounded down, so burning from 2.7 to 2.1 changes nothing here; only
                // crossing a whole number rebuilds. The usable inventory count of each ore and of
                // the fuel is added too, so the add rows follow the player's inventory.
                sig.Append(string.Join(",", Plugin.Queue(zdo))).Append('|').Append(Mathf.FloorToInt(zdo.GetFloat(ZDOVars.s_fuel))).Append('|').Append(zdo.GetInt(ZDOVars.s_spawnAmount)).Append(zdo.GetString(ZDOVars.s_spawnOre));
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                {
                    if (conversion.m_from != null)
                    {
                        sig.Append('|').Append(GcHooks.CountUsable(inventory, conversion.m_from.m_itemData.m_shared.m_name));
                    }
                }

                if (smelter.m_fuelItem != null)
                {
                    sig.Append('|').Append(GcHooks.CountUsable(inventory, smelter.m_fuelItem.m_itemData.m_shared.m_name));
                }
            }
            else
            {
                // Other stations contribute only their Level value.
                sig.Append('|').Append(station.Level.Level);
            }

            if (sig.ToString() == signature)
            {
                return;
            }

            signature = sig.ToString();

            GcUi.ClearChildren(content);
            header.text = Localization.instance.Localize(station.Name);
            if (smelter != null)
            {
                BuildSmelter(smelter, zdo, inventory);
            }
            else if (station.IsTable)
            {
                Section(GcLoc.Get("gcss_section_table"));
                Row(EnchantingChests.Describe(station));
            }
            else
            {
                BuildProducer(station);
            }

            BuildChests(station);
        }

        private static void BuildSmelter(Smelter smelter, ZDO zdo, Inventory inventory)
        {
            List<string> queue = Plugin.Queue(zdo);
            float fuel = zdo.GetFloat(ZDOVars.s_fuel);
            int ready = zdo.GetInt(ZDOVars.s_spawnAmount);
            string readyOre = zdo.GetString(ZDOVars.s_spawnOre);

            Section(GcLoc.Get("gcss_section_queue", queue.Count, smelter.m_maxOre));
            if (queue.Count == 0)
            {
                Row(GcLoc.Get("gcss_empty"));
            }

            // Queue names are grouped, so a queue of Copper, Copper, Tin gives the rows "x2" and
            // "x1". Each take button sends its own item and the count captured for it.
            foreach (IGrouping<string, string> group in queue.GroupBy(name => name))
            {
                string item = group.Key;
                int count = group.Count();
                Row(string.Format("{0}  x{1}", Plugin.ItemName(item), count), GcLoc.Get("gcss_take"), () =>
                {
                    smelter.m_nview.InvokeRPC(Plugin.RpcTake, item, count);
                });
            }

            if (smelter.m_fuelItem != null)
            {
                // The label shows fuel rounded up, but the take button offers only whole units. At
                // 0.4 fuel the row reads 1 and has no button, because whole is 0 and Row draws no
                // button without a label.
                int whole = Mathf.FloorToInt(fuel);
                Row(GcLoc.Get("gcss_fuel", Localization.instance.Localize(smelter.m_fuelItem.m_itemData.m_shared.m_name), Mathf.CeilToInt(fuel), smelter.m_maxFuel), whole > 0 ? GcLoc.Get("gcss_take") : null, () =>
                {
                    smelter.m_nview.InvokeRPC(Plugin.RpcTakeFuel, whole);
                });
            }

            if (ready > 0)
            {
                Smelter.ItemConversion conversion = smelter.GetItemConversion(readyOre);
                // Falls back to the raw ore string when no conversion or output prefab is found.
                string by = conversion != null && conversion.m_to != null ? Plugin.ItemName(conversion.m_to.gameObject.name) : readyOre;
                Row(GcLoc.Get("gcss_ready", by, ready), GcLoc.Get("gcss_take"), () =>
                {
                    smelter.m_nview.InvokeRPC(Plugin.RpcTakeOutput);
                });
            }

            Section(GcLoc.Get("gcss_section_add"));
            bool any = false;
            // Only ores the player holds get a row. If neither ore nor fuel qualifies, a single
            // "nothing to add" row is shown.
            foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
            {
                if (conversion.m_from == null)
                {
                    continue;
                }

                ItemDrop.ItemData item = conversion.m_from.m_itemData;
                int have = GcHooks.CountUsable(inventory, item.m_shared.m_name);
                if (have <= 0)
                {
                    continue;
                }

                any = true;
                string prefab = conversion.m_from.gameObject.name;
                Row(GcLoc.Get("gcss_have", Localization.instance.Localize(item.m_shared.m_name), have), GcLoc.Get("gcss_add_all"), () =>
                {
                    AddOre(smelter, prefab, item.m_shared.m_name);
                });
            }

            if (smelter.m_fuelItem != null)
            {
                string fuelName = smelter.m_fuelItem.m_itemData.m_shared.m_name;
                int have = GcHooks.CountUsable(inventory, fuelName);
                if (have > 0)
                {
                    any = true;
                    Row(GcLoc.Get("gcss_have", Localization.instance.Localize(fuelName), have), GcLoc.Get("gcss_add_all"), () =>
                    {
                        AddFuel(smelter, fuelName);
                    });
                }
            }

            if (!any)
            {
                Row(GcLoc.Get("gcss_nothing_to_add"));
            }
        }

        private static void BuildProducer(Station producer)
        {
            (int level, int max) = producer.Level;
            Section(GcLoc.Get("gcss_section_yield"));
            // The take button appears only when the level is above 0.
            Row(GcLoc.Get("gcss_level", producer.ProductName, level, max), level > 0 ? GcLoc.Get("gcss_take") : null, () =>
            {
                producer.Extract();
            });
        }

        private static void BuildChests(Station target)
        {
            // Input rows need either a smelter with the bridge's input ready, or a table with
            // EnchantingChests ready and the table-chest setting on. Output rows never apply to
            // tables.
            bool inputAvailable = (VPlusBridge.InputReady && target.Smelter != null) || (target.IsTable && EnchantingChests.Ready && Plugin.TableChests.Value);
            bool output = !target.IsTable && VPlusBridge.OutputFor(target);
            // The whole chest section is skipped when VPlusLoaded is false, when chests are off,
            // or when neither kind of row applies.
            if (!Gc.VPlusLoaded || !Plugin.ChestsOn || (!inputAvailable && !output))
            {
                return;
            }

            Section(GcLoc.Get("gcss_section_chests"));

            Smelter smelter = target.Smelter;
            if (inputAvailable)
            {
                foreach (string key in Plugin.InputKeys(target))
                {
                    // The table key gets a fixed material label, the fuel key gets the smelter's
                    // fuel name, and any other key is treated as an item prefab name.
                    string what =
                        key == EnchantingChests.TableKey ? GcLoc.Get("gcss_table_material") :
                        key == Plugin.FuelKey ? Localization.instance.Localize(smelter.m_fuelItem.m_itemData.m_shared.m_name) :
                        Plugin.ItemName(key);
                    ChestRow(target, key, GcLoc.Get("gcss_input_chests", what, Plugin.Assigned(target, key).Count));
                }
            }

            if (output)
            {
                ChestRow(target, Plugin.OutputKey, GcLoc.Get("gcss_output_chests", Plugin.Assigned(target, Plugin.OutputKey).Count));
            }

            string hint = "<i>" + GcLoc.Get(target.IsTable ? "gcss_chests_note_table" : target.IsProducer ? "gcss_chests_note_producer" : "gcss_chests_note") + "</i>";
            Row(hint);
        }

        private static void ChestRow(Station target, string key, string text)
        {
            List<string> all = Plugin.Assigned(target, key);
            // Counts the assigned IDs that LinkedChests can still resolve. The suffix appears only
            // when some are missing, for example 3 assigned with 2 found.
            int found = all.Count(id => LinkedChests.Links.Find(id) != null);
            string label = text + (found < all.Count ? " " + GcLoc.Get("gcss_found", found) : "");

            // Clear sends RpcAssign with an empty string for this key, and its button appears only
            // when something is assigned.
            Row(label, GcLoc.Get("gcss_pick"), () => Pick(target, key), all.Count > 0 ? GcLoc.Get("gcss_clear") : null, () => target.View.InvokeRPC(Plugin.RpcAssign, key, ""));
        }

        private static void Pick(Station target, string key)
        {
            // The window closes before the picker starts, and Open refuses to reopen it while the
            // picker runs.
            Close();
            ChestPicker.Begin(target, key);
        }

        private static void AddOre(Smelter smelter, string prefab, string sharedName)
        {
            // RedCraft is raised for the whole move and passed to GcHooks.Leave in finally, so
            // Leave runs even if the inner call throws.
            GcHooks.RedCraft++;
            try
            {
                AddOreInner(smelter, prefab, sharedName);
            }
            finally
            {
                GcHooks.Leave(ref GcHooks.RedCraft);
            }
        }

        private static void AddOreInner(Smelter smelter, string prefab, string sharedName)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            // Room is the smelter's free queue slots. With m_maxOre 10, a queue of 7 and 5 items
            // held, take becomes 3.
            int room = smelter.m_maxOre - smelter.GetQueueSize();
            int have = inventory.CountItems(sharedName);
            int take = Mathf.Min(room, have);
            // No room or no items shows the game's full message, and nothing is moved.
            if (take <= 0)
            {
                Gc.Center("$msg_itsfull");
                return;
            }

            // Checked before removal because the removed stacks are gone afterwards. One cheated
            // stack of this item flags the whole batch.
            bool cheated = inventory.m_inventory.Exists(item => item.m_shared.m_name == sharedName && item.m_cheated);

            inventory.RemoveItem(sharedName, take);
            // The moved amount comes from the counts before and after, so only what RemoveItem
            // actually took is sent to the owner.
            int moved = have - inventory.CountItems(sharedName);
            if (moved <= 0)
            {
                return;
            }

            Rpcs.ToOwner(smelter.m_nview, Plugin.RpcAddOre, prefab, moved, cheated);
            Gc.TopLeft(GcLoc.Get("gcss_added", moved, Plugin.ItemName(prefab)));
        }

        private static void AddFuel(Smelter smelter, string sharedName)
        {
            // Same guard as in AddOre.
            GcHooks.RedCraft++;
            try
            {
                AddFuelInner(smelter, sharedName);
            }
            finally
            {
                GcHooks.Leave(ref GcHooks.RedCraft);
            }
        }

        private static void AddFuelInner(Smelter smelter, string sharedName)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            // Room is rounded down: m_maxFuel 20 with 17.5 fuel gives room 2.
            int room = Mathf.FloorToInt(smelter.m_maxFuel - smelter.GetFuel());
            int have = inventory.CountItems(sharedName);
            int take = Mathf.Min(room, have);
            if (take <= 0)
            {
                Gc.Center("$msg_itsfull");
                return;
            }

            inventory.RemoveItem(sharedName, take);
            int moved = have - inventory.CountItems(sharedName);
            if (moved <= 0)
            {
                return;
            }

            // As with ore, only the measured amount goes to the owner.
            Rpcs.ToOwner(smelter.m_nview, Plugin.RpcAddFuel, moved);
            Gc.TopLeft(GcLoc.Get("gcss_added", moved, Localization.instance.Localize(sharedName)));
        }

        private static void Section(string text)
        {
            Color orange = GUIManager.Instance.ValheimOrange;
            // Section headers are 34 units high, with orange 22-point text at the bottom left.
            GcUi.CreateLabel(GcUi.CreateRow(content, 34f), text, Vector2.zero, Vector2.one, new Vector2(4f, 0f), Vector2.zero, 22, TextAnchor.LowerLeft, orange, true);
        }

        private static void Row(string text, string button1 = null, System.Action action1 = null, string button2 = null, System.Action action2 = null)
        {
            RectTransform row = GcUi.CreateRow(content, 40f);
            // Space reserved for buttons: none without a first button, 150 for one, 300 for two.
            float buttonsWidth = button1 == null ? 0f : button2 == null ? 150f : 300f;
            GcUi.CreateLabel(row, text, Vector2.zero, Vector2.one, new Vector2(12f, 0f), new Vector2(-buttonsWidth, 0f), 19, TextAnchor.MiddleLeft, null, false);
            if (button1 != null && action1 != null)
            {
                // Buttons are 140 wide and anchored to the right edge. A lone button is centred at
                // -72; with two, the first moves to -222, which leaves a 10-unit gap. A button is
                // drawn only when both its text and its action are given.
                GcUi.CreateButton(row, button1, new Vector2(1f, 0.5f), new Vector2(button2 == null ? -72f : -222f, 0f), 140f, 34f, action1);
            }

            if (button2 != null && action2 != null)
            {
                GcUi.CreateButton(row, button2, new Vector2(1f, 0.5f), new Vector2(-72f, 0f), 140f, 34f, action2);
            }
        }

        private static void Build()
        {
            // Later calls reuse the existing window.
            if (window != null)
            {
                return;
            }

            RectTransform body = null;
            // CreateWindow fills header and body through ref; the scroll content used by every row
            // is built inside body.
            window = GcUi.CreateWindow("GC_StationStorage_Window", 860f, 640f, ref header, ref body);
            content = GcUi.CreateScroll(body, 780f, 470f);
            // The close button calls the same Close as Escape does.
            GcUi.CreateButton(window.transform, GcLoc.Get("gcss_close"), new Vector2(0.5f, 0f), new Vector2(0f, 44f), 200f, 44f, Close);
        }
    }
}
