using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace GC.ValheimPlusPlus
{
    /// <summary>
    /// Robuste Helfer für die externe Assembly (ValheimPlus), deren
    /// Typen und Methoden sich zwischen Builds ändern können. Methode suchen, prüfen, einhängen,
    /// beim ersten Defekt nur warnen statt den ganzen Plugin-Start zu kippen.
    /// </summary>
    internal static class Patching
    {
        /// <summary>Methode am Typ suchen, ohne dass Ambiguität den Start killt.</summary>
        internal static MethodInfo? Find(Type? type, string name, Type[]? args = null)
        {
            // A missing type gives null without a lookup.
            if (type == null) return null;
            try
            {
                // A name-only lookup throws if the name is overloaded. That case is logged and
                // gives null.
                return args == null
                    ? AccessTools.Method(type, name)
                    : AccessTools.Method(type, name, args);
            }
            catch (Exception ex)
            {
                ModContext.Log!.LogWarning($"ValheimPlus: {type.Name}.{name} nicht eindeutig ({ex.Message}).");
                return null;
            }
        }

        /// <summary>
        /// Patch prüfen und einhängen. Bei undefiniertem Ziel oder falscher Prefix/Postfix-Signatur
        /// wird nur geloggt (das Feature fehlt sonst lautlos, der Start lebt weiter), sonst true.
        /// </summary>
        internal static bool Try(Harmony harmony, MethodBase? target, string what,
            HarmonyMethod? prefix = null, HarmonyMethod? postfix = null,
            HarmonyMethod? finalizer = null)
        {
            if (target == null)
            {
                ModContext.Log!.LogWarning($"ValheimPlus: {what} nicht gefunden, nicht eingehängt.");
                return false;
            }
            // All handlers are checked before anything is patched, so one mismatch leaves the
            // target untouched.
            HarmonyMethod?[] handlers = { prefix, postfix, finalizer };
            foreach (HarmonyMethod? part in handlers)
            {
                var mismatch = part?.method == null ? null : Mismatch(target, part.method);
                if (mismatch != null)
                {
                    ModContext.Log!.LogWarning($"ValheimPlus: {what} passt nicht ({mismatch}), nicht eingehängt.");
                    return false;
                }
            }
            try
            {
                harmony.Patch(target, prefix: prefix, postfix: postfix, finalizer: finalizer);
                return true;
            }
            catch (Exception ex)
            {
                ModContext.Log!.LogWarning($"ValheimPlus: {what} konnte nicht eingehängt werden: {ex.Message}");
                // Handlers that went in before the failure are taken out again. Errors from
                // unpatching are ignored.
                foreach (HarmonyMethod? part in handlers)
                {
                    if (part?.method != null)
                    {
                        try { harmony.Unpatch(target, part.method); }
                        catch { }
                    }
                }
                return false;
            }
        }

        /// <summary>Vergleicht Signatur des Handlers mit dem Ziel. Null wenn alles passt.</summary>
        private static string? Mismatch(MethodBase target, MethodInfo handler)
        {
            // Only __result and __N parameters are compared. __instance and parameters matched by
            // name are not checked.
            var ps = target.GetParameters();
            foreach (var hp in handler.GetParameters())
            {
                var pname = hp.Name ?? "";
                var pt = Plain(hp.ParameterType);
                if (pname == "__result")
                {
                    // A constructor has no return type, so it is compared as void.
                    var rt = (target as MethodInfo)?.ReturnType ?? typeof(void);
                    if (rt != pt) return $"Rückgabe {rt.Name} statt {pt.Name}";
                }
                else if (pname.StartsWith("__", StringComparison.Ordinal)
                         && int.TryParse(pname.Substring(2), out var index))
                {
                    if (index >= ps.Length) return $"Parameter {index} fehlt";
                    var tp = Plain(ps[index].ParameterType);
                    if (tp != pt) return $"Parameter {index} ist {tp.Name} statt {pt.Name}";
                }
            }
            return null;
        }

        /// <summary>
        /// ref and out are compared by their element type, so a handler's ref int matches an int
        /// parameter.
        /// </summary>
        private static Type Plain(Type t) => t.IsByRef ? t.GetElementType()! : t;
    }
}
