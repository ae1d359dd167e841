/*
 * Routes ValheimPlus chest access for smelters and producers through the assigned chests, using
 * Harmony hooks. Prefixes on Smelter.UpdateSmelter and Smelter.Spawn push a Pass onto a shared
 * stack, and finalizers pop it. While a pass is on top, MachineChests replaces V+'s chest list
 * with the output chests or extends it with the input chests. The three removal hooks then allow
 * taking an item only from chests assigned to its key. Outside any pass, producers get their
 * output chests. The Ready flags, derived from which hooks succeeded, turn each path on or off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using UnityEngine;
using P = GC.ValheimPlusPlus.Patching;

namespace GC.ValheimPlusPlus.StationStorage
{
    /// <summary>
    /// Lässt ValheimPlus bei Schmelzöfen und Produzenten die zugewiesenen Ein- und Ausgangskisten verwenden
    /// und beschränkt die Entnahme auf die Kisten, die für eine Zutat zugewiesen sind.
    /// </summary>
    internal static class VPlusBridge
    {
        /// <summary>
        /// Set only by Apply. The input path needs the producer hook, UpdateSmelter and all three
        /// removal hooks.
        /// </summary>
        internal static bool InputReady { get; private set; }
        internal static bool OutputReady { get; private set; }
        internal static bool ProducerReady { get; private set; }

        /// <summary>Ob das Eingreifen für diese Station überhaupt etwas bewirkt.</summary>
        internal static bool OutputFor(Station station) => station.IsProducer ? ProducerReady : OutputReady;

        private enum Mode { None, Input, Output }

        /// <summary>Welche Schmelze gerade läuft; verschobene Abläufe schachteln sich.</summary>
        private static readonly Stack<Pass> Context = new Stack<Pass>();

        /// <summary>
        /// State of one hooked smelter call. It caches the resolved chests so that repeated V+
        /// queries within that call resolve them only once.
        /// </summary>
        private sealed class Pass
        {
            public readonly Mode Mode;
            public readonly Smelter Smelter;
            private Station station;
            /// <summary>
            /// Looked up on first use and kept for the rest of the pass.
            /// </summary>
            public Station Station => station ?? (station = Station.Of(Smelter));
            public List<Container> Inputs;
            public List<Container> Outputs;
            /// <summary>
            /// V+'s own chests for this pass, recorded by MachineChests; AllowedFor falls back to
            /// them for keys without an assignment.
            /// </summary>
            public HashSet<Container> Original = new HashSet<Container>();
            /// <summary>
            /// A null value is stored on purpose for keys without usable chests, so the lookup is
            /// not repeated.
            /// </summary>
            public readonly Dictionary<string, HashSet<Container>> Allowed = new Dictionary<string, HashSet<Container>>();
            public Pass(Mode mode, Smelter smelter) { Mode = mode; Smelter = smelter; }
        }

        /// <summary>
        /// Does nothing unless V+ is loaded; it must run once with the plugin's Harmony instance.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            if (!Gc.VPlusLoaded) return;

            int total = 0, active = 0;
            // Counts every attempt and every success for the summary log line.
            bool Hook(MethodBase method, string what, HarmonyMethod prefix = null,
                HarmonyMethod postfix = null, HarmonyMethod finalizer = null)
            {
                total++;
                bool ok = P.Try(harmony, method, what, prefix, postfix, finalizer);
                if (ok) active++;
                return ok;
            }

            try
            {
                // If the type is missing, this returns before the summary is logged, and all flags
                // stay false.
                Type assistant = AccessTools.TypeByName("ValheimPlus.InventoryAssistant");
                if (assistant == null)
                {
                    Plugin.Log.LogWarning("ValheimPlus: ValheimPlus.InventoryAssistant nicht gefunden. Kistenzuweisung wirkt nicht.");
                    return;
                }

                // Priority First pushes the pass before other prefixes run. As a Harmony
                // finalizer, End also runs when the method throws, which keeps pushes and pops
                // balanced.
                bool inHooked = Hook(AccessTools.Method(typeof(Smelter), nameof(Smelter.UpdateSmelter)), "Smelter.UpdateSmelter",
                    prefix: new HarmonyMethod(typeof(VPlusBridge), nameof(BeginInput)) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(VPlusBridge), nameof(End)));
                bool outHooked = Hook(AccessTools.Method(typeof(Smelter), nameof(Smelter.Spawn)), "Smelter.Spawn",
                    prefix: new HarmonyMethod(typeof(VPlusBridge), nameof(BeginOutput)) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(VPlusBridge), nameof(End)));

                // Priority Last lets this postfix decide the final list after other postfixes have
                // run.
                bool producerHooked = Hook(P.Find(assistant, "GetNearbyChestsForMachine", null), "InventoryAssistant.GetNearbyChestsForMachine",
                    postfix: new HarmonyMethod(typeof(VPlusBridge), nameof(MachineChests)) { priority = Priority.Last });

                bool removeListHooked = Hook(P.Find(assistant, "RemoveItemInAmountFromChests", null), "InventoryAssistant.RemoveItemInAmountFromChests",
                    prefix: new HarmonyMethod(typeof(VPlusBridge), nameof(FilterChestList)));
                MethodInfo removeItemMethod = null, removeNameMethod = null;
                // The overloads are told apart by their second parameter, ItemData or string. A
                // variable stays null if no overload matches, and it is passed to Hook as it is.
                foreach (MethodInfo method in assistant.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.Name == "RemoveItemFromChest"))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 3 && parameters[1].ParameterType == typeof(ItemDrop.ItemData)) removeItemMethod = method;
                    else if (parameters.Length == 3 && parameters[1].ParameterType == typeof(string)) removeNameMethod = method;
                }
                bool removeItemHooked = Hook(removeItemMethod, "InventoryAssistant.RemoveItemFromChest(ItemData)",
                    prefix: new HarmonyMethod(typeof(VPlusBridge), nameof(FilterSingleItem)));
                bool removeNameHooked = Hook(removeNameMethod, "InventoryAssistant.RemoveItemFromChest(string)",
                    prefix: new HarmonyMethod(typeof(VPlusBridge), nameof(FilterSingleName)));

                // Output needs both the chest query and Spawn. Input needs every hook except
                // Spawn.
                ProducerReady = producerHooked;
                OutputReady = producerHooked && outHooked;
                InputReady = producerHooked && inHooked && removeListHooked && removeItemHooked && removeNameHooked;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("ValheimPlus: Einhängen abgebrochen: " + ex.Message);
                // Any exception turns off all three paths, whatever had been hooked before it.
                InputReady = OutputReady = ProducerReady = false;
            }

            string line = $"ValheimPlus erkannt: Ein- und Ausgangskisten, {active} von {total} V+-Einhängungen aktiv (Eingang {(InputReady ? "an" : "aus")}, Ausgang {(OutputReady ? "an" : "aus")}, Bienenstock/Vogelnest/Saftzapfer {(ProducerReady ? "an" : "aus")}).";
            // Logs a warning as soon as any single hook failed.
            if (active == total) Plugin.Log.LogInfo(line); else Plugin.Log.LogWarning(line);
        }

        private static void BeginInput(Smelter __instance) => Context.Push(new Pass(Mode.Input, __instance));
        private static void BeginOutput(Smelter __instance) => Context.Push(new Pass(Mode.Output, __instance));

        private static void End()
        {
            // Guards against a finalizer running without a matching push.
            if (Context.Count > 0) Context.Pop();
        }

        /// <summary>Die geltende Zuteilung, wenn V+ für diesen Schmelzablauf gerade Eingangskisten auswählt.</summary>
        private static Pass InputPass()
        {
            // Returns a pass only when the top one is an input pass, so the filters stay off
            // during a nested Spawn pass.
            if (Context.Count == 0 || !InputReady) return null;
            Pass pass = Context.Peek();
            return pass.Mode == Mode.Input && Plugin.ChestsOn ? pass : null;
        }

        // === Welche Kisten V+ einer Maschine anbietet ===

        private static void MachineChests(GameObject __0, ref List<Container> __result)
        {
            // __0 is the first argument of the V+ method, the machine asking for chests.
            GameObject machine = __0;
            if (machine == null || __result == null || !Plugin.ChestsOn) return;

            if (Context.Count == 0)
            {
                // Außerhalb einer Schmelze: Bienenstock, Vogelnest und Saftzapfer nutzen ihre Ausgangskisten.
                Station station = Station.Of(machine.transform);
                // The object must be the station's own object, not just something near or inside
                // it.
                if (station != null && station.IsProducer && station.GameObject == machine)
                {
                    List<Container> producerStock = Plugin.Resolve(station, Plugin.Assigned(station, Plugin.OutputKey));
                    // With no resolved output chests, V+'s own list is kept.
                    if (producerStock.Count > 0) __result = producerStock;
                }
                return;
            }

            Pass pass = Context.Peek();
            // Another machine queried during this pass keeps V+'s answer unchanged.
            if (machine != pass.Smelter.gameObject) return;

            if (pass.Mode == Mode.Output)
            {
                if (!OutputReady) return;
                pass.Outputs ??= Plugin.Resolve(pass.Station, Plugin.Assigned(pass.Station, Plugin.OutputKey));
                // A copy is handed out, so changes V+ makes to the list do not touch the cached
                // Outputs.
                if (pass.Outputs.Count > 0) __result = new List<Container>(pass.Outputs);
                return;
            }
            if (!InputReady) return;

            // Recorded before extension, so Original holds only what V+ found itself.
            pass.Original = new HashSet<Container>(__result.Where(c => c != null));
            // Joins the ids of all input keys, without duplicates, before resolving them.
            pass.Inputs ??= Plugin.Resolve(pass.Station, Plugin.InputKeys(pass.Station).SelectMany(key => Plugin.Assigned(pass.Station, key)).Distinct());
            if (pass.Inputs.Count == 0) return;

            var extended = new List<Container>(__result);
            var seen = new HashSet<Container>(pass.Original);
            // For example, V+ found [A, B] and the inputs are [B, C], so the result becomes [A, B,
            // C].
            foreach (Container chest in pass.Inputs)
            {
                if (seen.Add(chest)) extended.Add(chest);
            }
            __result = extended;
        }

        private static HashSet<Container> AllowedFor(Pass pass, string key)
        {
            if (!pass.Allowed.TryGetValue(key, out HashSet<Container> allowed))
            {
                List<string> ids = Plugin.Assigned(pass.Station, key);
                List<Container> containers = ids.Count > 0 ? Plugin.Resolve(pass.Station, ids) : new List<Container>();
                // Null when the key has no ids or none of them resolved, so the fallback applies.
                allowed = containers.Count > 0 ? new HashSet<Container>(containers) : null;
                pass.Allowed[key] = allowed;
            }
            // Ohne Zuteilung für diese Gruppe gelten die Kisten, die V+ selbst gefunden hat.
            return allowed ?? pass.Original;
        }

        // === Entnahme nur aus erlaubten Kisten ===

        private static void FilterChestList(ref List<Container> __0, ItemDrop.ItemData __1)
        {
            Pass pass = InputPass();
            if (pass == null || __0 == null || __1 == null) return;
            // For example, the list [A, B, C] with allowed {C} becomes [C].
            HashSet<Container> allowed = AllowedFor(pass, Plugin.KeyForItem(pass.Smelter, __1));
            __0 = __0.Where(c => c != null && allowed.Contains(c)).ToList();
        }

        private static bool FilterSingleItem(Container __0, ItemDrop.ItemData __1, ref int __result)
        {
            Pass pass = InputPass();
            if (pass == null || __0 == null || __1 == null) return true;
            // Returning false skips V+'s removal, and 0 is reported as the amount taken.
            if (!AllowedFor(pass, Plugin.KeyForItem(pass.Smelter, __1)).Contains(__0))
            {
                __result = 0;
                return false;
            }
            return true;
        }

        private static bool FilterSingleName(Container __0, string __1, ref int __result)
        {
            Pass pass = InputPass();
            if (pass == null || __0 == null || __1 == null) return true;
            // Same as FilterSingleItem, but the key is found from the item's shared name.
            if (!AllowedFor(pass, Plugin.KeyForSharedName(pass.Smelter, __1)).Contains(__0))
            {
                __result = 0;
                return false;
            }
            return true;
        }
    }
}
