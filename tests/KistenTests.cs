/*
 * Tests for linked chests. Alt+K on the chest being looked at selects it as master, clears that
 * choice, links another chest to it or unlinks it. A link is stored as the master's id from
 * GcIds.Read in the ZDO string gc_link_master_uid, which is empty when unlinked. Opening any chest
 * of a group shows one combined window whose edits reach each chest's real inventory. The window
 * closes when a member is lost, and member chests opened by others cause a busy notice or a late,
 * ignored reply.
 */
using System.Collections.Generic;
using System.Linq;
using GC.Shared;
using UnityEngine;
using Xunit;
using static Welt;

[Collection("Welt")]
public class KistenTests
{
    private static Container Kiste(Vector3 stelle, string prefab = "piece_chest_wood") => Baue<Container>(prefab, stelle);

    private static void AltK(Container kiste)
    {
        // Alt is released again after K, so later frames do not see it held.
        Schaue(kiste);
        Input.Press(KeyCode.LeftAlt);
        Druecke(KeyCode.K);
        Input.Release(KeyCode.LeftAlt);
    }

    private static string Meister(Container kiste) => kiste.m_nview.GetZDO().GetString("gc_link_master_uid");
    private static Color Farbe(Container kiste) => kiste.GetComponent<Renderer>().material.color;

    // Ein anderer Spieler hat die Kiste geöffnet.
    private static void Fremd(Container kiste, long wer)
    {
        // Another peer becomes owner and the chest is marked in use, both on the object and in its
        // ZDO.
        kiste.m_nview.GetZDO().SetOwner(wer);
        kiste.m_inUse = true;
        kiste.m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
    }

    [Fact]
    public void C1_Alt_K_waehlt_verbindet_und_loest()
    {
        Vector3 ort = Ort();
        Container a = Kiste(ort + new Vector3(2f, 0f, 0f)), b = Kiste(ort + new Vector3(4f, 0f, 0f));
        // Beide gehören einem anderen Spieler, der sie nicht offen hat: sie werden übernommen.
        foreach (Container k in new[] { a, b }) k.m_nview.GetZDO().SetOwner(4242L);
        // First Alt+K on a selects it, a second clears it; a, then b, links b to a.
        AltK(a);
        Assert.Equal(GcLoc.Get("gclc_master_selected", "Holzkiste", "K + LeftAlt"), Meldungen.Last());
        AltK(a);
        Assert.Equal(GcLoc.Get("gclc_master_cleared"), Meldungen.Last());
        AltK(a);
        AltK(b);
        Assert.Equal(GcLoc.Get("gclc_linked", 2), Meldungen.Last());
        Assert.Equal(GcIds.Read(a.m_nview), Meister(b));
        Loop.Run(0.6f);
        Assert.Contains(GcLoc.Get("gclc_hover_group", 2), a.GetHoverText());
        Assert.Contains(GcLoc.Get("gclc_hover_key", "K + LeftAlt"), a.GetHoverText());

        // Mit Alt leuchtet die Gruppe: Hauptkiste orange, die anderen grün; die gewählte bleibt orange.
        Schaue(b);
        Input.Press(KeyCode.LeftAlt);
        Loop.Frame();
        // While Alt is held, the master shows orange and the linked chest green.
        Assert.Equal(new Color(1f, 0.55f, 0.15f), Farbe(a));
        Assert.Equal(new Color(0.3f, 1f, 0.35f), Farbe(b));
        Input.Release(KeyCode.LeftAlt);
        Loop.Frame();
        // After Alt is released b turns white, but a stays orange while it is still selected;
        // clearing it turns it white.
        Assert.Equal(Color.white, Farbe(b));
        Assert.Equal(new Color(1f, 0.55f, 0.15f), Farbe(a));
        AltK(a);
        Loop.Frame();
        Assert.Equal(Color.white, Farbe(a));

        // With nothing selected, Alt+K on a linked chest removes its link.
        AltK(b);
        Assert.Equal(GcLoc.Get("gclc_unlinked"), Meldungen.Last());
        Assert.Equal("", Meister(b));
    }

    [Fact]
    public void C1_Verbinden_wird_mit_Grund_abgelehnt()
    {
        Vector3 ort = Ort();
        Container a = Kiste(ort + new Vector3(2f, 0f, 0f)), b = Kiste(ort + new Vector3(4f, 0f, 0f)), c = Kiste(ort + new Vector3(6f, 0f, 0f));
        Container weit = Kiste(ort + new Vector3(45f, 0f, 0f)), privat = Kiste(ort + new Vector3(0f, 0f, 3f));
        Container belegt = Kiste(ort + new Vector3(0f, 0f, -3f)), geschuetzt = Kiste(ort + new Vector3(30f, 0f, 0f));
        privat.m_privacy = Container.PrivacySetting.Private;
        // A ward with a 4 m radius at 31 m covers the chest at 30 m.
        Baue<PrivateArea>("guard_stone", ort + new Vector3(31f, 0f, 0f)).m_radius = 4f;
        Fremd(belegt, 4242L);
        AltK(a);
        // Each chest is refused with its own reason and stays unlinked; "weit" is 43 m from a,
        // beyond the 40 m limit.
        foreach (var (kiste, grund) in new[] { (weit, GcLoc.Get("gclc_too_far", "40")), (privat, GcLoc.Get("gclc_privacy")),
                     (geschuetzt, GcLoc.Get("gclc_wards")), (belegt, GcLoc.Get("gclc_busy")) })
        {
            AltK(kiste);
            Assert.Equal(grund, Meldungen.Last());
            Assert.Equal("", Meister(kiste));
        }
        AltK(b);
        AltK(a);
        AltK(c);
        AltK(a);
        // a is now the master of b, so it cannot be linked to the selected c.
        Assert.Equal(GcLoc.Get("gclc_is_master"), Meldungen.Last());
        // The ZDO link is set by hand, so c becomes a linked chest while still selected, and
        // linking anything to it is refused.
        c.m_nview.GetZDO().Set("gc_link_master_uid", GcIds.Read(a.m_nview));
        AltK(weit);
        Assert.Equal(GcLoc.Get("gclc_master_linked"), Meldungen.Last());

        // Ohne Zugriff auf die Schutzzone passiert nichts.
        Baue("guard_stone", ort + new Vector3(0f, 0f, 20f)).GetComponent<Piece>().SetCreator(4242L);
        int vorher = Meldungen.Count;
        AltK(b);
        Assert.Equal(GcIds.Read(a.m_nview), Meister(b));
        // Under a foreign ward b keeps its link and no message starting with "Verbindung" appears.
        Assert.DoesNotContain(Meldungen.Skip(vorher), m => m.StartsWith("Verbindung"));
    }

    [Fact]
    public void C2_Eine_Kiste_oeffnet_das_Fenster_der_ganzen_Gruppe()
    {
        Vector3 ort = Ort();
        // b uses a second prefab, so the window combines two chest sizes.
        Container a = Kiste(ort + new Vector3(2f, 0f, 0f)), b = Kiste(ort + new Vector3(4f, 0f, 0f), "piece_chest");
        AltK(a);
        AltK(b);
        Inventory realA = a.GetInventory(), realB = b.GetInventory();
        Lege(realA, "Wood", 5, 0, 0);
        Lege(realB, "Stone", 7, 0, 0);
        a.Interact(Spieler, false, false);
        Loop.Frame();
        Inventory fenster = a.GetInventory();
        Assert.NotSame(realA, fenster);
        Assert.Same(fenster, Gui.m_containerGrid.GetInventory());
        Assert.Equal(GcLoc.Get("gclc_view_title", a.m_name, 2), fenster.m_name);
        // The 6×6 window holds a's 10 slots and then b's; b's slot (0,0) is window index 10, at
        // (4,1).
        Assert.Equal((6, 6), (fenster.GetWidth(), fenster.GetHeight()));
        Assert.Equal("$item_wood", fenster.GetItemAt(0, 0).m_shared.m_name);
        Assert.Equal("$item_stone", fenster.GetItemAt(4, 1).m_shared.m_name);

        // Tote Plätze am Ende nehmen nichts.
        Assert.False(fenster.AddItem(Item("Resin"), 1, 5, 5, true));
        Assert.Equal(32, fenster.GetEmptySlots());
        // 1601 resin need more than 32 free slots at 50 per stack, so they don't fit.
        Assert.False(fenster.CanAddItem(Item("Resin", 50 * 32 + 1)));
        for (int x = 0; x < 4; x++) Assert.True(fenster.AddItem(Item("Hammer"), 1, x, 5, true));
        // Without topFirst the search starts at the bottom row; its four live cells are full, so
        // row 4 comes next.
        Assert.Equal(new Vector2i(0, 4), fenster.FindEmptySlot(false));

        // Holz aus a in den Teil von b: beide echten Inventare ändern sich, gespeichert wird das echte.
        ItemDrop.ItemData holz = fenster.GetItemAt(0, 0);
        Gui.OnSelectedItem(Gui.m_containerGrid, holz, holz.m_gridPos, InventoryGrid.Modifier.Select);
        // Window (0,3) is index 18, b's index 8, which is (2,1) in b's 6-wide grid.
        Gui.OnSelectedItem(Gui.m_containerGrid, null, new Vector2i(0, 3), InventoryGrid.Modifier.Select);
        Assert.Empty(realA.m_inventory);
        Assert.Equal(new Vector2i(2, 1), realB.m_inventory.Single(i => i.m_shared.m_name == "$item_wood").m_gridPos);
        // Saving a stores only its real inventory, which is now empty.
        a.Save();
        var gespeichert = new Inventory("", null, 5, 2);
        gespeichert.Load(new ZPackage(a.m_nview.GetZDO().GetByteArray(ZDOVars.s_items)));
        Assert.Empty(gespeichert.m_inventory);

        // Ein Item auf einem toten Platz findet einen freien; eine Änderung von außen kommt ins Fenster.
        ItemDrop.ItemData harz = Item("Resin", 2);
        harz.m_gridPos = new Vector2i(5, 5);
        // Resin put straight into a dead cell is moved to a free live slot on Changed, which lies
        // in a.
        fenster.m_inventory.Add(harz);
        fenster.Changed();
        Assert.Equal(2, Anzahl(realA, "Resin"));
        realB.AddItem(Item("Coal", 4));
        // An RPC from peer 4242 on b stands for an outside change; after 1.2 s the window shows
        // b's new coal.
        ZNet.RunAs(4242L, () => b.m_nview.InvokeRPC("GC_ChestNoAuto", true));
        Loop.Run(1.2f);
        Assert.Equal((4, 2, 5, 7, 4), (Anzahl(fenster, "Coal"), Anzahl(fenster, "Resin"), Anzahl(fenster, "Wood"), Anzahl(fenster, "Stone"), Anzahl(fenster, "Hammer")));
        // Von außen kommt Honig in a, der Spieler legt gleich danach Stein auf denselben Platz: beides bleibt.
        realA.AddItem(Item("Honey", 3));
        ItemDrop.ItemData stein = fenster.GetItemAt(4, 1);
        Gui.OnSelectedItem(Gui.m_containerGrid, stein, stein.m_gridPos, InventoryGrid.Modifier.Select);
        Gui.OnSelectedItem(Gui.m_containerGrid, null, new Vector2i(1, 0), InventoryGrid.Modifier.Select);
        // Honey arriving in a and the stone moved into the window both end up in a, and the window
        // shows the honey.
        Assert.Equal((3, 7, 3), (Anzahl(realA, "Honey"), Anzahl(realA, "Stone"), Anzahl(fenster, "Honey")));

        // Zu: jede Kiste hat ihr Inventar zurück, b ist frei.
        Gui.Hide();
        Assert.Same(realA, a.GetInventory());
        Assert.Same(realB, b.GetInventory());
        Assert.Equal(0, b.m_nview.GetZDO().GetInt(ZDOVars.s_inUse));

        // Ohne das Mod und bei einer einzelnen Kiste öffnet sie wie im Spiel.
        using (Setze("sollavex.gc.kisten", "3 - Linked Chests", "Enabled", false))
        {
            a.Interact(Spieler, false, false);
            Loop.Frame();
            Assert.Same(realA, Gui.m_containerGrid.GetInventory());
        }
        Container einzeln = Kiste(ort + new Vector3(0f, 0f, 3f));
        Inventory eigenes = einzeln.GetInventory();
        einzeln.Interact(Spieler, false, false);
        Loop.Frame();
        Assert.Same(eigenes, Gui.m_containerGrid.GetInventory());
    }

    [Fact]
    public void C2_Verlorene_belegte_und_spaet_antwortende_Kisten()
    {
        Vector3 ort = Ort();
        Container a = Kiste(ort + new Vector3(2f, 0f, 0f)), b = Kiste(ort + new Vector3(4f, 0f, 0f));
        Container c = Kiste(ort + new Vector3(6f, 0f, 0f)), d = Kiste(ort + new Vector3(8f, 0f, 0f)), e = Kiste(ort + new Vector3(10f, 0f, 0f));
        AltK(a);
        AltK(b);
        void Oeffne(Container kiste) { kiste.Interact(Spieler, false, false); Loop.Frame(); }

        // Ein anderer übernimmt b: das Fenster geht mit Meldung zu. Wird b abgerissen, ebenso.
        Oeffne(a);
        b.m_nview.GetZDO().SetOwner(4242L);
        Loop.Frame();
        Assert.Null(Gui.m_currentContainer);
        Assert.Equal(GcLoc.Get("gclc_view_lost"), Meldungen.Last());
        b.m_nview.GetZDO().SetOwner(ZNet.GetUID());
        Oeffne(a);
        // While the group window is open, a and b both return it as their inventory.
        Assert.Equal(2, Object.FindObjectsOfType<Container>().Count(k => k.GetInventory() == a.GetInventory()));
        b.OnDestroyed();
        Assert.Null(Gui.m_currentContainer);

        // c hat ein verbundener Spieler offen (Absage), d und e gehören einem, der nicht mehr da ist (keine Antwort).
        Gui.Hide();
        foreach (Container kiste in new[] { c, d, e }) AltK(kiste);
        var (zumAnderen, _) = ZRpc.Pair();
        var anderer = new ZNetPeer(zumAnderen, 4242L);
        // Peer 4242 is connected and refuses for c; 5353 is not connected, so d and e never
        // answer.
        ZNet.instance.OnNewConnection(anderer);
        try
        {
            Fremd(c, 4242L);
            Fremd(d, 5353L);
            Fremd(e, 5353L);
            int vorher = Meldungen.Count;
            Oeffne(a);
            // After 5 s the only new message is the busy one, and a stays the open container.
            Loop.Run(5f);
            Assert.Equal(new[] { GcLoc.Get("gclc_view_busy") }, Meldungen.Skip(vorher));
            Assert.Same(a, Gui.m_currentContainer);

            // Die späte Antwort von d wird geschluckt; nach einem frischen Klick auf e öffnet dessen Antwort e.
            d.m_nview.InvokeRPC(ZNet.GetUID(), "RPC_OpenResponse", true);
            Assert.Same(a, Gui.m_currentContainer);
            Oeffne(e);
            e.m_nview.InvokeRPC(ZNet.GetUID(), "RPC_OpenResponse", true);
            Assert.Same(e, Gui.m_currentContainer);
        }
        finally { ZNet.instance.Disconnect(anderer); }
    }
}
