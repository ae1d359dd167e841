/*
 * Appends to player chests' hover text a group-size line when the link group has more than one
 * member, then a line naming the link key.
 */
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.ValheimPlusPlus.LinkedChests
{
  [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
  internal static class HoverPatch
  {
    private static Container last;
    private static float until;
    private static string suffix = "";

    private static void Postfix(Container __instance, ref string __result)
    {
      if (!Plugin.On || string.IsNullOrEmpty(__result)) return;
      // The suffix is rebuilt only for a new container or after half a second, so Links.Group is
      // not walked on every call.
      if (__instance != last || Time.unscaledTime >= until)
      {
        last = __instance; until = Time.unscaledTime + 0.5f;
        suffix = "";
        if (GcWard.IsPlayerChest(__instance))
        {
          int n = VPlusDedupe.Ready ? Links.Group(__instance, false).Count : 1;
          if (n > 1) suffix += "\n" + GcLoc.Get("gclc_hover_group", n);
          suffix += "\n" + GcLoc.Get("gclc_hover_key", Plugin.LinkKey.Value.ToString());
        }
      }
      __result += suffix;
    }
  }
}
