using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using GC.Shared;

namespace GC.ValheimPlusPlus.LinkedChests
{
/// <summary>
/// Opening one chest of a link group shows one inventory window with the summed size of every group member.
///
/// While the window is open, the virtual inventory is the single source of truth for the group. After any
/// user action it is split back into the real inventories, and each real inventory records the hash of
/// its content. At regular intervals every real inventory is compared to the hash we last wrote or
/// applied. A mismatch means that content arrived from outside this view, and the view is rebuilt at the
/// next safe moment.
///
/// Every partner chest is asked for through the public RPC_RequestOpen. An answer is accepted as late as
/// LateAnswerWindow seconds after it was asked for.
/// </summary>
internal static class LinkedView
{
    /// <summary>
    /// One chest taking part in the view. Offset and Capacity map its slots onto a contiguous block
    /// of virtual slot indices.
    /// </summary>
    private sealed class Member
    {
        public Container Chest;
        public Inventory Real;            // the vanilla inventory belonging to this chest
        public int Order;                 // position in the group walk, NOT membership order
        public int Width = 1;            // columns of the real inventory
        public int Offset;                // first slot index in the virtual inventory
        public int Capacity;              // slots of the real inventory
        public int Synced;                // signature after our last write or apply
        public Dictionary<int, ItemDrop.ItemData> Base; // copies of the real content at Synced, by local slot
        public bool InView;               // false until the member took part of a rebuild
    }

    /// <summary>
    /// An item with its slot index local to one member, computed as y * member width + x.
    /// </summary>
    private readonly struct Slot
    {
        public readonly int Local;
        public readonly ItemDrop.ItemData Item;
        public Slot(int local, ItemDrop.ItemData item) { Local = local; Item = item; }
    }

    internal static Container Shown;
    internal static Inventory Virtual;

    // Every group chest in walk order. The remembered order decides the window layout.
    private static readonly List<Container> GroupOrder = new List<Container>();
    private static readonly List<Member> Members = new List<Member>();
    // Chests whose open request is still outstanding for THIS view.
    private static readonly HashSet<Container> Pending = new HashSet<Container>();
    // Chests the server granted the flag to, waiting until this client owns them.
    private static readonly HashSet<Container> Granted = new HashSet<Container>();
    // Everything asked, successful or not, with the time it was asked.
    private static readonly Dictionary<Container, float> Recent = new Dictionary<Container, float>();
    private const float LateAnswerWindow = 30f;   // a late answer is honoured at most this long after asking
    // Items that fit none of the real inventories. Collected during a split and dropped afterwards.
    private static readonly List<ItemDrop.ItemData> Homeless = new List<ItemDrop.ItemData>();
    private static int width = 1;                     // virtual grid width - never below any real one
    private static int total;                         // virtual slot count
    private static float startedAt;
    private static bool applying;      // true while WE write the virtual inventory
    private static bool rebuildWanted;
    private static bool built;
    private static bool reportedBusy;
    private static int batchDepth;     // drag&drop moves many items in several step events - one pass at the end
    private static bool batchDirty;    // a change arrived while batching
    private static float nextOutsideCheck;
    private const float OutsideCheckInterval = 0.5f; // seconds between checks for change from outside

    /// <summary>
    /// Stays false between Begin and the first Rebuild, so routing and the outside probe ignore a
    /// view that has no content yet.
    /// </summary>
    public static bool Active { get { return Shown != null && Virtual != null && built; } }

    // ---------------------------------------------------------------- routing

    /// <summary>True when this inventory is a group view.</summary>
    public static bool IsVirtual(Inventory inventory)
    {
        return inventory != null && Virtual != null && ReferenceEquals(inventory, Virtual);
    }

    /// <summary>The real inventory of a chest that is part of the open view, or null when there is none.</summary>
    public static Inventory RealOf(Container c)
    {
        foreach (var m in Members)
            if (m.InView && m.Chest == c) return m.Real;
        return null;
    }

    /// <summary>
    /// The chest the player sees for this interaction, or the chest itself. For every chest that is part of
    /// the open view it is the shown one.
    /// </summary>
    public static Container Canonical(Container c)
    {
        if (!Active) return c;
        // Non-members and chests not yet acquired keep their own identity.
        return RealOf(c) != null ? Shown : c;
    }

    /// <summary>
    /// Maps an ordered list of containers to their canonical form, dropping null, unusable and duplicate
    /// group entries.
    /// </summary>
    public static void CanonicalizeList(ref List<Container> list)
    {
        if (list == null || list.Count == 0) return;
        // This may close the view; Canonical then returns every chest unchanged.
        EnsureHealthy();
        var locked = ViewLocked();
        var result = new List<Container>(list.Count);
        var seen = new HashSet<Container>();
        var seenInventories = new HashSet<Inventory>();
        foreach (var c in list)
        {
            if (c == null || !Usable(c)) continue;
            var canonical = Canonical(c);
            // Every member maps to Shown, so a locked view drops the whole group from the list.
            if (locked && canonical == Shown) continue;
            var inventory = canonical.GetInventory();
            // Two link nodes that share the same inventory are one storage.
            if (inventory != null && seen.Add(canonical) && seenInventories.Add(inventory)) result.Add(canonical);
        }
        list = result;
    }

    /// <summary>Physically usable: present, valid and not in use by someone else.</summary>
    public static bool Usable(Container c)
    {
        var view = c.m_nview;
        if (view == null || !view.IsValid() || c.m_lastRevision == uint.MaxValue) return false;
        // The owner may always use it; anyone else only while the in-use flag is not 1.
        return view.IsOwner() || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 1;
    }

    /// <summary>True when a member of the open window is auto-locked.</summary>
    public static bool ViewLocked()
    {
        if (!Active) return false;
        foreach (var m in Members)
            if (m.InView && Gc.IsAutoLocked(m.Chest)) return true;
        return false;
    }

    /// <summary>True when this chest is the shown one and the view is locked.</summary>
    public static bool LockedView(Container c) { return Active && c == Shown && ViewLocked(); }

    // --------------------------------------------------------- open / close

    private static readonly List<Container> NoContainers = new List<Container>();

    /// <summary>
    /// A member slipped out of our control -> close cleanly. Returns false when it did.
    /// Writing through the stale reference would spring ownership back.
    /// </summary>
    public static bool EnsureHealthy()
    {
        if (Shown == null) return true;
        foreach (var m in Members)
            if (m.Chest == null || m.Chest.m_nview == null || !m.Chest.m_nview.IsValid() || !m.Chest.m_nview.IsOwner())
            {
                Gc.Center(GcLoc.Get("gclc_view_lost"));
                Close();
                return false;
            }
        return true;
    }

    private static void Close()
    {
        var gui = InventoryGui.instance;
        // End runs whether or not the GUI still shows our chest. CloseContainer's postfix calls
        // End again, which returns at once because the state is already cleared.
        if (gui != null && Shown != null && gui.m_currentContainer == Shown) gui.CloseContainer();
        End();
    }

    /// <summary>
    /// A chest of the open group is going away. Close cleanly - never write through the stale reference.
    /// </summary>
    public static void Release(Container c)
    {
        if (Shown == null) return;
        // Any stage counts: asked, granted or already a member.
        if (c == Shown || Pending.Contains(c) || Granted.Contains(c) || Members.Any(m => m.Chest == c))
            Close();
    }

    /// <summary>A genuine click on a chest starts only that chest, even if an older answer arrives late.</summary>
    public static void UserRequested(Container c) { Recent.Remove(c); }

    /// <summary>
    /// Moving stacks through drag&amp;drop fires one change event per internal step. Inside such a move all
    /// changes collapse into a single pass at the end.
    /// </summary>
    public static void BeginBatch() { batchDepth++; }
    public static void EndBatch()
    {
        // An EndBatch without a matching Begin is ignored. Only the outermost one distributes, and
        // only if a change arrived in between.
        if (batchDepth == 0 || --batchDepth > 0 || !batchDirty) return;
        batchDirty = false;
        if (Active) Distribute();
    }

    public static void Begin(Container shown)
    {
        // Clears any previous view first, so no state carries over into the new group.
        End();
        var others = Links.Group(shown, true);
        // The group list includes the shown chest itself. Fewer than two chests means no view, and
        // the state stays cleared.
        if (others.Count < 2 || Game.instance == null) return;

        Shown = shown;
        GroupOrder.AddRange(others);

        // 1x1 is a placeholder; Rebuild sets the real size.
        var virtualInventory = new Inventory(shown.m_name, shown.m_bkg, 1, 1);
        // The handler captures this instance, so a late event from an older virtual inventory
        // fails the ReferenceEquals test in OnVirtualChanged.
        virtualInventory.m_onChanged += () => OnVirtualChanged(virtualInventory);
        Virtual = virtualInventory;

        var player = Game.instance.GetPlayerProfile().GetPlayerID();
        var openBlocked = false;
        // Entries that expired are dropped BEFORE any new request is registered.
        foreach (var stale in Recent.Where(r => r.Key == null || Time.time - r.Value > LateAnswerWindow).ToList()) Recent.Remove(stale.Key);
        foreach (var other in others)
        {
            if (other == shown || other.m_nview == null || !other.m_nview.IsValid()) continue;
            // Vanilla refuses to open a chest covered by another player's ward. Skipping keeps that protection.
            if (!PrivateArea.CheckAccess(other.transform.position, 0f, false, false)) { openBlocked = true; continue; }
            // Registered before the RPC is sent, so the answer is always matched against Pending.
            Pending.Add(other);
            Recent[other] = Time.time;
            // Ask through the Container's own RPC.
            other.m_nview.InvokeRPC("RPC_RequestOpen", player);
        }
        if (openBlocked) Gc.Center(GcLoc.Get("gclc_view_ward"));
        startedAt = Time.time;
        // Tick only acts on this once the shown chest itself is a member.
        rebuildWanted = true;
    }

    /// <summary>Answer for one chest of the open group (called from the RPC_OpenResponse prefix).</summary>
    public static bool HandleOpenResponse(Container c, bool granted)
    {
        if (Pending.Remove(c))
        {
            // Granted -> the view takes the chest over once we own it. Denied means someone else is busy
            // with it right now -> report it.
            Recent.Remove(c);
            if (granted) Granted.Add(c);
            else ReportBusy();
            // True makes the prefix skip vanilla's RPC_OpenResponse.
            return true;
        }
        // A late answer for a chest we already have. Otherwise an answer is swallowed only within the late
        // answer window after it was asked.
        if (Shown != null && c != Shown && (Granted.Contains(c) || Members.Any(m => m.Chest == c))) return true;
        if (Recent.TryGetValue(c, out var asked))
        {
            Recent.Remove(c);
            // After the window the answer goes to vanilla again.
            return Time.time - asked < LateAnswerWindow;
        }
        return false;
    }

    private static void ReportBusy()
    {
        if (reportedBusy) return;  // one notice per open, not one per member
        reportedBusy = true;
        Gc.Center(GcLoc.Get("gclc_view_busy"));
    }

    // ------------------------------------------------------------ maintenance

    /// <summary>Called every frame from the InventoryGui.Update postfix.</summary>
    public static void Tick()
    {
        if (Shown == null) return;
        var gui = InventoryGui.instance;
        // The GUI closing or switching to another container ends the view.
        if (gui == null || gui.m_currentContainer != Shown || Shown.m_nview == null || !Shown.m_nview.IsValid()) { End(); return; }

        // The shown chest joins without Load and without setting the in-use flag here.
        if (Shown.m_nview.IsOwner()) Acquire(Shown, false);
        // Iterates over a copy because Granted shrinks inside the loop. The empty list avoids an
        // allocation on most frames.
        foreach (var other in Granted.Count > 0 ? Granted.ToList() : NoContainers)
        {
            if (other == null || other.m_nview == null || !other.m_nview.IsValid()) { Granted.Remove(other); continue; }
            if (other.m_nview.IsOwner()) { Granted.Remove(other); Acquire(other, true); }
        }

        // Outstanding requests are given up on after a while.
        if (Pending.Count > 0 && Time.time - startedAt > 4f) { Pending.Clear(); ReportBusy(); }
        // Granted flags that never became ours are given up on as well.
        if (Granted.Count > 0 && Time.time - startedAt > 10f) { Granted.Clear(); ReportBusy(); }

        // Runs after acquiring, so a member that lost ownership closes the view before anything is
        // written.
        if (!EnsureHealthy()) return;

        // Every member keeps its flag while it is shown. Change from outside is probed every
        // OutsideCheckInterval seconds only.
        var probeOutside = built && Time.unscaledTime >= nextOutsideCheck;
        if (probeOutside) nextOutsideCheck = Time.unscaledTime + OutsideCheckInterval;
        foreach (var member in Members)
        {
            // Partner flags are renewed every frame while the view lasts.
            if (member.Chest != Shown) member.Chest.SetInUse(true);
            if (probeOutside && member.InView && Signature(member.Real.m_inventory) != member.Synced) rebuildWanted = true;
        }

        // Rebuild on the next safe moment. Never while the player is holding or splitting an item.
        if (rebuildWanted && HasMember(Shown) && CanRebuild(gui)) { rebuildWanted = false; Rebuild(); }
    }

    private static bool HasMember(Container c)
    {
        foreach (var m in Members) if (m.Chest == c) return true;
        return false;
    }

    /// <summary>A chest we own joins the view. Partner chests are loaded and flagged as in use first.</summary>
    private static void Acquire(Container c, bool load)
    {
        // A chest already pointing at the virtual inventory must not join again, or its Real would
        // become the view itself.
        if (HasMember(c) || IsVirtual(c.m_inventory)) return;
        if (load)
        {
            c.Load();
            c.SetInUse(true);
        }
        // A chest missing from the walk gets order 0 instead of -1.
        Members.Add(new Member { Chest = c, Real = c.m_inventory, Order = Math.Max(0, GroupOrder.IndexOf(c)) });
        rebuildWanted = true;
    }

    private static bool CanRebuild(InventoryGui gui)
    {
        return gui.m_dragItem == null && gui.m_dragGo == null && (gui.m_splitDialog == null || !gui.m_splitDialog.IsActive);
    }

    // ------------------------------------------------------------ tear down

    public static void End()
    {
        // Idempotent: a second call after teardown does nothing.
        if (Shown == null && Members.Count == 0) return;
        var view = Virtual;
        var gui = InventoryGui.instance;
        if (gui != null && view != null)
        {
            // When the view is torn down without the GUI being closed, a held item or an open split dialog
            // would still point into the freed virtual inventory.
            if (gui.m_dragInventory == view) gui.SetupDragItem(null, null, 1);
            if (gui.m_splitInventory == view) gui.OnSplitCancel();
        }
        // Checked before the loop, because the loop changes nothing in the GUI.
        var openIsShown = gui != null && gui.m_currentContainer == Shown;
        foreach (var m in Members)
        {
            if (m.Chest == null) continue;
            // Hand the real inventories back FIRST.
            if (IsVirtual(m.Chest.m_inventory)) m.Chest.m_inventory = m.Real;
            // Only the chest that the window is actually showing keeps its open state.
            if (m.Chest == Shown && openIsShown) continue;
            // Release everything we took over.
            if (m.Chest.m_nview != null && m.Chest.m_nview.IsValid() && m.Chest.m_nview.IsOwner())
                m.Chest.SetInUse(false);
            else
                m.Chest.m_inUse = false;   // not ours any more - just drop the local flag
        }
        // Emptied only after every member has its real inventory back, so no chest keeps pointing
        // at the cleared content.
        if (view != null) view.m_inventory.Clear();
        DropHomeless();
        Members.Clear();
        GroupOrder.Clear();
        Pending.Clear();
        Granted.Clear();
        Shown = null;
        Virtual = null;
        built = false;
        rebuildWanted = false;
        reportedBusy = false;
        batchDepth = 0;
        batchDirty = false;
        total = 0;
        width = 1;
    }

    // ---------------------------------------------------------------- rebuild

    /// <summary>Merge all members into the virtual inventory (one pass, no distribute).</summary>
    private static void Rebuild()
    {
        var view = Virtual;
        // Offsets follow walk order. Example: members 5x4 and 8x4 get offsets 0 and 20, width 8
        // and total 52, which gives 7 rows with the last 4 slots dead.
        Members.Sort((a, b) => a.Order.CompareTo(b.Order));

        // Every member keeps its own slots. The width follows the WIDEST member.
        width = 1;
        total = 0;
        foreach (var m in Members)
        {
            var w = Math.Max(1, m.Real.GetWidth());
            var h = Math.Max(1, m.Real.GetHeight());
            m.Width = w;
            m.Offset = total;
            m.Capacity = w * h;
            total += m.Capacity;
            width = Math.Max(width, w);
        }
        view.m_width = width;
        // Ceiling division: 52 slots at width 8 gives 7 rows.
        view.m_height = Math.Max(1, (total + width - 1) / width);
        view.m_name = GcLoc.Get("gclc_view_title", Shown.m_name, Members.Count);

        view.m_inventory.Clear();
        foreach (var m in Members)
        {
            foreach (var item in m.Real.m_inventory)
            {
                var local = item.m_gridPos.y * m.Width + item.m_gridPos.x;
                // An item outside its own inventory must never be stacked on another member's slot.
                if (local < 0 || local >= m.Capacity || item.m_gridPos.x >= m.Width)
                {
                    Plugin.Log.LogWarning("Verbundene Kisten: " + item.m_shared.m_name + " liegt außerhalb der Kiste (" + item.m_gridPos.x + "," + item.m_gridPos.y + ").");
                    // Clamping can put two items on one local slot. Distribute re-homes the second
                    // one.
                    local = Math.Min(Math.Max(local, 0), m.Capacity - 1);
                }
                var index = m.Offset + local;
                // The view holds clones, so edits in the window never touch the real items
                // directly.
                var clone = item.Clone();
                // Example: local 7 in the 5-wide member at offset 0 is (2,1) there and (7,0) in
                // the 8-wide view.
                clone.m_gridPos = new Vector2i(index % width, index / width);
                view.m_inventory.Add(clone);
            }
            // A member is switched to the virtual inventory the first time it takes part in a
            // rebuild.
            if (!m.InView) { m.InView = true; m.Chest.m_inventory = view; }
            // Synced and Base describe the real content exactly as merged, which is the reference
            // point for outside changes.
            m.Synced = Signature(m.Real.m_inventory);
            m.Base = Copy(m);
        }
        // Suppresses OnVirtualChanged, so merging never triggers a write-back.
        applying = true;
        try { view.Changed(false, false); } finally { applying = false; }
        built = true;
    }

    // ------------------------------------------------- virtual -> real distribution

    private static void OnVirtualChanged(Inventory source)
    {
        // Ignores our own writes, changes before the first build, and events from a previous
        // virtual inventory.
        if (applying || !Active || !ReferenceEquals(source, Virtual)) return;
        if (batchDepth > 0) { batchDirty = true; return; }
        Distribute();
    }

    /// <summary>Index of the visible member whose inventory contains the slot, or -1 for a dead slot.</summary>
    private static int MemberAt(int index)
    {
        for (int i = 0; i < Members.Count; i++)
        {
            var m = Members[i];
            if (m.InView && index >= m.Offset && index < m.Offset + m.Capacity) return i;
        }
        return -1;
    }

    /// <summary>True for a slot outside the virtual grid.</summary>
    public static bool IsDead(int x, int y)
    {
        // x beyond the width would otherwise wrap into the next row's index.
        if (x < 0 || y < 0 || x >= width) return true;
        var index = y * width + x;
        // Covers the unused tail of the last row.
        return index >= total;
    }

    /// <summary>
    /// Split the virtual content back into the real inventories, write those that changed and record their
    /// new hashes. Items on a slot that no visible chest owns are re-homed first.
    /// </summary>
    private static void Distribute()
    {
        var view = Virtual;
        applying = true;
        try
        {
            // Both lists are indexed parallel to Members.
            var buckets = Members.Select(_ => new List<Slot>()).ToList();
            var used = Members.Select(_ => new HashSet<int>()).ToList();
            var orphans = new List<ItemDrop.ItemData>();

            foreach (var item in view.m_inventory)
            {
                var index = item.m_gridPos.y * width + item.m_gridPos.x;
                // An item with x at or beyond the width would alias a slot of the next row, so it
                // is treated as a dead slot.
                var m = item.m_gridPos.x < width ? MemberAt(index) : -1;
                // Two items cannot share one local slot. Overwriting one of them would destroy it, so the
                // later one is re-homed.
                if (m < 0 || !used[m].Add(index - Members[m].Offset)) orphans.Add(item);
                else buckets[m].Add(new Slot(index - Members[m].Offset, item));
            }
            // Change from outside since our last write comes into the view before the view is written back.
            var signatures = Members.Select(member => Signature(member.Real.m_inventory)).ToList();
            for (int i = 0; i < Members.Count; i++)
                if (Members[i].InView && signatures[i] != Members[i].Synced) TakeOutside(Members[i], buckets[i], used[i], orphans);
            foreach (var item in orphans)
            {
                // Placed in member order at the first free local slot.
                if (!PlaceAnywhere(buckets, used, item))
                {
                    // The group no longer has room anywhere. Remove it from the view and drop it afterwards.
                    view.m_inventory.Remove(item);
                    // Dropped only after the applying block ends, at the end of Distribute.
                    Homeless.Add(item);
                }
            }

            for (int i = 0; i < Members.Count; i++)
            {
                var m = Members[i];
                // A member we no longer own is not written. EnsureHealthy closes the view on the
                // next check.
                if (!m.InView || m.Chest == null || m.Chest.m_nview == null || !m.Chest.m_nview.IsValid() || !m.Chest.m_nview.IsOwner()) continue;

                var current = signatures[i];
                if (current != m.Synced)
                    Plugin.Log.LogWarning("Verbundene Kisten: " + m.Chest.m_name + " wurde an der Ansicht vorbei verändert, die Änderung von außen kommt ins Fenster.");

                // When nothing changed in this chest, skip the write.
                var byLocal = ByLocal(m);
                // The content already matches. Only the reference point is refreshed, and only
                // when the hash drifted.
                if (byLocal != null && SameContent(byLocal, buckets[i])) { if (current != m.Synced) { m.Synced = current; m.Base = Copy(m); } continue; }

                // Unchanged items keep their existing objects; everything else is written as a fresh clone.
                var changedSlots = new List<ItemDrop.ItemData>(buckets[i].Count);
                foreach (var slot in buckets[i])
                {
                    ItemDrop.ItemData previous;
                    if (byLocal != null && byLocal.TryGetValue(slot.Local, out previous) && SameItem(slot.Item, previous))
                    {
                        changedSlots.Add(previous);
                        continue;
                    }
                    var clone = slot.Item.Clone();
                    // Positions in the real inventory use the chest's own width.
                    clone.m_gridPos = new Vector2i(slot.Local % m.Width, slot.Local / m.Width);
                    changedSlots.Add(clone);
                }
                // Replaces the content in one step and raises a single Changed event per chest.
                m.Real.m_inventory.Clear();
                m.Real.m_inventory.AddRange(changedSlots);
                m.Real.Changed(false, false);
                // Recorded after the write, so the next probe does not take our own write for an
                // outside change.
                m.Synced = Signature(m.Real.m_inventory);
                m.Base = Copy(m);
            }
        }
        finally { applying = false; }
        DropHomeless();
    }

    /// <summary>
    /// Brings what changed in a real inventory outside this view into the view. A slot the view left alone takes
    /// the real content; on a slot both changed, what came from outside is re-homed, so nothing of it is lost.
    /// </summary>
    private static void TakeOutside(Member m, List<Slot> bucket, HashSet<int> used, List<ItemDrop.ItemData> orphans)
    {
        var view = Virtual;
        var real = new Dictionary<int, ItemDrop.ItemData>();
        // Keyed by local slot. An item on a repeated slot overwrites the earlier entry.
        foreach (var it in m.Real.m_inventory) real[it.m_gridPos.y * m.Width + it.m_gridPos.x] = it;
        // The union also covers slots emptied from outside, which only exist in Base.
        foreach (var local in real.Keys.Union(m.Base.Keys).ToList())
        {
            real.TryGetValue(local, out var now);
            m.Base.TryGetValue(local, out var before);
            if (Same(now, before)) continue;
            var k = bucket.FindIndex(s => s.Local == local);
            var clone = now?.Clone();
            // The view left this slot as it was at the last sync, so the real content wins.
            if (Same(k < 0 ? null : bucket[k].Item, before))
            {
                if (k >= 0) { view.m_inventory.Remove(bucket[k].Item); bucket.RemoveAt(k); used.Remove(local); }
                // The slot was emptied from outside, so nothing is added.
                if (clone == null) continue;
                var index = m.Offset + local;
                clone.m_gridPos = new Vector2i(index % width, index / width);
                bucket.Add(new Slot(local, clone));
                used.Add(local);
            }
            else
            {
                // A stack that grew from outside brings only the difference.
                if (clone != null && before != null && before.m_shared.m_name == clone.m_shared.m_name) clone.m_stack -= before.m_stack;
                if (clone == null || clone.m_stack <= 0) continue;
                orphans.Add(clone);
            }
            // Added while applying is set, so this raises no change event. Orphans get their
            // position in PlaceAnywhere, or are removed again if no room is left.
            view.m_inventory.Add(clone);
        }
    }

    /// <summary>
    /// Drop the items no chest had room for on the ground in front of the player, with a log entry.
    /// </summary>
    private static void DropHomeless()
    {
        var player = Player.m_localPlayer;
        foreach (var item in Homeless)
        {
            // Without a local player nothing is dropped, and the list is cleared all the same.
            if (player != null)
            {
                // One unit in front of the player and one up.
                var spot = player.transform.position + player.transform.forward + Vector3.up;
                ItemDrop.DropItem(item, item.m_stack, spot, Quaternion.identity);
                Plugin.Log.LogWarning("Verbundene Kisten: " + item.m_shared.m_name + " x" + item.m_stack + " hatte keinen Platz und liegt jetzt am Boden.");
            }
        }
        Homeless.Clear();
    }

    /// <summary>
    /// Hash of the real content including the custom data. The hash is only used inside one client process.
    /// </summary>
    private static int Signature(List<ItemDrop.ItemData> items)
    {
        // Item hashes are summed, so the list order does not change the result. The count is mixed
        // in as well.
        int hash = items.Count * 7919;
        foreach (var it in items)
        {
            int h = Mix(it.m_shared.m_name?.GetHashCode() ?? 0, it.m_gridPos.x);
            h = Mix(h, it.m_gridPos.y);
            h = Mix(h, it.m_stack);
            h = Mix(h, it.m_quality);
            h = Mix(h, it.m_variant);
            // Uses the exact float bits. SameItem compares durability approximately.
            h = Mix(h, it.m_durability.GetHashCode());
            if (it.m_customData != null)
                foreach (var kv in it.m_customData) h += Mix(kv.Key?.GetHashCode() ?? 0, kv.Value?.GetHashCode() ?? 0);
            hash += Mix(h, 0x2545F491);
        }
        return hash;
    }

    /// <summary>
    /// Unchecked so the multiplications wrap on overflow.
    /// </summary>
    private static int Mix(int a, int b) { unchecked { var x = a * (int)0x9E3779B1 ^ b; var y = (x ^ (int)((uint)x >> 15)) * (int)0x85EBCA77; return y ^ (int)((uint)y >> 13); } }

    /// <summary>
    /// Null means the real layout cannot be mapped slot by slot, and Distribute writes the chest in
    /// full.
    /// </summary>
    static Dictionary<int, ItemDrop.ItemData> ByLocal(Member m)
    {
        var map = new Dictionary<int, ItemDrop.ItemData>(m.Real.m_inventory.Count);
        foreach (var it in m.Real.m_inventory)
        {
            var local = it.m_gridPos.y * m.Width + it.m_gridPos.x;
            // An item outside the grid or a collision falls back to the full write for such a chest.
            if (it.m_gridPos.x < 0 || it.m_gridPos.y < 0 || it.m_gridPos.x >= m.Width || local >= m.Capacity || map.ContainsKey(local)) return null;
            map[local] = it;
        }
        return map;
    }

    static Dictionary<int, ItemDrop.ItemData> Copy(Member m)
    {
        var map = new Dictionary<int, ItemDrop.ItemData>();
        // Clones, so later edits to real items cannot change the reference point. A repeated slot
        // keeps the last item.
        foreach (var it in m.Real.m_inventory) map[it.m_gridPos.y * m.Width + it.m_gridPos.x] = it.Clone();
        return map;
    }

    static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) { return a == null ? b == null : b != null && SameItem(a, b); }

    static bool SameContent(Dictionary<int, ItemDrop.ItemData> real, List<Slot> wanted)
    {
        // Wanted locals are unique through the used sets, so equal counts plus every wanted slot
        // found means the same key set.
        if (real.Count != wanted.Count) return false;
        foreach (var slot in wanted)
        {
            ItemDrop.ItemData it;
            if (!real.TryGetValue(slot.Local, out it) || !SameItem(slot.Item, it)) return false;
        }
        return true;
    }

    /// <summary>
    /// Stack, quality, variant, durability, world level, crafter, pickup state, drop prefab and all custom
    /// data. Position is already in the slot identity.
    /// </summary>
    static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        if (a.m_shared.m_name != b.m_shared.m_name || a.m_stack != b.m_stack || a.m_quality != b.m_quality
            || a.m_variant != b.m_variant || !Mathf.Approximately(a.m_durability, b.m_durability)
            || a.m_worldLevel != b.m_worldLevel || a.m_crafterID != b.m_crafterID || a.m_crafterName != b.m_crafterName
            || a.m_pickedUp != b.m_pickedUp || a.m_dropPrefab != b.m_dropPrefab) return false;
        int ca = a.m_customData?.Count ?? 0, cb = b.m_customData?.Count ?? 0;
        if (ca != cb) return false;
        if (ca > 0) foreach (var kv in a.m_customData)
            { string other; if (!b.m_customData.TryGetValue(kv.Key, out other) || other != kv.Value) return false; }
        return true;
    }

    /// <summary>
    /// First free virtual slot: top first or bottom row first.
    /// </summary>
    public static Vector2i FirstFree(Inventory view, bool topFirst)
    {
        // Keyed by virtual index. Dead slots at total or above are never returned, and a full view
        // yields (-1,-1).
        var occupied = new HashSet<int>(view.m_inventory.Select(item => item.m_gridPos.y * width + item.m_gridPos.x));
        if (topFirst)
        {
            for (int i = 0; i < total; i++) if (!occupied.Contains(i)) return new Vector2i(i % width, i / width);
        }
        else
        {
            // Starts at the last row and goes left to right within it. Example: total 52 at width
            // 8 starts at row 6 and tries only indices 48 to 51.
            for (int i = (total + width - 1) / width - 1; i >= 0; i--)
                for (int x = 0; x < width; x++)
                {
                    var index = i * width + x;
                    if (index < total && !occupied.Contains(index)) return new Vector2i(x, i);
                }
        }
        return new Vector2i(-1, -1);
    }

    private static bool PlaceAnywhere(List<List<Slot>> buckets, List<HashSet<int>> used, ItemDrop.ItemData item)
    {
        for (int i = 0; i < Members.Count; i++)
        {
            var m = Members[i];
            if (!m.InView) continue;
            for (int l = 0; l < m.Capacity; l++)
            {
                // Add both checks and reserves the slot.
                if (!used[i].Add(l)) continue;
                var index = m.Offset + l;
                // The orphan's virtual position is set directly on the item.
                item.m_gridPos = new Vector2i(index % width, index / width);
                buckets[i].Add(new Slot(l, item));
                return true;
            }
        }
        return false;
    }

    /// <summary>Number of slots in the virtual inventory.</summary>
    public static int Capacity { get { return total; } }
}
}
