using System;
using System.Collections.Generic;
using System.Linq;
using GC.Shared;
using UnityEngine;

namespace GC.ValheimPlusPlus.LinkedChests
{
    /// <summary>
    /// Welche Kisten zusammengehören.
    ///
    /// Verbundene Kisten tragen die Nummer ihrer Hauptkiste im ZDO, die Hauptkiste verweist
    /// nicht zurück. Gesetzt wird die Referenz an der Kiste, die der Spieler gerade anfasst.
    /// </summary>
    internal static class Links
    {
        /// <summary>Bekannte Kisten in dieser Welt.</summary>
        private static readonly HashSet<Container> Known = new HashSet<Container>();

        /// <summary>Gruppen nach Nummer der Hauptkiste.</summary>
        private static readonly Dictionary<string, List<Container>> ByRoot = new Dictionary<string, List<Container>>();
        /// <summary>
        /// -1 marks the deadline as already passed, forcing a rebuild on the next access.
        /// </summary>
        private static float indexUntil = -1f;
        private static float retrackUntil = -1f;

        private const float IndexLifetime = 0.5f;

        /// <summary>RPC der Verbindungsinformation, Name so wie er im Netzwerk erscheint.</summary>
        internal const string RpcSetMaster = "GC_LinkMaster";

        /// <summary>RPC-Empfang: nur der Besitzer schreibt die Verbindung ins ZDO.</summary>
        internal static void OnSetMaster(ZNetView view, string masterId)
        {
            // Only the owner writes the ZDO; the RPC is ignored on other peers.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set("gc_link_master_uid", masterId);
                Invalidate();
            }
        }

        /// <summary>Anmelden beim Aufwecken einer Kiste.</summary>
        public static void Register(Container c)
        {
            GcIds.Track(c, c.m_nview);
            Known.Add(c);
            Invalidate();
        }

        /// <summary>Abmelden wenn eine Kiste zerstört wird.</summary>
        public static void Forget(Container c)
        {
            Known.Remove(c);
            GcIds.Untrack(c);
            Invalidate();
        }

        /// <summary>Beim nächsten Zugriff neu lesen statt 0,5 s Lebenszeit auszusitzen.</summary>
        public static void Invalidate() => indexUntil = -1f;

        /// <summary>Nummer zur Instanz suchen, erst die gemerkte Liste, dann einmal Nachmessen.</summary>
        public static Container? Find(string id)
        {
            var c = GcIds.Find(id);
            // A miss retracks at most once every 0.5 s, so repeated lookups of an absent id do not
            // rescan Known each call.
            if (c != null || string.IsNullOrEmpty(id) || Time.unscaledTime < retrackUntil)
            {
                return c;
            }
            retrackUntil = Time.unscaledTime + IndexLifetime;
            // Zerstörte Instanzen entfernen, die übrigen neu anmelden.
            Known.RemoveWhere(k => k == null);
            foreach (var c2 in Known)
            {
                GcIds.Track(c2, c2.m_nview);
            }
            return GcIds.Find(id);
        }

        /// <summary>Gruppenliste je Hauptkiste, höchstens alle 0,5 s neu gebaut.</summary>
        private static Dictionary<string, List<Container>> Index()
        {
            if (Time.unscaledTime < indexUntil)
            {
                return ByRoot;
            }
            indexUntil = Time.unscaledTime + IndexLifetime;
            ByRoot.Clear();
            // Destroyed Unity objects compare equal to null, so this drops them before grouping.
            Known.RemoveWhere(k => k == null);
            foreach (var g in Known.Where(k => k.m_nview != null && k.m_nview.IsValid()).GroupBy(MasterId))
            {
                // Unlinked chests share the empty key and are left out; masters get added by Group
                // instead.
                if (g.Key.Length > 0)
                {
                    // Ordinal ordering by own id keeps member order the same on every machine and
                    // culture.
                    ByRoot[g.Key] = g.OrderBy(OwnId, StringComparer.Ordinal).ToList();
                }
            }
            return ByRoot;
        }

        /// <summary>Identität dieser Kiste.</summary>
        public static string OwnId(Container c) => GcIds.Read(c.m_nview);

        /// <summary>Nummer der Hauptkiste, leer wenn sie fehlt oder die Instanz nicht mehr lebt.</summary>
        public static string MasterId(Container c) =>
            c != null && c.m_nview != null && c.m_nview.IsValid()
                ? c.m_nview.GetZDO().GetString("gc_link_master_uid", "")
                : "";

        /// <summary>Hat die Kiste eine Verbindung.</summary>
        public static bool HasLink(Container c) => MasterId(c).Length > 0;

        /// <summary>Stamm der Gruppe. Das ist stabil welche Kiste man auch gerade anfasst.</summary>
        private static string RootId(Container c)
        {
            var linked = MasterId(c);
            // A linked chest yields its master's id and the master yields its own, so every member
            // resolves to the same key.
            return linked.Length > 0 ? linked : OwnId(c);
        }

        /// <summary>Ist diese Kiste Hauptkiste einer anderen.</summary>
        public static bool IsMaster(Container c)
        {
            var id = OwnId(c);
            // Scans Known directly rather than the cached index, so the result is current on each
            // call.
            return id.Length > 0 && Known.Any(k => k != null && k != c && MasterId(k) == id);
        }

        /// <summary>
        /// Alle Kisten der Gruppe, Hauptkiste zuerst. Mit fresh wird der Index vorher neu aufgebaut.
        /// </summary>
        public static List<Container> Group(Container c, bool fresh = false)
        {
            var result = new List<Container> { c };
            if (!Plugin.On || c == null || !GcWard.IsPlayerChest(c))
            {
                return result; // aus oder keine Spielerkiste
            }
            string root = RootId(c);
            if (root.Length == 0)
            {
                return result;
            }
            if (fresh)
            {
                Invalidate();
            }

            // Nur noch gültige Kisten übernehmen.
            var others = new List<Container>();
            if (Index().TryGetValue(root, out var all))
            {
                foreach (var k in all)
                {
                    if (k != null && k.m_nview != null && k.m_nview.IsValid())
                    {
                        others.Add(k);
                    }
                }
            }
            var master = Find(root);
            // The master stores no master id of its own, so it is never in its own ByRoot entry
            // and is put at the front here.
            if (master != null && !others.Contains(master))
            {
                others.Insert(0, master);
            }
            // Returns the group only when it has a second member and still holds c; otherwise the
            // caller gets just itself.
            return others.Count > 1 && others.Contains(c) ? others : result;
        }

        /// <summary>Kiste an eine gewählte Hauptkiste hängen.</summary>
        public static bool Link(Container proxy, Container master)
        {
            var masterId = GcIds.Ensure(master, master.m_nview);
            var view = proxy.m_nview;
            // A chest in use is never relinked, and both ids must exist before the RPC is sent.
            if (masterId == null || GcIds.InUse(view) || GcIds.Ensure(proxy, view) == null)
            {
                Gc.Center(GcLoc.Get("gclc_busy")); // belegte Kiste nicht umhängen
                return false;
            }
            SetMaster(view, masterId);
            return true;
        }

        /// <summary>Verbindung der Kiste lösen.</summary>
        public static bool Unlink(Container proxy)
        {
            var view = proxy.m_nview;
            if (view == null || !view.IsValid() || GcIds.InUse(view) || proxy.m_inUse)
            {
                Gc.Center(GcLoc.Get("gclc_busy"));
                return false;
            }
            // An empty master id means no link, matching HasLink.
            SetMaster(view, "");
            return true;
        }

        private static void SetMaster(ZNetView view, string masterId)
        {
            // Schreiben übernimmt der Besitzer über das RPC.
            if (!view.GetZDO().HasOwner())
            {
                // Claiming ownership when there is none gives the RPC an owner to write the value.
                view.ClaimOwnership();
            }
            view.InvokeRPC(RpcSetMaster, masterId);
            // Clears the local cache at once; the owner also invalidates on receipt.
            Invalidate();
        }
    }
}
