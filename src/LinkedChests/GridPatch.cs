/*
 * After each InventoryGrid GUI refresh, elements at index Capacity and beyond are hidden while the
 * grid shows a virtual inventory, and every element is shown again on the first refresh after it
 * shows an ordinary one.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GC.ValheimPlusPlus.LinkedChests
{
  /// Nur kosmetisch.
  [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
  internal static class GridPatch
  {
    private static readonly HashSet<InventoryGrid> Hidden = new HashSet<InventoryGrid>();

    private static void Postfix(InventoryGrid __instance)
    {
      bool virt = LinkedView.IsVirtual(__instance.m_inventory);
      // Ordinary grids that were never hidden need no pass.
      if (!virt && !Hidden.Contains(__instance)) return;
      List<InventoryElement> elements = __instance.m_elements;
      for (int i = 0; i < elements.Count; i++)
      {
        if (elements[i] == null) continue;
        bool show = !virt || i < LinkedView.Capacity;
        if (elements[i].gameObject.activeSelf != show) elements[i].gameObject.SetActive(show);
      }
      if (virt) Hidden.Add(__instance); else Hidden.Remove(__instance);
    }
  }
}
