/*
 * Registers the lock module with the shared core, sets up its settings and Harmony patches, and
 * builds its settings menu. Awake registers first so Module exists. It then passes Config and one
 * Harmony instance to the ItemLock and StackFix Init calls, takes over the old settings, and
 * patches each type in GcMod.PatchTypes, logging and recording a failing type instead of stopping.
 * Start adds SacrificeGuard and a second Harmony instance with the same ID for EpicLootGuard.
 * Update forwards to ItemLock each frame unless the headless flag is set. ModState and PatchTools
 * supply a shared log and module plus checked patching of single methods.
 */
using System.Collections.Generic;
using System;
using BepInEx;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using GC.Shared;
using GC.ValheimPlusPlus.ItemLock;
using Jotunn.Utils;

namespace GC.ValheimPlusPlus
{
    /// <summary>
    /// Static state read by the patch helpers. PatchTools writes every one of its warnings through
    /// Log, so Log must hold a logger before any warning path is reached.
    /// </summary>
    internal static class ModState
    {
        internal static ManualLogSource Log;
        internal static GcModule Module;
        /// <summary>
        /// With no module registered this reports true, so callers are allowed by default; OnServer
        /// instead reports false until a module is set.
        /// </summary>
        internal static bool Allowed
        {
            get { return Module == null || Module.Allowed; }
        }

        internal static bool OnServer
        {
            get { return Module != null && Module.OnServer; }
        }
    }

    internal static class PatchTools
    {
        // AccessTools.Method throws on ambiguous overloads, such a target is reported and skipped.
        internal static MethodInfo Find(Type type, string name, Type[] args = null)
        {
            // A missing type gives null, which Try then reports as "not found".
            if (type == null)
            {
                return null;
            }

            try
            {
                // Without an argument list the lookup is by name only; with one, the overload
                // whose parameter types match is picked.
                return args == null
                    ? AccessTools.Method(type, name)
                    : AccessTools.Method(type, name, args);
            }
            catch (Exception e)
            {
                ModState.Log.LogWarning($"ValheimPlus: {type.Name}.{name} nicht eindeutig ({e.Message}).");
                return null;
            }
        }

        // Hängt einen Patch ein oder meldet den Grund und lässt den Rest weiterlaufen.
        internal static bool Try(Harmony harmony, MethodBase target, string what, HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod finalizer = null)
        {
            if (target == null)
            {
                ModState.Log.LogWarning($"ValheimPlus: {what} nicht gefunden, nicht eingehängt.");
                return false;
            }

            // Each non-null handler is checked against the target's signature before anything is
            // attached. The first mismatch aborts the whole patch, so no handler is attached on
            // its own.
            HarmonyMethod[] handlers = { prefix, postfix, finalizer };
            foreach (HarmonyMethod h in handlers)
            {
                string mismatch = h?.method != null ? Mismatch(target, h.method) : null;
                if (mismatch != null)
                {
                    ModState.Log.LogWarning($"ValheimPlus: {what} passt nicht ({mismatch}), nicht eingehängt.");
                    return false;
                }
            }

            try
            {
                harmony.Patch(target, prefix: prefix, postfix: postfix, transpiler: null, finalizer: finalizer);
                return true;
            }
            catch (Exception e)
            {
                ModState.Log.LogWarning($"ValheimPlus: {what} konnte nicht eingehängt werden: {e.Message}");
                // After a failed Patch call, each given handler is removed from the target for
                // this Harmony ID and removal errors are swallowed, so none of them stays attached
                // if any had been. The method still returns false.
                foreach (HarmonyMethod h in handlers)
                {
                    if (h?.method != null)
                    {
                        try { harmony.Unpatch(target, h.method); } catch { }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Checks only the Harmony injection names __result and __N; names such as __instance fail
        /// the TryParse and are not checked. __result is compared with the target's return type,
        /// which counts as void for constructors, and __N with the target parameter at index N.
        /// Example: "ref int __1" against a target (string, int) loses its ref and passes, while
        /// against a one-parameter target it returns "Parameter 1 fehlt". Returns null when nothing
        /// conflicts.
        /// </summary>
        private static string Mismatch(MethodBase target, MethodInfo handler)
        {
            ParameterInfo[] param = target.GetParameters();
            foreach (ParameterInfo h in handler.GetParameters())
            {
                string name = h.Name ?? "";
                Type type = Plain(h.ParameterType);

                if (name == "__result")
                {
                    Type result = (target as MethodInfo)?.ReturnType ?? typeof(void);
                    if (result != type)
                    {
                        return $"Rückgabe {result.Name} statt {type.Name}";
                    }
                }
                else if (name.StartsWith("__", StringComparison.Ordinal) && int.TryParse(name.Substring(2), out int position))
                {
                    if (position >= param.Length)
                    {
                        return $"Parameter {position} fehlt";
                    }

                    Type actual = Plain(param[position].ParameterType);
                    if (actual != type)
                    {
                        return $"Parameter {position} ist {actual.Name} statt {type.Name}";
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Strips ref/out, so a by-reference handler parameter compares equal to the plain target
        /// type.
        /// </summary>
        private static Type Plain(Type type)
        {
            return type.IsByRef ? type.GetElementType() : type;
        }
    }
}

namespace GC.ValheimPlusPlus.ModSchloesser
{
    // GC_Schloesser: Item- und Truhen-Sicherung, Übernahme der alten valheimplusplus.cfg.

    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("sollavex.gc.kern")]
    [BepInDependency("org.bepinex.plugins.valheim_plus", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set once in Awake from the core registration and used by Update and the menu setup.
        /// </summary>
        internal static GcModule Module;

        private void Awake()
        {
            // Runs first because every later step in Awake uses Module.
            Module = GcKern.Register(this, Logger, GcMod.Info);

            VppPlugin.Log = Logger;
            VppPlugin.Module = Module;
            // One instance with the GcMod.Guid ID is handed to both Init calls and to PatchAll.
            Harmony harmony = new Harmony(GcMod.Guid);

            ItemLock.Plugin.Init(Config, harmony);
            StackFix.Plugin.Init(Config, harmony);

            // Runs after both Init calls have received Config and before the patch classes are
            // applied.
            Module.TakeOverOldSettings();

            GcMod.PatchAll(harmony);

            // Labels come from GcLoc with a "vpp_" prefix, so the key "itemlock" is looked up as
            // "vpp_itemlock". Both master entries share the Blocked check and the "GC_ItemLock"
            // argument, and only the chestlock group also receives a visible delegate.
            Module.MenuGroup(key => GcLoc.Get("vpp_" + key))
                // Die Untergruppen hängen unter dem Master, seine Sperre schaltet den ganzen Baum ab.
                .Main("itemlock", ItemLock.Plugin.ItemsEnabled, () => ItemLock.Plugin.Blocked, "GC_ItemLock").Sub("itemlock_key", ItemLock.Plugin.ItemModifier).Sub("itemlock_stacking", ItemLock.Plugin.ProtectFromStacking).Sub("itemlock_takeall", ItemLock.Plugin.ProtectFromTakeAll).Sub("itemlock_grave", ItemLock.Plugin.RestoreAfterDeath).Sub("itemlock_white_new", ItemLock.Plugin.WhiteStacksTakeNew).Sub("itemlock_red_new", ItemLock.Plugin.RedStacksTakeNew)
                .Main("chestlock", ItemLock.Plugin.ChestsEnabled, () => ItemLock.Plugin.Blocked, "GC_ItemLock", visible: () => Gc.VPlusLoaded).Sub("chestlock_key", ItemLock.Plugin.ChestKey);
        }

        private void Start()
        {
            SacrificeGuard.Register();
            // A fresh Harmony object carrying the same ID as the one built in Awake.
            EpicLootGuard.Patch(new Harmony(GcMod.Guid));
        }

        private void Update()
        {
            if (Gc.IsHeadless)
            {
                return;
            }

            // ItemLock.Plugin.Update runs every frame, handed to Module.Guard together with the
            // label "Schlösser".
            Module.Guard("Schlösser", ItemLock.Plugin.Update);
        }
    }

    internal static class GcMod
    {
        public const string Id = "schloesser";
        public const string Guid = "sollavex.gc.schloesser";
        public const string Name = "GC_Schloesser";
        public const string Version = "1.6.0";
        public const int Stufe = 2;

        /// <summary>
        /// Builds a new GcModInfo on every read. Fremd repeats the ValheimPlus GUID of the soft
        /// dependency, and AlteConfig names the old config file whose settings TakeOverOldSettings
        /// picks up.
        /// </summary>
        public static GcModInfo Info
        {
            get
            {
                return new GcModInfo
                {
                    Id = Id,
                    Guid = Guid,
                    Name = Name,
                    Version = Version,
                    Stufe = Stufe,
                    Seite = GcSeite.Hof,
                    Braucht = Array.Empty<string>(),
                    Partner = Array.Empty<string>(),
                    Fremd = new[] { "org.bepinex.plugins.valheim_plus" },
                    AlteConfig = "sollavex.valheimplusplus.cfg",
                    Ausgleich = 0f
                };
            }
        }

        // Ein Patch, der an einer Spielfunktion scheitert (zum Beispiel nach einem Spielupdate), geht gesammelt ab statt das Mod zu stoppen.
        public static void PatchAll(Harmony harmony)
        {
            // Each type is processed separately, so one failing type leaves the types before and
            // after it patched.
            foreach (Type typ in PatchTypes)
            {
                try
                {
                    harmony.CreateClassProcessor(typ).Patch();
                }
                catch (Exception e)
                {
                    // Only the short name is stored, so the ItemLock and StackFix StackAllPatch
                    // types both appear as "StackAllPatch"; the log line carries the full name.
                    FailedPatches.Add(typ.Name);
                    BepInEx.Logging.Logger
                        .CreateLogSource(Name)
                        .LogError($"Patch {typ.FullName} nicht eingespielt, diese Funktion fehlt: {e}");
                }
            }
        }

        public static readonly System.Collections.Generic.List<string> FailedPatches = new System.Collections.Generic.List<string>();

        /// <summary>
        /// PatchAll applies exactly these classes in this order; a patch class missing from this
        /// array is not applied by PatchAll.
        /// </summary>
        public static readonly Type[] PatchTypes =
        {
            // GC.ValheimPlusPlus.ItemLock
            typeof(ChestLockRpcPatch), typeof(GraveRestorePatch), typeof(GridIconPatch), typeof(HoverPatch), typeof(MoveAllPatch), typeof(RedContextPatches), typeof(RedInventoryPatches), typeof(RightClickPatch), typeof(SelectPatch), typeof(StackAllPatch), typeof(StackMergePatches), typeof(TakeAllContext), typeof(TooltipPatch),
            // GC.ValheimPlusPlus.StackFix
            typeof(StackFix.StackAllPatch),
        };
    }
}
