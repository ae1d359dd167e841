using System.Collections.Generic;
using System.Linq;
using GC.Shared;
using UnityEngine;
using Gc = GC.Shared.Gc;

namespace GC.ValheimPlusPlus.StationStorage
{
    /// <summary>
    /// Hebt zugewiesene Kisten farblich hervor: rot für Ausgang, grün für Eingang, blau wo beides zusammenfällt.
    /// </summary>
    internal static class Highlighter
    {
        private static readonly Dictionary<GameObject, Color> Active = new Dictionary<GameObject, Color>();
        private static float nextRefresh;

        /// <summary>Zwischenspeicher der Truhenfarben für einen Anschluss, eine halbe Sekunde gültig.</summary>
        private static Station cachedFor;
        private static float cachedUntil;

        public static readonly Color Hover = new Color(1f, 0.9f, 0.2f);
        public static readonly Color Input = new Color(0.30f, 1f, 0.35f);
        public static readonly Color Output = new Color(1f, 0.30f, 0.25f);
        public static readonly Color Both = new Color(0.35f, 0.60f, 1f);
        public static readonly Color Station = new Color(1f, 0.55f, 0.15f);

        public static Color For(bool input, bool output) => input && output ? Both : output ? Output : Input;

        /// <summary>Malt die gewünschten Farben; nimmt nur weg, was nicht mehr gehört.</summary>
        public static void Apply(Dictionary<GameObject, Color> wanted)
        {
            // Alle halbe Sekunde wird alles neu gemalt, dazwischen nur, was sich geändert hat.
            bool refresh = Time.time >= nextRefresh;
            // The repaint timer uses Time.time, while the colour cache uses Time.unscaledTime.
            if (refresh) nextRefresh = Time.time + 0.5f;

            // A copy is iterated because entries are removed from Active inside the loop.
            foreach (GameObject target in Active.Keys.ToList())
            {
                // Destroyed objects are only forgotten; there is nothing left to reset.
                if (target == null) { Active.Remove(target); continue; }
                if (wanted.ContainsKey(target)) continue;
                Gc.ResetHighlight(target);
                Active.Remove(target);
            }
            foreach (KeyValuePair<GameObject, Color> entry in wanted)
            {
                if (entry.Key == null) continue;
                // Between refreshes only new or recoloured objects are painted again; every 0.5 s
                // all wanted objects are repainted.
                if (!refresh && Active.TryGetValue(entry.Key, out Color current) && current == entry.Value) continue;
                Gc.Highlight(entry.Key, entry.Value);
                Active[entry.Key] = entry.Value;
            }
        }

        /// <summary>
        /// An empty wish list resets every highlighted object.
        /// </summary>
        public static void Clear() => Apply(new Dictionary<GameObject, Color>());

        /// <summary>Wie <see cref="Assigned"/>, eine halbe Sekunde lang zwischengespeichert.</summary>
        public static Dictionary<GameObject, Color> AssignedCached(Station station)
        {
            // The station must not be null, since Equals is called on it.
            if (!station.Equals(cachedFor) || Time.unscaledTime >= cachedUntil)
            {
                cachedFor = station;
                cachedUntil = Time.unscaledTime + 0.5f;
                cached = Assigned(station);
            }
            // The same dictionary is returned while it is cached; callers must copy it before
            // changing it, as ChestPicker does.
            return cached;
        }

        private static Dictionary<GameObject, Color> cached = new Dictionary<GameObject, Color>();

        /// <summary>Verwirft den Zwischenspeicher, etwa nach geänderter Zuteilung.</summary>
        public static void Invalidate() => cachedUntil = -1f;

        /// <summary>Die Truhenfarben zu einem Anschluss.</summary>
        public static Dictionary<GameObject, Color> Assigned(Station station)
        {
            var inputs = new HashSet<Container>();
            foreach (string key in Plugin.InputKeys(station)) inputs.UnionWith(Plugin.Resolve(station, Plugin.Assigned(station, key)));
            var outputs = new HashSet<Container>(Plugin.Resolve(station, Plugin.Assigned(station, Plugin.OutputKey)));

            var highlighted = new Dictionary<GameObject, Color>();
            foreach (Container chest in inputs.Union(outputs))
            {
                if (chest == null) continue;
                // Every chest here is in inputs or outputs, so For never gets false for both.
                highlighted[chest.gameObject] = For(inputs.Contains(chest), outputs.Contains(chest));
            }
            return highlighted;
        }
    }
}
