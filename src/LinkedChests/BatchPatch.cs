/*
 * Wraps Inventory.MoveAll and StackAll in a LinkedView batch whenever the destination or the
 * source inventory is virtual.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace GC.ValheimPlusPlus.LinkedChests
{
  [HarmonyPatch]
  internal static class BatchPatch
  {
    private static IEnumerable<MethodBase> TargetMethods()
    {
      yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.MoveAll));
      yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.StackAll));
    }

    [HarmonyPriority(900)]
    private static void Prefix(Inventory __instance, Inventory fromInventory, out bool __state)
    {
      __state = LinkedView.IsVirtual(__instance) || LinkedView.IsVirtual(fromInventory);
      if (__state) LinkedView.BeginBatch();
    }

    /// <summary>
    /// A finalizer runs even if the original throws, so each BeginBatch gets its EndBatch; __state
    /// carries the prefix's decision here.
    /// </summary>
    [HarmonyPriority(-1)]
    private static void Finalizer(bool __state) { if (__state) LinkedView.EndBatch(); }
  }
}
