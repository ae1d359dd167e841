using HarmonyLib;
using GC.Shared;

namespace GC.ValheimPlusPlus.TreeRegrow {
    using BepInEx;
    using System;
    using System.Text;
    using UnityEngine;

    // Hängt am Stumpf-Prefab. Merkt sich beim ersten Erzeugen, welcher Baum da fällt, und baut
    // nach der Zeit statt dem Stumpf wieder einen Baum.
    public class RegrowStub : MonoBehaviour, Hoverable {
        private ZNetView? nview;

        private string? felledTree;  // der Baum, den dieser Spawn fällt
        private float hoverCheckUntil;
        private bool hoverBlocked;


        private static int pieceMask;

        /// <summary>
        /// Awake runs before Start, so the tree noted here is ready when Start writes it to the
        /// ZDO. A stump that spawns more than 1 unit from the pending position keeps felledTree
        /// null.
        /// </summary>
        private void Awake() {
            // Entsteht der Stumpf gerade dort, wo ein Baum fällt, merkt er sich diesen Baum.
            if (Plugin.PendingTree != null && Vector3.Distance(Plugin.PendingPosition, transform.position) < 1f) {
                felledTree = Plugin.PendingTree;
            }
        }
        private void Start() {
            nview = GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;

            // Only the owner writes the key. On other peers felledTree stays local, and Check
            // reads the ZDO instead.
            if (felledTree != null && nview.IsOwner()) {
                nview.GetZDO().Set(Plugin.TreeKey, felledTree);
            }
            // The random first delay of 3 to 10 seconds spreads out the checks of many stumps.
            // After that, each stump checks every 15 seconds.
            InvokeRepeating(nameof(Check), UnityEngine.Random.Range(3f, 10f), 15f);
        }

        /// <summary>
        /// Game time in ticks, or 0 while no ZNet exists.
        /// </summary>
        private long Now => ZNet.instance == null ? 0 : ZNet.instance.GetTime().Ticks;

        private void Check() {
            if (!Plugin.On || nview == null || !nview.IsValid() || !nview.IsOwner() || ZNet.instance == null) return;

            ZDO zdo = nview.GetZDO();
            string tree = zdo.GetString(Plugin.TreeKey, "");
            if (string.IsNullOrEmpty(tree)) return;                 // kein gefällter Baum, nichts zu tun

            // A stored 0 means no time has been drawn yet, so the first due check only schedules
            // and never regrows.
            long at = zdo.GetLong(Plugin.TimeKey, 0);
            if (at == 0) {                                          // noch keine Zeit: beim ersten Mal eine ziehen
                // Example: 600 regrow seconds give Now + 6,000,000,000 ticks.
                zdo.Set(Plugin.TimeKey, Now + (long)(Plugin.RegrowSeconds(tree) * TimeSpan.TicksPerSecond));
                return;
            }
            if (Now < at) return;                                  // noch nicht soweit

            if (Blocked()) {                                      // Platz zuerst räumen: sonst klemmt der neue Baum im Objekt
                zdo.Set(Plugin.TimeKey, Now + 10 * TimeSpan.TicksPerMinute);     // in zehn Minuten nochmal versuchen
                return;
            }
            Regrow(zdo);
        }

        // Ein Spielerbauteil im Weg? Dann hat der neue Baum dort nichts verloren.
        private bool Blocked() {
            // 0 doubles as "not yet computed", so the mask is looked up once and shared by all
            // stumps.
            if (pieceMask == 0) {
                pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "vehicle");
            }
            // The sphere has radius 1.2 and is centred 1 unit above the stump. Trigger colliders
            // do not count.
            foreach (Collider c in Physics.OverlapSphere(transform.position + Vector3.up, 1.2f, pieceMask, QueryTriggerInteraction.Ignore)) {
                Piece? piece = c.GetComponentInParent<Piece>();
                // Colliders in the mask that belong to no player-placed piece do not block.
                if (piece != null && piece.IsPlacedByPlayer()) return true;
            }
            return false;
        }

        private void Regrow(ZDO zdo) {
            // The name is read from the ZDO, not from felledTree, because felledTree is only set
            // on the peer that saw the tree fall.
            string treePrefab = zdo.GetString(Plugin.TreeKey, "");
            GameObject? prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(treePrefab) : null;
            if (prefab == null) {
                Plugin.Log.LogWarning($"Kein Baum für Stumpf {Utils.GetPrefabName(gameObject)} gefunden, Nachwachsen übersprungen.");
                zdo.Set(Plugin.TimeKey, Now + TimeSpan.TicksPerHour);        // in einer Stunde wieder versuchen, statt jeden Check zu loggen
                return;
            }

            Vector3 position = transform.position;
            Quaternion rotation = transform.rotation;
            Vector3 localScale = transform.localScale;              // der neue Baum übernimmt die Größe des Stumpfs

            // Position, rotation and scale are read beforehand, so the new tree does not depend on
            // the stump after Destroy.
            ZNetScene.instance.Destroy(gameObject);

            GameObject tree = UnityEngine.Object.Instantiate(prefab, position, rotation);
            ZNetView nv = tree.GetComponent<ZNetView>();
            if (nv != null) nv.SetLocalScale(localScale);

            // Das Wachsen des Baums zeigen.
            TreeBase treeBase = tree.GetComponent<TreeBase>();
            if (treeBase != null) treeBase.Grow();
        }

        // Der Text beim Anschauen: die Restzeit bis zum Nachwachsen.
        public string GetHoverText() {
            if (!Plugin.On || !Plugin.HoverOn || nview == null || !nview.IsValid() || ZNet.instance == null) return "";
            string tree = nview.GetZDO().GetString(Plugin.TreeKey, "");
            if (string.IsNullOrEmpty(tree)) return "";                       // nicht vom Spieler gefällt
            long at = nview.GetZDO().GetLong(Plugin.TimeKey, 0);
            if (at == 0) return GcLoc.Get("gctr_hover_pending");             // Zeit wird beim ersten Check gezogen
            // Blocked runs a physics query, so its result is cached for one second of hovering.
            if (Time.time >= hoverCheckUntil) {                             // höchstens einmal pro Sekunde
                hoverCheckUntil = Time.time + 1f;
                hoverBlocked = Blocked();
            }
            if (hoverBlocked) return GcLoc.Get("gctr_hover_blocked");
            long remaining = at - Now;
            if (remaining <= 0) return GcLoc.Get("gctr_hover_soon");
            // Rounded up: 12,345,678,901 ticks are 1234.57 s, shown as 1235 s = "00:20:35". Hours
            // are not wrapped, so 100 hours show as "100".
            long seconds = (long)Math.Ceiling((double)remaining / TimeSpan.TicksPerSecond);
            string time = $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}";
            return GcLoc.Get("gctr_hover_time", time);
        }

        // Immer derselbe Name.
        public string GetHoverName() => GcLoc.Get("gctr_name");

        public float GetHoverOffset() => 0f;
    }

}
