using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.ValheimPlusPlus.LinkedChests
{
    /// <summary>
    /// Verbundene Kisten: Einstellungen und Tastensteuerung zum Wählen einer Hauptkiste
    /// und zum Verbinden oder Lösen weiterer Kisten.
    /// </summary>
    internal static class Plugin
    {
        /// <summary>GUID, unter der dieses Mod selbst in BepInEx geführt wird.</summary>
        public const string Guid = "sollavex.gc_linkedchests";
        public const string ModName = "GC_LinkedChests";
        public const string Version = "1.0.0";

        internal static ManualLogSource? Log;
        internal static ConfigEntry<bool>? Enabled;
        internal static ConfigEntry<KeyboardShortcut>? LinkKey;
        internal static ConfigEntry<float>? MaxDistance;

        /// <summary>Vom Schlüssel gewählte Hauptkiste, gegen Ausrutschen wieder aufhebbar.</summary>
        private static Container? selectedMaster;

        /// <summary>Eigenständiges Verbundene-Kisten-Mod geladen: dieser Teil bleibt aus.</summary>
        internal static bool Blocked => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);

        /// <summary>Nur dort etwas andeuten und nur anbieten, wo es auch synct.</summary>
        internal static bool On => Enabled!.Value && !Blocked && ModContext.Allowed && ModContext.OnServer;

        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = ModContext.Log;
            // Server steuert, alle gleich.
            Enabled = Gc.BindSynced(Config,
                "3 - Linked Chests",
                "Enabled",
                true,
                "Verbundene Kisten: eine Kiste öffnen zeigt den Inhalt aller verbundenen Kisten (wird vom Server vorgegeben).");
            LinkKey = Gc.Bind(Config,
                "3 - Linked Chests",
                "LinkKey",
                new KeyboardShortcut(KeyCode.K, KeyCode.LeftAlt),
                "Auf eine Kiste schauen und diese Tasten drücken: Hauptkiste wählen, Kiste verbinden oder lösen.");
            MaxDistance = Gc.BindSynced(Config,
                "3 - Linked Chests",
                "MaxDistance",
                50f,
                "Größte Entfernung zwischen Hauptkiste und verbundener Kiste in Metern.",
                new AcceptableValueRange<float>(2f, 200f));

            VPlusDedupe.Apply(harmony);

            // Selbstheilung der Ansicht für andere Plugins über die AppDomain veröffentlichen.
            AppDomain.CurrentDomain.SetData("GC.LinkedChests.Healthy.v1",
                new Func<bool>(LinkedView.EnsureHealthy));
        }

        /// <summary>Kiste unterm Fadenkreuz verbinden oder lösen, Hauptkiste merken.</summary>
        internal static void Update()
        {
            if (Gc.IsHeadless)
            {
                return; // Datenbank-Server: kein Spieler, keine Sicht, kein Fenster.
            }

            LinkedView.Tick();
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            if (!On)
            {
                // Dropping the selection here means a master chosen before the switch-off is not
                // reused after it.
                selectedMaster = null;
                GroupHighlight.Update(null, null);
                return;
            }
            if (StationStorage.StationWindow.IsOpen || StationStorage.ChestPicker.Active) // eigene Fenster gehen vor
            {
                GroupHighlight.Update(null, null);
                return;
            }

            var hovered = Gc.Hovered<Container>();
            // Only player chests count; anything else is treated as if nothing were hovered.
            if (!GcWard.IsPlayerChest(hovered))
            {
                hovered = null;
            }

            // Gruppe hervorheben, dann auf den Schlüssel warten.
            GroupHighlight.Update(hovered, selectedMaster);
            // The highlight runs every frame before the key check, so it also shows while no key
            // is pressed or the inventory is open.
            if (hovered == null || !Gc.Down(LinkKey) || InventoryGui.IsVisible())
            {
                return; // keine Kiste im Blick
            }

            // Verbinden und Lösen nur mit Zugriff auf die Schutzzone der Kiste.
            if (!PrivateArea.CheckAccess(hovered.transform.position, 0f, true, false))
            {
                return;
            }
            // A chest that already has a link is only ever unlinked here, so it never becomes a
            // master or gets linked a second time.
            if (Links.HasLink(hovered))
            {
                if (Links.Unlink(hovered))
                {
                    Gc.Center(GcLoc.Get("gclc_unlinked"));
                }
                return;
            }

            var playerId = player.GetPlayerID();
            // Pressing the key on the selected master again clears the selection.
            if (selectedMaster == hovered)
            {
                selectedMaster = null;
                Gc.Center(GcLoc.Get("gclc_master_cleared"));
                return;
            }
            // A master whose network view is no longer valid is replaced rather than linked to.
            if (selectedMaster == null || !selectedMaster.m_nview.IsValid())
            {
                if (!hovered.CheckAccess(playerId))
                {
                    Gc.Center("$msg_cantopen");
                    return;
                }
                selectedMaster = hovered;
                Gc.Center(GcLoc.Get("gclc_master_selected", Localization.instance.Localize(hovered.m_name), LinkKey!.Value.ToString()));
                return;
            }

            TryLink(hovered, selectedMaster, playerId);
        }

        /// <summary>Neue Kiste an eine gewählte Hauptkiste hängen, oder das Mitteilen warum nicht.</summary>
        private static void TryLink(Container proxy, Container master, long playerId)
        {
            // MaxDistance is synced and limited to 2 to 200 metres; the message rounds it to whole
            // metres.
            if (Vector3.Distance(master.transform.position, proxy.transform.position) > MaxDistance!.Value)
            {
                Gc.Center(GcLoc.Get("gclc_too_far", MaxDistance.Value.ToString("0")));
                return;
            }
            if (Links.IsMaster(proxy))
            {
                Gc.Center(GcLoc.Get("gclc_is_master"));
                return;
            }
            if (Links.HasLink(master)) // Hauptkiste hängt selbst an einer anderen: keine Ketten
            {
                selectedMaster = null;
                Gc.Center(GcLoc.Get("gclc_master_linked"));
                return;
            }
            // Both chests need the same privacy setting, and the player needs access to both.
            if (proxy.m_privacy != master.m_privacy || !proxy.CheckAccess(playerId) || !master.CheckAccess(playerId))
            {
                Gc.Center(GcLoc.Get("gclc_privacy"));
                return;
            }
            // The hovered chest's ward was checked before; here the master's ward is checked, and
            // both chests must lie under the same wards.
            if (!PrivateArea.CheckAccess(master.transform.position, 0f, true, false)
                || !GcWard.SameWards(master.transform.position, proxy.transform.position))
            {
                Gc.Center(GcLoc.Get("gclc_wards"));
                return;
            }

            if (Links.Link(proxy, master))
            {
                var group = Links.Group(master, fresh: true);
                // The fresh group may not list the new member yet. If it does not, one is added,
                // so a group of 3 without it reports 4.
                Gc.Center(GcLoc.Get("gclc_linked", group.Count + (group.Contains(proxy) ? 0 : 1)));
            }
        }
    }
}
