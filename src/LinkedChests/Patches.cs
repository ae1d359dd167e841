using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using GC;
using GC.Shared;

namespace GC.ValheimPlusPlus.LinkedChests
{

/// <summary>
/// Every chest gets a tracker at Awake; destroyed chests are forgotten again.
/// </summary>
[HarmonyPatch(typeof(Container), "Awake")]
internal static class AwakePatch
{
    // Runs first, so the chest is already known as a link node when other postfixes react.
    [HarmonyPriority(Priority.First)]
    private static void Postfix(Container __instance)
    {
        var nview = __instance.m_nview;
        // A chest without a ZDO is never tracked.
        if (nview == null || nview.GetZDO() == null) return;
        // Private areas are checked when the group is opened (PrivateArea.CheckAccess).
        __instance.gameObject.AddComponent<LinkTracker>().Container = __instance;
        Links.Register(__instance);
        // The master RPC is registered once per view.
        if (!nview.m_functions.ContainsKey(Links.RpcSetMaster.GetStableHashCode()))
            nview.Register<string>(Links.RpcSetMaster, (sender, masterId) => Links.OnSetMaster(nview, masterId));
    }
}

public class LinkTracker : MonoBehaviour
{
    internal Container Container;
    private void OnDestroy() { if (Container != null) Links.Forget(Container); }
}

// ---------------------------------------------------------------- view lifecycle

[HarmonyPatch(typeof(InventoryGui), "Show")]
internal static class ShowPatch
{
    private static void Postfix(InventoryGui __instance, Container container)
    {
        // Show for the chest that is already viewed must not restart the view.
        if (!Plugin.On || container == null || __instance.m_currentContainer != container || LinkedView.Shown == container) return;
        // The group view starts only once the dedupe hooks are ready.
        if (!VPlusDedupe.Ready) return;
        LinkedView.Begin(container);
    }
}

[HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
internal static class CloseContainerPatch
{
    private static void Postfix() { LinkedView.End(); }
}

// Answers for chests of the open group are handled by the view instead of vanilla.
[HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
internal static class OpenResponsePatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Container __instance, bool granted) { return !LinkedView.HandleOpenResponse(__instance, granted); }
}

// A chest in the view saves its real inventory, not the virtual one, and records the data revision.
[HarmonyPatch(typeof(Container), "Save")]
internal static class SavePatch
{
    private static bool Prefix(Container __instance)
    {
        var real = LinkedView.RealOf(__instance);
        // Non-members save through vanilla.
        if (real == null) return true;
        var pkg = new ZPackage();
        // m_inventory of a member points at the virtual inventory, so the real one is written
        // explicitly.
        real.Save(pkg);
        __instance.m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        __instance.m_lastRevision = __instance.m_nview.GetZDO().DataRevision;
        return false;
    }
}

// Load() while the view is shown would read the ZDO back over the view; it is skipped for view members.
[HarmonyPatch(typeof(Container), "Load")]
internal static class LoadPatch
{
    private static bool Prefix(Container __instance, ref bool __result)
    {
        if (LinkedView.RealOf(__instance) == null) return true;
        // Reports that nothing was loaded and skips vanilla.
        __result = false;
        return false;
    }
}

// A group chest that is destroyed closes the view before its inventory goes away.
[HarmonyPatch(typeof(Container), "OnDestroyed")]
internal static class DestroyedPatch
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Container __instance) { LinkedView.Release(__instance); }
}

/// <summary>
/// A genuine open request by the local player forgets any older request for that chest, so a late answer
/// is not swallowed by the view.
/// </summary>
[HarmonyPatch(typeof(Container), "Interact")]
internal static class InteractPatch
{
    // Runs last, so __runOriginal reflects every other prefix.
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(Container __instance, Humanoid character, bool hold, bool __runOriginal)
    {
        // Only a plain, non-hold interaction by the local player that vanilla will actually run
        // counts.
        if (__runOriginal && !hold && character == Player.m_localPlayer) LinkedView.UserRequested(__instance);
    }
}

// Item actions in the inventory GUI are refused when the open view is no longer healthy.
[HarmonyPatch]
internal static class GuardPatch
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
        yield return AccessTools.Method(typeof(InventoryGui), "OnRightClickItem");
        yield return AccessTools.Method(typeof(InventoryGui), "OnTakeAll");
        yield return AccessTools.Method(typeof(InventoryGui), "OnStackAll");
        yield return AccessTools.Method(typeof(InventoryGui), "OnDropOutside");
    }

    [HarmonyPriority(Priority.First)]
    private static bool Prefix() { return LinkedView.EnsureHealthy(); }
}
}
