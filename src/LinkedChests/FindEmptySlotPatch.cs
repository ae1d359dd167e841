/*
 * For virtual inventories, three Inventory slot queries are answered against LinkedView.Capacity
 * instead of the grid: the empty position comes from LinkedView.FirstFree, and the free-slot
 * checks compare the stored item count with Capacity.
 */
using HarmonyLib;

namespace GC.ValheimPlusPlus.LinkedChests
{
  [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
  internal static class FindEmptySlotPatch
  {
    private static void Postfix(Inventory __instance, bool topFirst, ref Vector2i __result)
    {
      if (LinkedView.IsVirtual(__instance)) __result = LinkedView.FirstFree(__instance, topFirst);
    }
  }

  [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
  internal static class HaveEmptySlotPatch
  {
    private static void Postfix(Inventory __instance, ref bool __result)
    {
      if (LinkedView.IsVirtual(__instance)) __result = __instance.m_inventory.Count < LinkedView.Capacity;
    }
  }

  [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
  internal static class GetEmptySlotsPatch
  {
    private static void Postfix(Inventory __instance, ref int __result)
    {
      // Clamped at zero, so 10 items against a Capacity of 8 gives 0, not -2.
      if (LinkedView.IsVirtual(__instance))
        __result = System.Math.Max(0, LinkedView.Capacity - __instance.m_inventory.Count);
    }
  }
}
