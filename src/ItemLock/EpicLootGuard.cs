/*
 * Ties the locks into EpicLoot when it is present, using only names looked up at run time. A
 * postfix on EpicLoot's item-protection check reports locked items as protected. Its cost-counting
 * and cost-removing methods are wrapped in the red crafting context. A sacrifice filter is
 * registered through its API. Each entry point runs its body at most once, and on any exception it
 * logs a warning instead of failing the start.
 */
using HarmonyLib;
using System;
using GC.Shared;
using static GC.Shared.GcHooks;

namespace GC.ValheimPlusPlus.ItemLock
{
    // Hooking EpicLoot's own methods, through reflection so there is no
    // dependency on EpicLoot being installed.
    internal static class EpicLootGuard
    {
        private static bool patched;

        internal static void Patch(Harmony harmony)
        {
            if (patched)
                return;
            // Set before the lookups, so a failed or partial attempt is never retried on a later
            // call.
            patched = true;

            try {
                var favorites = AccessTools.TypeByName("EpicLoot.Compatibility.ItemFavorites");
                var isProtected = favorites != null
                    ? AccessTools.Method(favorites, "IsProtected", new[] { typeof(ItemDrop.ItemData) })
                    : null;
                // Without the protection check, the cost wrapping below is skipped as well.
                if (isProtected == null)
                    return;
                harmony.Patch(isProtected, postfix: new HarmonyMethod(typeof(EpicLootGuard), nameof(Protected)));

                // Counting and removing cost items run in the crafting context,
                // so red-locked items never pay.
                var inventoryManagement = AccessTools.TypeByName("EpicLoot_UnityLib.InventoryManagement");
                int costWrapped = 0;
                foreach (var method in new[] {
                    inventoryManagement != null ? AccessTools.Method(inventoryManagement, "CountItem", new[] { typeof(string) }) : null,
                    inventoryManagement != null ? AccessTools.Method(inventoryManagement, "RemoveItem", new[] { typeof(string), typeof(int) }) : null }) {
                    // A cost method that is not found is left out, and the success note below
                    // mentions red items only when both were wrapped.
                    if (method == null)
                        continue;
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(EpicLootGuard), nameof(CostPrefix)),
                        finalizer: new HarmonyMethod(typeof(EpicLootGuard), nameof(CostFinalizer)));
                    ++costWrapped;
                }
                VppPlugin.Log.LogInfo("Schlösser: Items mit Schloss sind in den EpicLoot-Fenstern geschützt" +
                    (costWrapped == 2 ? ", rote bezahlen nie" : "") + ".");
            } catch (Exception e) {
                VppPlugin.Log.LogWarning("Schlösser: EpicLoot-Schutz nicht angemeldet: " + e.Message);
            }
        }

        private static void Protected(ItemDrop.ItemData item, ref bool __result)
        {
            // Only raises a false answer to true, so an item EpicLoot already protects stays
            // protected whatever its lock state.
            if (!__result && Plugin.ItemsOn && Gc.IsLocked(item))
                __result = true;
        }

        /// <summary>
        /// __state is true only when the items feature is on and Enter returned true. The finalizer
        /// passes that flag to Exit, and Harmony runs it even when the method throws, so each entry
        /// is matched.
        /// </summary>
        private static void CostPrefix(out bool __state) => __state = Plugin.ItemsOn && RedContext.Enter(ref RedCraft);
        private static void CostFinalizer(bool __state) => RedContext.Exit(ref RedCraft, __state);
    }

    internal static class SacrificeGuard
    {
        private static bool registered;

        // Registered through EpicLoot's API: locked items are never offered.
        internal static void Register()
        {
            if (registered)
                return;
            // Set before the attempt, as in Patch, so registration is tried only once.
            registered = true;
            try {
                var api = AccessTools.TypeByName("EpicLoot.API");
                var register = api != null
                    ? AccessTools.Method(api, "RegisterSacrificeFilter", new[] { typeof(string), typeof(Func<ItemDrop.ItemData, bool>) })
                    : null;
                if (register == null)
                    return;
                // The filter keeps an item offerable when the items feature is off or Gc.IsLocked
                // is false. It reads Plugin.ItemsOn on every call, so toggling the setting needs
                // no new registration.
                Func<ItemDrop.ItemData, bool> filter = item => !Plugin.ItemsOn || !Gc.IsLocked(item);
                var ok = register.Invoke(null, new object[] { "sollavex.gc.schloesser", filter });
                // Only a boxed true counts as success; any other return value passes without a log
                // line.
                if (ok is true)
                    VppPlugin.Log.LogInfo("Schlösser: Items mit Schloss lassen sich am EpicLoot-Verzaubertisch nicht opfern.");
            } catch (Exception e) {
                VppPlugin.Log.LogWarning("Schlösser: EpicLoot-Opferschutz nicht angemeldet: " + e.Message);
            }
        }
    }
}
