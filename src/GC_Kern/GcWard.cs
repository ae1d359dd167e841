using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GC.Shared
{
    /// <summary>Kisten und Schutzzonen.</summary>
    public static class GcWard
    {
        /// <summary>Eine lebende, von einem Spieler gebaute Kiste (kein Grabstein).</summary>
        public static bool IsPlayerChest(Container? container)
        {
            if (container == null || container.m_nview == null || !container.m_nview.IsValid()) return false;
            if (container.GetComponent<TombStone>() != null) return false;
            Piece piece = container.GetComponent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }

        /// <summary>Dieselben aktiven Schutzzonen decken beide Punkte.</summary>
        public static bool SameWards(Vector3 a, Vector3 b) => Wards(a).SetEquals(Wards(b));

        private static HashSet<PrivateArea> Wards(Vector3 point)
            => new HashSet<PrivateArea>(PrivateArea.m_allAreas.Where(w => w != null && w.IsEnabled() && w.IsInside(point, 0f)));
    }

    /// <summary>Die dauerhafte Nummer einer Kiste in ihrem ZDO und die lebenden Kisten dazu.</summary>
    public static class GcIds
    {
        private const string Key = "gc_uid";
        private static readonly Dictionary<string, Container> Live = new Dictionary<string, Container>();

        public static string Read(ZNetView? view) => view != null && view.IsValid() ? view.GetZDO().GetString(Key, "") : "";

        /// <summary>Die Nummer, neu vergeben vom Besitzer (eine freie Kiste wird übernommen); null, solange ein anderer sie benutzt.</summary>
        public static string? Ensure(Container chest, ZNetView view)
        {
            if (view == null || !view.IsValid() || InUse(view)) return null;
            string id = Read(view);
            if (id.Length == 0)
            {
                view.ClaimOwnership();
                id = System.Guid.NewGuid().ToString("N");
                view.GetZDO().Set(Key, id);
            }
            Track(chest, view);
            return id;
        }

        public static void Track(Container chest, ZNetView view)
        {
            string id = Read(view);
            if (id.Length > 0) Live[id] = chest;
        }

        public static void Untrack(Container chest)
        {
            foreach (string id in Live.Where(pair => ReferenceEquals(pair.Value, chest)).Select(pair => pair.Key).ToList()) Live.Remove(id);
        }

        public static Container? Find(string id)
            => !string.IsNullOrEmpty(id) && Live.TryGetValue(id, out Container chest) && chest != null && Read(chest.m_nview) == id ? chest : null;

        /// <summary>Ein anderer Spieler hat die Kiste offen.</summary>
        public static bool InUse(ZNetView? view)
            => view != null && view.IsValid() && !view.IsOwner() && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    }
}
