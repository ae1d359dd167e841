/*
 * With ValheimPlus loaded, routes container lists through LinkedView.CanonicalizeList: postfixes
 * rewrite the results of InventoryAssistant's two nearby-chest getters, and a prefix rewrites the
 * list passed to GetNearbyChestItemsByContainerList.
 */
using System;
using System.Collections.Generic;
using GC.Shared;
using HarmonyLib;

namespace GC.ValheimPlusPlus.LinkedChests
{
  internal static class VPlusDedupe
  {
    private const int HOOKS = 3;

    /// <summary>
    /// Starts true so that without ValheimPlus nothing waits on it; Apply lowers it while patching
    /// and raises it only when all three hooks succeeded.
    /// </summary>
    internal static bool Ready { get; private set; } = true;

    internal static void Apply(Harmony harmony)
    {
      if (!Gc.VPlusLoaded) return;
      Ready = false;
      int hooks = 0;

      try
      {
        Type assistant = AccessTools.TypeByName("ValheimPlus.InventoryAssistant");
        if (assistant == null) { Plugin.Log.LogWarning("ValheimPlus: ValheimPlus.InventoryAssistant nicht gefunden."); }
        else
        {
          // Each hook counts only when Patching.Try reports success.
          foreach (string method in new[] { "GetNearbyChests", "GetNearbyChestsForMachine" })
            if (Patching.Try(harmony, Patching.Find(assistant, method), "InventoryAssistant." + method,
                             postfix: new HarmonyMethod(typeof(VPlusDedupe), nameof(Canonicalize)) { priority = Priority.Low }))
              hooks++;

          if (Patching.Try(harmony, Patching.Find(assistant, "GetNearbyChestItemsByContainerList"),
                           "InventoryAssistant.GetNearbyChestItemsByContainerList",
                           prefix: new HarmonyMethod(typeof(VPlusDedupe), nameof(CanonicalizeArgument)) { priority = Priority.First }))
            hooks++;
        }
      }
      catch (Exception e) { Plugin.Log.LogWarning("ValheimPlus: Einhängen abgebrochen: " + e.Message); }

      // An exception part-way or a partial result, e.g. 2 of 3, leaves Ready false; HoverPatch
      // then counts every group as one chest.
      Ready = hooks == HOOKS;
      if (Ready)
        Plugin.Log.LogInfo(string.Format(
          "ValheimPlus erkannt: {0} von {1} V+-Einhängungen aktiv. Offene verbundene Kisten zählen dort als eine Kiste, fremd geöffnete und nicht geladene Kisten werden ausgelassen.",
          hooks, HOOKS));
      else
        Plugin.Log.LogWarning(string.Format(
          "ValheimPlus: nur {0} von {1} V+-Einhängungen aktiv. Damit V+ nichts doppelt zählt, öffnen verbundene Kisten einzeln (keine gemeinsame Ansicht).",
          hooks, HOOKS));
    }

    private static void Canonicalize(ref List<Container> __result) => LinkedView.CanonicalizeList(ref __result);
    /// <summary>
    /// __0 is Harmony's name for the original's first parameter.
    /// </summary>
    private static void CanonicalizeArgument(ref List<Container> __0) => LinkedView.CanonicalizeList(ref __0);
  }
}
