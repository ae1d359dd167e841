/*
 * Turns felled trees' stumps back into trees. When the scene loads, ZNetSceneAwakePatch maps stump
 * prefabs to trees and tree prefabs to saplings, and attaches RegrowStub to each stump prefab.
 * While a tree's SpawnLog runs, SpawnLogPatch stores that tree's name and position in PendingTree
 * and PendingPosition. A stump created at that spot picks them up. RegrowSeconds picks the wait.
 * The whole feature stands down when a plugin with Guid is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.ValheimPlusPlus.TreeRegrow {
    // Gefällte Bäume wachsen nach: der Stumpf erinnert sich, welcher Baum da stand, und baut
    // nach einiger Zeit wieder einen Baum. Die Zeit nimmt er vom passenden Setzling, also genau
    // die Wachstumszeit, die auch das Säen hat. Feste Zeit für alle Bäume optional.
    // Ein Valheim-Tag sind dreißig Spielminuten.
    internal static class Plugin {
        /// <summary>
        /// Guid of a separate plugin; Blocked is true when it is loaded.
        /// </summary>
        public const string Guid = "sollavex.gc_treeregrow";
        public const string ModName = "GC_TreeRegrow";

        /// <summary>
        /// ZDO keys on a stump: the tree prefab name and the regrow time in ticks.
        /// </summary>
        internal const string TreeKey = "gc_regrow_tree";
        internal const string TimeKey = "gc_regrow_at";

        internal static ManualLogSource Log = null!;
        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<float> OverrideMinutes = null!;
        internal static ConfigEntry<float> FallbackMinutes = null!;
        internal static ConfigEntry<float> Spread = null!;
        internal static ConfigEntry<bool> ShowHover = null!;

        internal static bool Blocked => Chainloader.PluginInfos.ContainsKey(Guid);
        /// <summary>
        /// Needs the synced switch, no separate plugin with Guid, and the module's permission.
        /// </summary>
        internal static bool On => Enabled.Value && !Blocked && BaeumeContext.Allowed;
        internal static bool HoverOn => ShowHover.Value && !Blocked;

        // Stumpf-Prefab → Baum-Prefabs, die einen solchen Stumpf haben
        internal static readonly Dictionary<string, List<string>> StubToTrees = new Dictionary<string, List<string>>();
        // Baum-Prefab → sein Setzling mit der passenden Wachstumszeit
        internal static readonly Dictionary<string, Plant> TreeToSapling = new Dictionary<string, Plant>();

        // der Baum, der dabei ist zu fallen
        internal static string? PendingTree;
        /// <summary>
        /// A stump within 1 unit of this point while PendingTree is set takes that tree.
        /// </summary>
        internal static Vector3 PendingPosition;

        /// <summary>
        /// Reads its logger from BaeumeContext, so that must be filled first.
        /// </summary>
        internal static void Init(ConfigFile Config, Harmony harmony) {
            Log = BaeumeContext.Log;
            Enabled = Gc.BindSynced(Config, "5 - Tree Regrow", "Enabled", true,
                "Baumstümpfe wachsen wieder zum Baum nach (wird vom Server vorgegeben).");
            // The top of 10080 minutes is 168 hours, or 336 Valheim days at 30 minutes each.
            OverrideMinutes = Gc.BindSynced(Config, "5 - Tree Regrow", "OverrideMinutes", 0f,
                "0 = Wachstumszeit des passenden Setzlings aus dem Spiel. Größer 0 = feste Minuten Spielzeit für alle Bäume (ein Valheim-Tag dauert 30 Minuten).",
                new AcceptableValueRange<float>(0f, 10080f));
            FallbackMinutes = Gc.BindSynced(Config, "5 - Tree Regrow", "FallbackMinutes", 60f,
                "Minuten für Bäume, die keinen Setzling haben.", new AcceptableValueRange<float>(1f, 10080f));
            // Capped at 0.9 so the factor 1 ± spread stays at least 0.1 and times stay positive.
            Spread = Gc.BindSynced(Config, "5 - Tree Regrow", "RandomSpread", 0.25f,
                "Zufällige Abweichung für feste Zeiten (Override und Fallback), 0.25 = plus/minus 25 %. Setzling-Zeiten haben schon eine eigene Spanne.",
                new AcceptableValueRange<float>(0f, 0.9f));
            // Bound with Bind, not BindSynced, so each client chooses for itself.
            ShowHover = Gc.Bind(Config, "5 - Tree Regrow - Interface", "ShowHover", true,
                "Restzeit anzeigen, wenn man auf einen Stumpf schaut.");
        }

        /// <summary>
        /// Returns seconds. A fixed override wins: 60 minutes with spread 0.25 gives 3600 × (0.75
        /// to 1.25), that is 2700 to 4500 s. Otherwise a known sapling gives a random point between
        /// its two grow times, with no spread. Any other tree uses the fallback with spread.
        /// </summary>
        internal static double RegrowSeconds(string? tree) {
            if (OverrideMinutes.Value > 0f) {
                return OverrideMinutes.Value * 60.0 * (1.0 + UnityEngine.Random.Range(-Spread.Value, Spread.Value));
            }
            double baseSeconds;
            // A null or unmapped tree falls through to the fallback.
            if (tree != null && TreeToSapling.TryGetValue(tree, out Plant s) && s != null) {
                float min = Mathf.Min(s.m_growTime, s.m_growTimeMax);
                float max = Mathf.Max(s.m_growTime, s.m_growTimeMax);
                baseSeconds = Mathf.Lerp(min, max, UnityEngine.Random.value);
            } else {
                baseSeconds = FallbackMinutes.Value * 60.0 * (1.0 + UnityEngine.Random.Range(-Spread.Value, Spread.Value));
            }
            return baseSeconds;
        }
    }

    // Die Zuordnung aus den Prefabs lesen: Stumpf → Bäume, Baum → Setzling.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch {
        /// <summary>
        /// Clears both maps first, so a second scene load rebuilds them instead of adding to them.
        /// </summary>
        private static void Postfix(ZNetScene __instance) {
            if (Plugin.Blocked) return;
            Plugin.StubToTrees.Clear();
            Plugin.TreeToSapling.Clear();
            foreach (GameObject? prefab in __instance.m_prefabs) {
                if (prefab == null) continue;

                // Setzlinge mit ihren Baum-Prefabs.
                Plant? sapling = prefab.GetComponent<Plant>();
                // Maps each grown prefab that has a TreeBase to its sapling. The first sapling
                // found keeps the entry.
                if (sapling != null && sapling.m_grownPrefabs != null) {
                    foreach (GameObject? grown in sapling.m_grownPrefabs) {
                        if (grown == null || grown.GetComponent<TreeBase>() == null) continue;
                        if (!Plugin.TreeToSapling.ContainsKey(grown.name)) {
                            Plugin.TreeToSapling[grown.name] = sapling;
                        }
                    }
                }

                TreeBase? tree = prefab.GetComponent<TreeBase>();
                // Only trees with a stump prefab take part.
                if (tree == null || tree.m_stubPrefab == null) continue;

                string stub = tree.m_stubPrefab.name;
                // One stump prefab can belong to several trees, so each gets a list.
                if (!Plugin.StubToTrees.TryGetValue(stub, out List<string>? list)) {
                    Plugin.StubToTrees[stub] = list = new List<string>();
                }
                list.Add(prefab.name);

                // Adds the component to the prefab once, so every stump spawned from it carries
                // it.
                if (tree.m_stubPrefab.GetComponent<RegrowStub>() == null) {
                    tree.m_stubPrefab.AddComponent<RegrowStub>();
                    // Hat ein Stumpf schon selbst einen Hover, greift unserer nicht:
                    // dann kommt die Restzeit über HoverTextPatch dorthin.
                    foreach (MonoBehaviour hover in tree.m_stubPrefab.GetComponentsInChildren<MonoBehaviour>(true)) {
                        // Logs each other Hoverable on the stump.
                        if (!(hover is Hoverable) || hover is RegrowStub) continue;
                        Plugin.Log.LogInfo($"Stumpf {stub} hat schon {hover.GetType().Name} an {hover.name}: Status kommt dort hin.");
                    }
                }
            }
            // Sorted by tree name for a stable log line; grow times are shown in minutes.
            string pairs = string.Join(", ", Plugin.TreeToSapling.OrderBy(pair => pair.Key)
                .Select(pair => $"{pair.Key} {pair.Value.m_growTime / 60f:0}-{pair.Value.m_growTimeMax / 60f:0} Min."));
            Plugin.Log.LogInfo($"Bäume wachsen nach: {Plugin.StubToTrees.Count} Stumpf-Arten, Setzling-Zeiten für {Plugin.TreeToSapling.Count} Bäume: {pairs}");
        }
    }

    // Welcher Baum gerade fällt, und wo: der Stumpf, der dabei entsteht, merkt sich diesen Baum.
    [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
    internal static class SpawnLogPatch {
        /// <summary>
        /// Runs before SpawnLog, so the stump spawned inside it can see this tree.
        /// </summary>
        private static void Prefix(TreeBase __instance) {
            Plugin.PendingTree = Utils.GetPrefabName(__instance.gameObject);
            Plugin.PendingPosition = __instance.transform.position;
        }
        /// <summary>
        /// Runs whether SpawnLog returns or throws, so later stumps never pick up a stale tree.
        /// </summary>
        private static void Finalizer() {
            Plugin.PendingTree = null;
        }
    }
}
