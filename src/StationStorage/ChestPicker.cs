/*
 * Lets the player click chests in the world to add them to, or remove them from, one assignment
 * list of a station. Begin stores the station and key and sets Active. Update has to run every
 * frame. It cancels on timeout, distance or a lost station, redraws the highlights, and reads
 * mouse clicks. Each changed assignment is sent through the station's RPC and marks the highlight
 * cache as stale. Cancel clears the shared state and the highlights, and can reopen the station
 * window.
 */
using System;
using GC.Shared;
using UnityEngine;
using Gc = GC.Shared.Gc;

namespace GC.ValheimPlusPlus.StationStorage
{
    /// <summary>
    /// Wahl von Kisten für einen Anschluss mit der Maus: Linksklick schaltet die anvisierte Truhe um,
    /// Rechtsklick bricht ab; danach öffnet sich das Zuweisungsfenster wieder.
    /// </summary>
    internal static class ChestPicker
    {
        /// <summary>
        /// Station being picked for; set back to null by Cancel, so a null here with Active still
        /// set makes Update cancel.
        /// </summary>
        private static Station station;
        /// <summary>
        /// Assignment key that selects which list of the station is read by Plugin.Assigned and
        /// written by the RPC.
        /// </summary>
        private static string key = "";
        /// <summary>
        /// Time.time when picking began, compared against MaxSeconds.
        /// </summary>
        private static float startedAt;

        /// <summary>
        /// Also shown in the end message, formatted with "0" as "30".
        /// </summary>
        private const float MaxSeconds = 30f;
        /// <summary>Zusätzlicher Abstand zum Anschluss, ab dem die Wahl abbricht.</summary>
        private const float Leeway = 10f;

        /// <summary>
        /// Only Begin sets this and only Cancel clears it; Update does nothing while it is false.
        /// </summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// Overwrites any picking already in progress without cancelling it first.
        /// </summary>
        public static void Begin(Station target, string assignKey)
        {
            station = target;
            key = assignKey;
            Active = true;
            startedAt = Time.time;
            Gc.Center(GcLoc.Get("gcss_pick_help"));
        }

        public static void Update()
        {
            if (!Active) return;
            Player player = Player.m_localPlayer;
            // Ends quietly without reopening the window.
            if (player == null || station == null || !station.Valid) { Cancel(false); return; }
            // Zeitüberschreitung oder zu großer Abstand beendet die Wahl.
            if (Time.time - startedAt > MaxSeconds ||
                Vector3.Distance(player.transform.position, station.Position) > Plugin.MaxChestDistance.Value + Leeway)
            {
                // With MaxChestDistance 20, moving more than 30 units from the station ends
                // picking here.
                Cancel(false);
                Gc.Center(GcLoc.Get("gcss_pick_ended", MaxSeconds.ToString("0")));
                return;
            }

            // Only player chests count; any other hovered container is treated as nothing hovered,
            // so it is neither highlighted nor clickable.
            Container hovered = Gc.Hovered<Container>();
            if (hovered != null && !GcWard.IsPlayerChest(hovered)) hovered = null;

            // Rot was von da an in diese Truhe läuft, grün was von ihr entnommen wird, blau was beides bekommt,
            // und den Anschluss; die gerade gewählte darüber.
            var wanted = new System.Collections.Generic.Dictionary<UnityEngine.GameObject, UnityEngine.Color>(Highlighter.AssignedCached(station))
            {
                [station.GameObject] = Highlighter.Station
            };
            // Written last, so the hover colour wins over an assigned or station colour on the
            // same object.
            if (hovered != null) wanted[hovered.gameObject] = Highlighter.Hover;
            Highlighter.Apply(wanted);

            // Bei offenem Textfeld oder Menü zählen keine Klicks.
            if (Gc.TextInputActive() || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || StoreGui.IsVisible() || (TextViewer.instance != null && TextViewer.instance.IsVisible()))
                return;

            if (Input.GetMouseButtonDown(0) && hovered != null)
            {
                // A successful change ends picking and reopens the window; a refused add keeps
                // picking active so another chest can be tried.
                if (Toggle(hovered)) Cancel(true);
            }
            else if (Input.GetMouseButtonDown(1))
            {
                Cancel(true);
            }
        }

        /// <returns>true bei geänderter Zuweisung.</returns>
        private static bool Toggle(Container chest)
        {
            // Current ids of this key's list; the list is edited and then sent whole by Save.
            var selected = Plugin.Assigned(station, key);
            string id = GcIds.Read(chest.m_nview);

            // An empty id means the chest never got one, so it cannot be in the list. Removal
            // skips every check below, so a chest that is now too far away can still be removed.
            if (id.Length > 0 && selected.Remove(id))
            {
                Save(selected);
                Gc.TopLeft(GcLoc.Get("gcss_pick_removed", selected.Count));
                return true;
            }

            // Adding uses the plain MaxChestDistance without Leeway, so the check is stricter than
            // the one that cancels picking.
            if (Vector3.Distance(chest.transform.position, station.Position) > Plugin.MaxChestDistance.Value)
            {
                Gc.Center(GcLoc.Get("gcss_pick_too_far", Plugin.MaxChestDistance.Value.ToString("0")));
                return false;
            }
            // Refused without a message of its own.
            if (!PrivateArea.CheckAccess(chest.transform.position, 0f, true, false)) return false;
            if (chest.m_privacy != Container.PrivacySetting.Public)
            {
                Gc.Center(GcLoc.Get("gcss_pick_not_public"));
                return false;
            }
            if (!GcWard.SameWards(chest.transform.position, station.Position))
            {
                Gc.Center(GcLoc.Get("gcss_pick_wards"));
                return false;
            }
            // Null means no id could be given now, and the add is refused with the busy message.
            string newId = GcIds.Ensure(chest, chest.m_nview);
            if (newId == null)
            {
                Gc.Center(GcLoc.Get("gcss_pick_busy"));
                return false;
            }
            selected.Add(newId);
            Save(selected);
            // Chests linked to this one; with more than one, the group variant of the message is
            // shown.
            int linked = LinkedChests.Links.Group(chest, false).Count;
            Gc.TopLeft(linked > 1 ? GcLoc.Get("gcss_pick_added_group", selected.Count, linked) : GcLoc.Get("gcss_pick_added", selected.Count, linked));
            return true;
        }

        private static void Save(System.Collections.Generic.List<string> selected)
        {
            // Drops duplicates before joining, so ["a","b","a"] is sent as "a;b". Invalidate then
            // makes the next AssignedCached recompute instead of showing old colours for up to
            // half a second.
            station.View.InvokeRPC(Plugin.RpcAssign, key, string.Join(";", System.Linq.Enumerable.Distinct(selected)));
            Highlighter.Invalidate();
        }

        public static void Cancel(bool backToMenu)
        {
            // Kept before station is cleared, so the window can still be reopened afterwards.
            Station previous = station;
            Active = false;
            station = null;
            // Applying an empty set resets every object that is currently highlighted.
            Highlighter.Clear();
            if (backToMenu && previous != null && previous.Valid) StationWindow.Open(previous);
        }
    }
}
