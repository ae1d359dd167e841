/*
 * Static holder for the tree mod's logger and module, filled in that mod's Awake. Allowed is true
 * and OnServer false while no module is set.
 */
using BepInEx.Logging;
using GC.Shared;

namespace GC.ValheimPlusPlus {
    // Logger und Modul des Baum-Mods.
    internal static class BaeumeContext {
        internal static ManualLogSource Log = null!;
        internal static GcModule Module = null!;

        /// <summary>
        /// With no module registered, features count as allowed.
        /// </summary>
        internal static bool Allowed => Module == null || Module.Allowed;
        internal static bool OnServer => Module != null && Module.OnServer;
    }
}
