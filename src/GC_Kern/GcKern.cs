using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GC.Shared
{
    /// <summary>
    /// GC_Kern: jedes GC-Mod meldet sich hier an. Der Kern hält den Hauptschalter, sagt jedem Modul,
    /// ob es auch auf dem Server läuft, und zeigt das gemeinsame Einstellungsmenü.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class GcKern : BaseUnityPlugin
    {
        public const string Guid = "sollavex.gc.kern";
        public const string Name = "GC_Kern";
        public const string Version = "1.6.0";

        /// <summary>RPC beim Verbinden: der Server nennt dem Client die Ids seiner Module.</summary>
        internal const string RpcModules = "GC_Kern_Module";

        internal static ManualLogSource Log = null!;
        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<KeyboardShortcut> MenuKey = null!;

        /// <summary>Alle angemeldeten Module, in der Reihenfolge der Anmeldung.</summary>
        internal static readonly List<GcModule> Modules = new List<GcModule>();

        /// <summary>Die Module, die der Server dieses Clients hat.</summary>
        internal static readonly HashSet<string> ServerModules = new HashSet<string>();

        private void Awake()
        {
            Log = Logger;
            Enabled = Gc.BindSynced(Config, "0 - Kern", "Enabled", true,
                "Hauptschalter: alle GC-Module an oder aus (wird vom Server vorgegeben).");
            MenuKey = Gc.Bind(Config, "0 - Kern", "MenuKey", new KeyboardShortcut(KeyCode.F7),
                "Diese Taste öffnet und schließt das Einstellungsmenü der GC-Mods.");
            new Harmony(Guid).CreateClassProcessor(typeof(ConnectionPatch)).Patch();
        }

        private void Update()
        {
            if (!Gc.IsHeadless) GcMenu.Update();
        }

        /// <summary>Meldet ein Mod an; sein Modul sagt ihm, ob es laufen darf.</summary>
        public static GcModule Register(BaseUnityPlugin plugin, ManualLogSource log, GcModInfo info)
        {
            var module = new GcModule(plugin, log, info);
            Modules.Add(module);
            Log.LogInfo($"{info.Name} {info.Version} angemeldet (Stufe {info.Stufe}).");
            return module;
        }

        // Der Server schickt jedem neuen Client seine Modul-Ids, der Client merkt sie sich.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        private static class ConnectionPatch
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer())
                {
                    peer.m_rpc.Invoke(RpcModules, string.Join(",", Modules.Select(m => m.Info.Id)));
                    return;
                }
                ServerModules.Clear();
                peer.m_rpc.Register<string>(RpcModules, (rpc, ids) =>
                {
                    ServerModules.Clear();
                    ServerModules.UnionWith(Gc.ParseList(ids));
                    Log.LogInfo($"Der Server hat die Module: {ids}");
                });
            }
        }
    }
}
