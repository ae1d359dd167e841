/*
 * Starts the combined chest mod: it registers with the shared kernel, initialises the linked-chest
 * and station-storage parts against one config file and one Harmony instance, then applies a fixed
 * list of patch classes. It also builds a settings menu from both parts' config entries. Each
 * frame it runs both parts' key handling, except on a headless instance. Patch classes are applied
 * one at a time, so a class that fails is recorded and logged while the rest still go in.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using GC.ValheimPlusPlus.LinkedChests;
using GC.ValheimPlusPlus.StationStorage;
using HarmonyLib;
using Jotunn.Utils;

namespace GC.ValheimPlusPlus.ModKisten
{
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("sollavex.gc.kern")]
    [BepInDependency("sollavex.gc.schloesser", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.valheim_plus", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set once in Awake and read in Update, which relies on Awake having run first.
        /// </summary>
        internal static GcModule? Module;

        private void Awake()
        {
            Module = GcKern.Register(this, Logger, GcMod.Info);
            // These two assignments must come before the Init calls, because
            // LinkedChests.Plugin.Init copies ModContext.Log into its own log field.
            ModContext.Log = Logger;
            ModContext.Module = Module;
            var harmony = new Harmony(GcMod.Guid);
            LinkedChests.Plugin.Init(Config, harmony);
            StationStorage.Plugin.Init(Config, harmony);
            // Runs only after both Init calls, so the entries those parts bind already exist.
            Module.TakeOverOldSettings();
            GcMod.PatchAll(harmony);

            // Menu labels come from localisation keys prefixed with "vpp_"; for example,
            // "linked_key" is looked up as "vpp_linked_key". Each Main entry gets its toggle, a
            // predicate that reports whether that part is blocked, and a group name. Each distance
            // Sub gets a step of 5 and the unit " m". The station-chest entry also receives
            // Gc.VPlusLoaded as an extra condition.
            Module.MenuGroup(v => GcLoc.Get("vpp_" + v))
                .Main("linked", LinkedChests.Plugin.Enabled, () => LinkedChests.Plugin.Blocked, "GC_LinkedChests")
                .Sub("linked_key", LinkedChests.Plugin.LinkKey)
                .Sub("linked_distance", LinkedChests.Plugin.MaxDistance, 5, " m")
                .Main("stationmenu", StationStorage.Plugin.MenuEnabled, () => StationStorage.Plugin.Blocked, "GC_StationStorage")
                .Main("stationchests", StationStorage.Plugin.ChestsEnabled, () => StationStorage.Plugin.Blocked,
                    "GC_StationStorage", null, 0, "", () => Gc.VPlusLoaded)
                .Sub("stationchests_distance", StationStorage.Plugin.MaxChestDistance, 5, " m")
                .Sub("stationchests_highlight", StationStorage.Plugin.HighlightWhileOpen)
                .Sub("stationchests_table", StationStorage.Plugin.TableChests);
        }

        /// <summary>
        /// Uses its own Harmony object, with the same id as the one created in Awake.
        /// </summary>
        private void Start() => EnchantingChests.Register(new Harmony(GcMod.Guid));

        /// <summary>Tastensteuerung beider Teile jedes Frame abgesichert ausführen.</summary>
        private void Update()
        {
            if (Gc.IsHeadless)
            {
                return;
            }

            // Each part is wrapped in its own Guard call, labelled with a German display name.
            Module!.Guard("Verbundene Kisten", LinkedChests.Plugin.Update);
            Module!.Guard("Gebäude-Menü", StationStorage.Plugin.Update);
        }
    }

    /// <summary>Selbstbeschreibung und Patchliste des Mods.</summary>
    internal static class GcMod
    {
        public const string Id = "kisten";
        public const string Guid = "sollavex.gc.kisten";
        public const string Name = "GC_Kisten";
        public const string Version = "1.6.0";
        public const int Stufe = 3;

        /// <summary>
        /// Builds a new info object on every read. An empty Braucht array and "schloesser" as
        /// partner match the hard and soft dependency attributes on Plugin.
        /// </summary>
        public static GcModInfo Info => new GcModInfo
        {
            Id = Id,
            Guid = Guid,
            Name = Name,
            Version = Version,
            Stufe = Stufe,
            Seite = GcSeite.Naehrung,
            Braucht = new string[0],
            Partner = new[] { "schloesser" },
            Fremd = new[] { "org.bepinex.plugins.valheim_plus" },
            AlteConfig = "sollavex.valheimplusplus.cfg",
            Ausgleich = 0f,
        };

        /// <summary>
        /// PatchAll applies these classes in this order: 19 linked-chest classes first, then 11
        /// station-storage classes.
        /// </summary>
        public static readonly Type[] PatchTypes =
        {
            typeof(LinkedChests.AddAtPatch),
            typeof(LinkedChests.AddAtPosPatch),
            typeof(LinkedChests.AwakePatch),
            typeof(LinkedChests.BatchPatch),
            typeof(LinkedChests.CanAddItemPatch),
            typeof(LinkedChests.CloseContainerPatch),
            typeof(LinkedChests.DestroyedPatch),
            typeof(LinkedChests.FindEmptySlotPatch),
            typeof(LinkedChests.GetEmptySlotsPatch),
            typeof(LinkedChests.GridPatch),
            typeof(LinkedChests.GuardPatch),
            typeof(LinkedChests.HaveEmptySlotPatch),
            typeof(LinkedChests.HoverPatch),
            typeof(LinkedChests.InteractPatch),
            typeof(LinkedChests.LoadPatch),
            typeof(LinkedChests.OpenResponsePatch),
            typeof(LinkedChests.SavePatch),
            typeof(LinkedChests.ShowPatch),
            typeof(LinkedChests.StackGuardPatch),
            typeof(StationStorage.AttackBlockPatch),
            typeof(StationStorage.BeehiveAwakePatch),
            typeof(StationStorage.BeehiveHoverPatch),
            typeof(StationStorage.BeehiveInteractPatch),
            typeof(StationStorage.PlacementBlockPatch),
            typeof(StationStorage.SapAwakePatch),
            typeof(StationStorage.SapHoverPatch),
            typeof(StationStorage.SapInteractPatch),
            typeof(StationStorage.SmelterAwakePatch),
            typeof(StationStorage.SwitchHoverPatch),
            typeof(StationStorage.SwitchInteractPatch),
        };

        /// <summary>Patchklassen die wegen externer Typänderungen nicht sauber einhängen.</summary>
        public static readonly List<string> FailedPatches = new List<string>();

        /// <summary>
        /// Meant to be called once with the same Harmony instance the parts were initialised with.
        /// </summary>
        public static void PatchAll(Harmony harmony)
        {
            foreach (var type in PatchTypes)
            {
                // The try is per class, so one class throwing does not stop the classes after it.
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    // Only the short type name is stored. The log message carries the full name
                    // and the whole exception.
                    FailedPatches.Add(type.Name);
                    BepInEx.Logging.Logger
                        .CreateLogSource(Name)
                        .LogError($"Patch {type.FullName} nicht eingespielt, diese Funktion fehlt: {ex}");
                }
            }
        }
    }
}
