/*
 * Cuts food drain for the local player while they stand near chosen crafting stations or inside a
 * ward. Reduction works out the saved fraction at most once per second and keeps it in static
 * fields shared by every caller. UpdateFoodPatch's Prefix stores each food's remaining time before
 * the game's UpdateFood runs. Its Postfix then gives back that fraction of whatever each food
 * lost. Init must run before On, Reduction or the patch are used, because the config entries start
 * as null.
 */
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Utils;

namespace GC.ValheimPlusPlus.BaseFood {
    using BepInEx.Logging;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    // Hungerverlust in der Basis geringer: im Bereich einer Werkbank oder im geschützten
    // Bereich (Wächterstein) wird ein Teil des Hungerabbaus wieder zurückgegeben.
    // Jeder Spieler rechnet das für sich selbst.
    internal static class Plugin {
        /// <summary>
        /// Time.time from which Reduction works the fraction out again; until then it returns
        /// cached. It starts at 0, so the first call always computes.
        /// </summary>
        private static float nextCheck;
        private static float cached;
        /// <summary>
        /// Parsed form of Stations. It is rebuilt whenever stationText no longer matches the
        /// current config value, so a value changed by the server applies on the next check.
        /// </summary>
        private static HashSet<string>? stationSet;
        private static string stationText = "";

        /// <summary>
        /// Taken from BasisEssenContext in Init, so the mod's Awake must fill that context first.
        /// </summary>
        internal static ManualLogSource Log = null!;
        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<int> WorkbenchPercent = null!;
        internal static ConfigEntry<int> WardPercent = null!;
        internal static ConfigEntry<string> Stations = null!;
        internal static ConfigEntry<bool> WardNeedsAccess = null!;

        /// <summary>
        /// Needs both the synced switch and the module's permission; Allowed is true while no
        /// module is registered.
        /// </summary>
        internal static bool On => Enabled.Value && BasisEssenContext.Allowed;

        /// <summary>
        /// Binds every entry as server-synced under one section; nothing else in this class sets
        /// them.
        /// </summary>
        internal static void Init(ConfigFile Config, Harmony harmony) {
            Log = BasisEssenContext.Log;

            // synchronisiert: der Server gibt die Werte vor
            Enabled = Gc.BindSynced(Config, "6 - Base Hunger", "Enabled", true,
                "Weniger Hungerverlust im Bereich von Werkbänken und Wächtersteinen (wird vom Server vorgegeben).");
            // The range 0 to 100 holds the value, so Reduction can divide by 100 and get a
            // fraction from 0 to 1.
            WorkbenchPercent = Gc.BindSynced(Config, "6 - Base Hunger", "WorkbenchPercent", 50,
                "Um wie viel Prozent der Hungerverlust im Bereich einer Werkbank sinkt. 0 = wie Vanilla, 100 = kein Hungerverlust.",
                new AcceptableValueRange<int>(0, 100));
            WardPercent = Gc.BindSynced(Config, "6 - Base Hunger", "WardPercent", 50,
                "Um wie viel Prozent der Hungerverlust im Bereich eines aktiven Wächtersteins sinkt. 0 = wie Vanilla, 100 = kein Hungerverlust.",
                new AcceptableValueRange<int>(0, 100));
            // Entries are matched against Utils.GetPrefabName of each station, so they must be
            // prefab names.
            Stations = Gc.BindSynced(Config, "6 - Base Hunger", "Stations", "piece_workbench",
                "Kommagetrennte Prefab-Namen der Stationen, deren Bereich zählt (z. B. piece_workbench, forge, piece_stonecutter, piece_artisanstation, blackforge, piece_magetable).");
            WardNeedsAccess = Gc.BindSynced(Config, "6 - Base Hunger", "WardNeedsAccess", true,
                "Nur Wächtersteine zählen, auf die der Spieler Zugriff hat (eigene oder freigegebene).");
        }

        // Anteil des Hungerabbaus, der gespart wird (0 bis 1), höchstens einmal pro Sekunde neu bestimmt.
        internal static float Reduction(Player player) {
            // Throttle: within one second every call, for any player, returns the last result.
            if (Time.time < nextCheck) return cached;
            nextCheck = Time.time + 1f;

            Vector3 position = player.transform.position;
            int percent = 0;
            // Takes the larger of the two percentages, not their sum, and runs each area test only
            // when its percentage could raise the result. With workbench 50 and ward 30 near a
            // station, InWard is skipped and the result is 50.
            if (WorkbenchPercent.Value > percent && NearStation(position)) {
                percent = WorkbenchPercent.Value;
            }
            if (WardPercent.Value > percent && InWard(position)) {
                percent = WardPercent.Value;
            }
            // Turns the percentage into a fraction, e.g. 50 becomes 0.5.
            cached = Mathf.Clamp01(percent / 100f);
            return cached;
        }

        // liegt eine der gewählten Stationen im Bauradius (ohne Höhe)
        private static bool NearStation(Vector3 position) {
            // Re-parse only when the text changed, so most calls reuse the set.
            if (stationSet == null || stationText != Stations.Value) {
                stationText = Stations.Value;
                stationSet = Gc.ParseList(stationText);
            }
            foreach (CraftingStation station in CraftingStation.m_allStations) {
                if (station == null) continue;
                if (!stationSet.Contains(Utils.GetPrefabName(station.gameObject))) continue;
                // Height is ignored by moving the test point to the station's y. A player 3 units
                // away sideways and 10 above a station with range 20 measures 3 and counts.
                Vector3 check = position;
                check.y = station.transform.position.y;
                if (Vector3.Distance(station.transform.position, check) < station.GetStationBuildRange()) {
                    return true;
                }
            }
            return false;
        }

        // liegt der Spieler im Bereich eines aktiven Wächtersteins (mit Zugriff, falls gewählt)
        private static bool InWard(Vector3 position) {
            // Disabled wards and those whose area does not contain the position are skipped.
            foreach (PrivateArea area in PrivateArea.m_allAreas) {
                if (area == null || !area.IsEnabled() || !area.IsInside(position, 0f)) continue;
                // With WardNeedsAccess on, wards without local access are passed over.
                if (WardNeedsAccess.Value && !area.HaveLocalAccess()) continue;
                return true;
            }
            return false;
        }
    }

    // Merkt sich vor dem Hungerabbau die Restzeit jedes Essens und gibt danach einen Teil
    // des Verlusts zurück.
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class UpdateFoodPatch {
        /// <summary>
        /// Snapshot of food and remaining time before UpdateFood. Prefix fills it and Postfix reads
        /// and clears it. It holds the same Food objects, so Postfix sees their new m_time.
        /// </summary>
        private static readonly List<KeyValuePair<Player.Food, float>> Before = new();

        /// <summary>
        /// __state tells Postfix whether a snapshot was taken. That happens only for the local
        /// player with at least one food and a reduction above zero.
        /// </summary>
        private static void Prefix(Player __instance, out bool __state) {
            __state = false;
            if (!Plugin.On || __instance != Player.m_localPlayer || __instance.m_foods.Count == 0) return;
            // Postfix calls Reduction again in the same frame and gets this cached value, because
            // nextCheck now lies a second ahead.
            if (Plugin.Reduction(__instance) <= 0f) return;

            Before.Clear();
            foreach (Player.Food food in __instance.m_foods) {
                Before.Add(new KeyValuePair<Player.Food, float>(food, food.m_time));
            }
            __state = true;
        }

        // Den Verlust um den Anteil kürzen, nie über den alten Wert hinaus.
        private static void Postfix(Player __instance, bool __state) {
            if (!__state) return;
            float factor = Plugin.Reduction(__instance);
            foreach (KeyValuePair<Player.Food, float> pair in Before) {
                Player.Food food = pair.Key;
                // Time this food lost during UpdateFood.
                float loss = pair.Value - food.m_time;
                if (loss <= 0f) continue;                  // nichts verloren
                // Foods that UpdateFood removed are left alone.
                if (!__instance.m_foods.Contains(food)) continue;
                // Before 600 and after 590 with factor 0.5 gives 590 + 5 = 595. Min keeps the
                // result from rising above 600.
                food.m_time = Mathf.Min(pair.Value, food.m_time + loss * factor);
            }
            // Emptied so no stale entries carry into the next call.
            Before.Clear();
        }
    }
}
