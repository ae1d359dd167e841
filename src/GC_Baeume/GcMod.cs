/*
 * Holds the tree mod's identity and the patch classes it applies. PatchAll applies each class on
 * its own inside a try, so one failing patch does not stop the others. A failure is logged with
 * its exception and its class name is added to FailedPatches.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GC.ValheimPlusPlus.TreeRegrow;
using HarmonyLib;

namespace GC.ValheimPlusPlus.ModBaeume {
    using GC.Shared;

    // Bäume: Baumstumpf-Nachwachsen.
    internal static class GcMod {
        public const string Id = "baeume";
        public const string Guid = "sollavex.gc.baeume";
        public const string Name = "GC_Baeume";
        public const string Version = "1.6.0";
        public const int Stufe = 4;

        /// <summary>
        /// Builds a new info object on each read; GcKern.Register receives it in Awake.
        /// </summary>
        public static GcModInfo Info => new() {
            Id = Id, Guid = Guid, Name = Name, Version = Version, Stufe = Stufe,
            Seite = GcSeite.Beide, Braucht = Array.Empty<string>(),
            Partner = Array.Empty<string>(), Fremd = Array.Empty<string>(),
            AlteConfig = "sollavex.valheimplusplus.cfg", Ausgleich = 0f,
        };

        /// <summary>Alle Patch-Klassen dieses Mods einspielen.</summary>
        public static void PatchAll(Harmony harmony) {
            foreach (Type t in PatchTypes) {
                // Per-class try, so only the feature whose patch failed goes missing.
                try {
                    harmony.CreateClassProcessor(t).Patch();
                } catch (Exception e) {
                    // Keeps the short names of classes whose patching threw.
                    FailedPatches.Add(t.Name);
                    Logger.CreateLogSource(Name).LogError(
                        $"Patch {t.FullName} nicht eingespielt, diese Funktion fehlt: {e}");
                }
            }
        }

        /// <summary>
        /// Patch classes applied by PatchAll, in this order.
        /// </summary>
        public static readonly Type[] PatchTypes = new Type[] {
            // TreeRegrowPlugin
            typeof(HoverTextPatch),
            typeof(SpawnLogPatch),
            typeof(ZNetSceneAwakePatch),
        };

        public static readonly List<string> FailedPatches = new();
    }
}
