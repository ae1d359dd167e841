// Stand-in für Jotunn, die Modding-Bibliothek (Jotunn, .Utils, .Managers, .Configs): das Plugin selbst,
// die Netzwerk-Kompatibilitätsangabe, die Leinwand für eigene Fenster, das Sperren der Spielereingabe und das
// Admin-Attribut für Einstellungen.
using System;
using BepInEx;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, OnlySyncWhenInstalled, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod, VersionCheckOnly }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }
}

namespace Jotunn.Configs
{
    /// <summary>Markiert eine Einstellung; IsAdminOnly = der Server gibt sie vor.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f);

        /// <summary>Die Leinwand vor Valheims GUI für eigene Fenster; Jotunn baut sie mit der Szene, hier beim ersten Zugriff.</summary>
        public static GameObject CustomGUIFront => front != null ? front : front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
        private static GameObject front;

        /// <summary>Wie viele Fenster die Eingabe gerade sperren.</summary>
        public static int InputBlocks { get; private set; }
        public static bool IsInputBlocked => InputBlocks > 0;

        public static void BlockInput(bool block) => InputBlocks = Math.Max(0, InputBlocks + (block ? 1 : -1));
    }
}
