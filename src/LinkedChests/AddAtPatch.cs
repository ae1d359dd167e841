/*
 * Harmony prefixes on both positional Inventory.AddItem overloads refuse a placement into a
 * virtual inventory at a cell LinkedView reports dead, setting the result to false and skipping
 * the original.
 */
using HarmonyLib;
using UnityEngine;

namespace GC.ValheimPlusPlus.LinkedChests
{
  [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
    typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
  internal static class AddAtPatch
  {
    /// <summary>
    /// Priority.First orders this prefix ahead of other patches' AddItem prefixes.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Inventory __instance, int x, int y, ref bool __result)
    {
      if (LinkedView.IsVirtual(__instance) && LinkedView.IsDead(x, y)) { __result = false; return false; }
      return true;
    }
  }

  [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(Vector2i))]
  internal static class AddAtPosPatch
  {
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Inventory __instance, Vector2i pos, ref bool __result)
    {
      if (LinkedView.IsVirtual(__instance) && LinkedView.IsDead(pos.x, pos.y)) { __result = false; return false; }
      return true;
    }
  }
}
