/*
 * BepInEx entry point of the tree mod. Awake registers with the core and fills BaeumeContext
 * before calling TreeRegrow.Plugin.Init, because Init reads its logger from that context. It then
 * takes over old settings, applies the patches and builds the menu page from the bound entries.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using GC.ValheimPlusPlus.TreeRegrow;
using HarmonyLib;
using Jotunn.Utils;

namespace GC.ValheimPlusPlus.ModBaeume {
    // Baumstümpfe, die nach einer Weile wieder zum Baum werden.
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("sollavex.gc.kern")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin {
        internal static GcModule Module = null!;
        private void Awake() {
            // Register must come first; its module is stored in the context that Allowed reads.
            Module = GcKern.Register(this, Logger, GcMod.Info);
            BaeumeContext.Log = Logger;
            BaeumeContext.Module = Module;
            Harmony harmony = new(GcMod.Guid);

            // Binds the config entries that the menu below and the patches read.
            TreeRegrow.Plugin.Init(Config, harmony);

            // Runs after Init so that the entries it may fill already exist.
            Module.TakeOverOldSettings();
            // Patched only after config is bound, so patch code never meets null entries.
            GcMod.PatchAll(harmony);

            // Baeume, eigene Seite im Menue.
            Module.MenuGroup(key => GcLoc.Get("vpp_" + key)).Main("treeregrow", TreeRegrow.Plugin.Enabled,
                () => TreeRegrow.Plugin.Blocked, "GC_TreeRegrow")
                .Sub("treeregrow_override", TreeRegrow.Plugin.OverrideMinutes, 10, " min")
                .Sub("treeregrow_fallback", TreeRegrow.Plugin.FallbackMinutes, 10, " min")
                .Sub("treeregrow_spread", TreeRegrow.Plugin.Spread, 0.05)
                .Sub("treeregrowhover", TreeRegrow.Plugin.ShowHover);
        }
    }
}
