/*
 * Container.RPC_StackResponse runs only while LinkedView.EnsureHealthy returns true.
 */
using HarmonyLib;

namespace GC.ValheimPlusPlus.LinkedChests
{
  [HarmonyPatch(typeof(Container), nameof(Container.RPC_StackResponse))]
  internal static class StackGuardPatch
  {
    [HarmonyPriority(Priority.First)]
    private static bool Prefix() => LinkedView.EnsureHealthy();
  }
}
