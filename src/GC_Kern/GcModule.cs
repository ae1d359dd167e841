using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace GC.Shared
{
    /// <summary>Wo ein Mod im Spiel wirkt.</summary>
    public enum GcSeite { Beide, Naehrung, Hof }

    /// <summary>Selbstbeschreibung eines Mods für den Kern.</summary>
    public class GcModInfo
    {
        public string Id { get; set; } = "";
        public string Guid { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public int Stufe { get; set; }
        public GcSeite Seite { get; set; }
        public string[] Braucht { get; set; } = Array.Empty<string>();
        public string[] Partner { get; set; } = Array.Empty<string>();
        public string[] Fremd { get; set; } = Array.Empty<string>();
        public string AlteConfig { get; set; } = "";
        public float Ausgleich { get; set; }
    }

    /// <summary>Ein angemeldetes Mod: Schalter, Server-Frage, abgesicherte Ausführung, Menü und alte Einstellungen.</summary>
    public class GcModule
    {
        public GcModInfo Info { get; }
        internal readonly BaseUnityPlugin Plugin;
        internal readonly ManualLogSource Log;
        internal readonly List<GcMenuGroup> Groups = new List<GcMenuGroup>();
        private readonly HashSet<string> reported = new HashSet<string>();
        private readonly bool firstStart;
        private bool takenOver;

        internal GcModule(BaseUnityPlugin plugin, ManualLogSource log, GcModInfo info)
        {
            Plugin = plugin;
            Log = log;
            Info = info;
            // Noch keine eigene Datei: das Mod startet zum ersten Mal.
            firstStart = !File.Exists(plugin.Config.ConfigFilePath);
            IsOn = () => Allowed;
        }

        /// <summary>Der Hauptschalter des Kerns.</summary>
        public bool Allowed => GcKern.Enabled.Value;

        /// <summary>Läuft dieses Modul auch auf dem Server: auf dem Server und allein immer, als Client erst, wenn der Server es genannt hat.</summary>
        public bool OnServer => ZNet.instance == null || ZNet.instance.IsServer() || GcKern.ServerModules.Contains(Info.Id);

        /// <summary>Der Zustand des Moduls im Menü.</summary>
        public Func<bool> IsOn { get; set; }

        /// <summary>Führt die Aktion aus; eine Ausnahme wird je Stelle einmal gemeldet, der Frame läuft weiter.</summary>
        public void Guard(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                if (reported.Add(what)) Log.LogError($"{what}: {e}");
            }
        }

        /// <summary>
        /// Beim ersten Start übernimmt das Modul einmal die Werte der alten Datei (Info.AlteConfig im Config-Ordner),
        /// deren Abschnitt und Schlüssel es selbst hat, und speichert sie.
        /// </summary>
        public void TakeOverOldSettings()
        {
            if (takenOver || !firstStart || string.IsNullOrEmpty(Info.AlteConfig)) return;
            takenOver = true;
            string path = Path.Combine(Paths.ConfigPath, Info.AlteConfig);
            if (!File.Exists(path)) return;
            ConfigFile config = Plugin.Config;
            int count = 0;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                var key = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                if (!config.ContainsKey(key)) continue;
                config[key].SetSerializedValue(line.Substring(eq + 1).Trim());
                count++;
            }
            config.Save();
            Log.LogInfo($"{count} Einstellungen aus {Info.AlteConfig} übernommen.");
        }

        /// <summary>Eine Gruppe von Zeilen im Menü des Kerns; die Beschriftung kommt aus der Funktion.</summary>
        public GcMenuGroup MenuGroup(Func<string, string> label)
        {
            var group = new GcMenuGroup(label);
            Groups.Add(group);
            return group;
        }
    }
}
