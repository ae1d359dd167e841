using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using GC.Shared;

namespace GC.ValheimPlusPlus
{
    internal static class VppPlugin
    {
        /// <summary>
        /// Set in GC_Schloesser's Awake before the parts' Init.
        /// </summary>
        internal static GcModule Module;
        internal static ManualLogSource Log;

        // The master switch (GC_Kern). Every V+ bridge checks this
        internal static bool Allowed => Module == null || Module.Allowed;

        // Whether the module runs on the server.
        internal static bool OnServer => Module != null && Module.OnServer;
    }

    // Attaches handlers to V+ methods found by name, and only if their
    // parameters match.
    internal static class VppPatch
    {
        // One method, unambiguous, or null. A method that isn't there or is
        // there more than once is not to be found, rather than failing the
        // start.
        internal static MethodInfo Find(Type type, string name, Type[] args = null)
        {
            if (type == null)
                return null;
            try {
                // With args given, only the exact overload is looked up. Without them, an
                // overloaded name throws and is caught below.
                return args != null
                    ? AccessTools.Method(type, name, args)
                    : AccessTools.Method(type, name);
            } catch (Exception e) {
                VppPlugin.Log.LogWarning($"ValheimPlus: {type.Name}.{name} nicht eindeutig ({e.Message}).");
                return null;
            }
        }

        // Hangs the hooks that belong together, or none of them.
        internal static bool Try(Harmony harmony, MethodBase target, string what,
            HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod finalizer = null)
        {
            if (target == null) {
                VppPlugin.Log.LogWarning($"ValheimPlus: {what} nicht gefunden, nicht eingehängt.");
                return false;
            }
            // All three are checked before anything is patched.
            var hooks = new[] { prefix, postfix, finalizer };
            foreach (var h in hooks) {
                var mismatch = h?.method != null ? Mismatch(target, h.method) : null;
                if (mismatch != null) {
                    VppPlugin.Log.LogWarning($"ValheimPlus: {what} passt nicht ({mismatch}), nicht eingehängt.");
                    return false;
                }
            }
            try {
                // The arguments are positional: prefix, postfix, no transpiler, finalizer.
                harmony.Patch(target, prefix, postfix, null, finalizer);
                return true;
            } catch (Exception e) {
                VppPlugin.Log.LogWarning($"ValheimPlus: {what} konnte nicht eingehängt werden: {e.Message}");
                // Some hooks may have gone in already; take them out again.
                foreach (var h in hooks)
                    if (h?.method != null)
                        try { harmony.Unpatch(target, h.method); } catch { }
                return false;
            }
        }

        // Checks that __result and the __N parameters of the handler have the
        // types of the method's return value and parameters.
        private static string Mismatch(MethodBase target, MethodInfo handler)
        {
            var original = target.GetParameters();
            foreach (var p in handler.GetParameters()) {
                // Only __result and __N names are compared. __instance and named parameters pass
                // unchecked.
                var name = p.Name ?? "";
                var want = Plain(p.ParameterType);
                if (name == "__result")
                {
                    // For a constructor, the return type counts as void.
                    var have = target is MethodInfo m ? m.ReturnType : typeof(void);
                    if (have != want)
                        return $"Rückgabe {have.Name} statt {want.Name}";
                }
                else if (name.StartsWith("__", StringComparison.Ordinal) &&
                         int.TryParse(name.Substring(2), out var i))
                {
                    // __N counts from 0, so __2 needs at least three parameters.
                    if (i >= original.Length)
                        return $"Parameter {i} fehlt";
                    var have = Plain(original[i].ParameterType);
                    if (have != want)
                        return $"Parameter {i} ist {have.Name} statt {want.Name}";
                }
            }
            return null;
        }

        /// <summary>
        /// ref and out are compared by their element type.
        /// </summary>
        private static Type Plain(Type type) => type.IsByRef ? type.GetElementType() : type;
    }
}
