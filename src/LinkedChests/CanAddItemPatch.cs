using System;
using HarmonyLib;

namespace GC.ValheimPlusPlus.LinkedChests
{
  /// Viele andere Mods prüfen erst `a.CanAddItem(stack)`, bevor sie `b.AddItem(stack)` rufen. Ohne diese Ergänzung blockiert die Kette vor dem eigentlichen Ablegen.
  [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
  internal static class CanAddItemPatch
  {
    private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
    {
      if (!LinkedView.IsVirtual(__instance) || item == null) return;
      // A count of zero or less is treated as the item's whole stack.
      if (stack <= 0) stack = item.m_stack;
      // Room is free space in matching stacks plus empty virtual slots times max stack, e.g. 10
      // free, Capacity 40, 38 entries, max 50 gives 110.
      int room = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
               + System.Math.Max(0, LinkedView.Capacity - __instance.m_inventory.Count) * item.m_shared.m_maxStackSize;
      __result = room >= stack;
    }
  }
}
