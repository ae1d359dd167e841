/*
 * BepInEx entry point of the base-food mod. Awake registers with the core and fills
 * BasisEssenContext before BaseFood.Plugin.Init, which reads its logger from there. It then takes
 * over old settings, hands the module a live on-switch, applies the patch and builds the menu
 * page.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using GC.ValheimPlusPlus.BaseFood;
using HarmonyLib;
using Jotunn.Utils;

namespace GC.ValheimPlusPlus.ModBasisEssen {
    // Essensverlust in der Basis geringer.
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("sollavex.gc.kern")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin {
        internal static GcModule Module = null!;
        private void Awake() {
            // Must come before Init and before anything reads Allowed.
            Module = GcKern.Register(this, Logger, GcMod.Info);
            BasisEssenContext.Log = Logger;
            BasisEssenContext.Module = Module;
            Harmony harmony = new(GcMod.Guid);

            // Binds the entries used by Reduction, the patch and the menu.
            BaseFood.Plugin.Init(Config, harmony);

            Module.TakeOverOldSettings();
            // A lambda, so the module reads BaseFood.Plugin.On afresh each time.
            Module.IsOn = () => BaseFood.Plugin.On;
            // Applied after binding, so the patch never sees null entries.
            GcMod.PatchAll(harmony);

            // Hunger in der Basis, Seite im Menue.
            Module.MenuGroup(key => GcLoc.Get("vpp_" + key)).Main("basefood", BaseFood.Plugin.Enabled)
                .Sub("basefood_workbench", BaseFood.Plugin.WorkbenchPercent, 10, " %")
                .Sub("basefood_ward", BaseFood.Plugin.WardPercent, 10, " %")
                .Sub("basefood_access", BaseFood.Plugin.WardNeedsAccess);
        }
    }
}
