using HarmonyLib;
using UnityEngine;

namespace GC.ValheimPlusPlus.TreeRegrow {
    // Hat der Stumpf schon einen eigenen HoverText, wird dessen Text durch die Restzeit
    // ersetzt, sobald der Stumpf aus einem gefällten Baum hervorgegangen ist.
    [HarmonyPatch(typeof(HoverText), "GetHoverText")]
    internal static class HoverTextPatch {
        private static void Postfix(HoverText __instance, ref string __result) {
            // When the feature is off there is no lookup, and the game's own text stays.
            RegrowStub? stub = Plugin.On ? __instance.GetComponentInParent<RegrowStub>() : null;
            if (stub == null) return;
            string extra = stub.GetHoverText();
            // An empty text from the stump leaves the original hover text in place.
            if (extra.Length > 0) __result = extra;
        }
    }

}
