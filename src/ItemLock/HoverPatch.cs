/*
 * Adds lock hints to the hover text of player chests. It also registers, on each chest's network
 * view, an RPC through which the chest's owner stores a bool under gc_noauto in the ZDO.
 */
using HarmonyLib;
using GC.Shared;
using static GC.Shared.GcLoc;

namespace GC.ValheimPlusPlus.ItemLock
{
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class HoverPatch
    {
        static void Postfix(Container __instance, ref string __result)
        {
            if (!Plugin.ChestsOn || string.IsNullOrEmpty(__result) || !GcWard.IsPlayerChest(__instance))
                return;
            // The locked line appears only for auto-locked chests, while the key hint follows for
            // every player chest.
            if (Gc.IsAutoLocked(__instance))
                __result += "\n" + Get("gcl_hover_locked");
            __result += "\n" + Get("gcl_hover_key", Plugin.ChestKey.Value.ToString());
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    internal static class ChestLockRpcPatch
    {
        private const string Rpc = "GC_ChestNoAuto";

        static void Postfix(Container __instance)
        {
            var nview = __instance.m_nview;
            // Skips views without a ZDO and views where the RPC's hash is already registered, so a
            // repeated Awake does not register it twice.
            if (nview == null || nview.GetZDO() == null ||
                nview.m_functions.ContainsKey(Rpc.GetStableHashCode()))
                return;
            nview.Register<bool>(Rpc, (sender, locked) => Apply(nview, locked));
        }

        // The owner of the chest stores the flag in its ZDO.
        internal static void Send(ZNetView nview, bool locked)
        {
            // An ownerless chest is claimed first, so some client holds it and can write the flag.
            if (!nview.GetZDO().HasOwner())
                nview.ClaimOwnership();
            nview.InvokeRPC(Rpc, locked);
        }

        private static void Apply(ZNetView nview, bool locked)
        {
            // Only the owner writes, and IsValid skips a view that was destroyed before the call
            // arrived.
            if (nview != null && nview.IsValid() && nview.IsOwner())
                nview.GetZDO().Set("gc_noauto", locked);
        }
    }
}
