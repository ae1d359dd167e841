/*
 * Tests the station window opened through the alternate interact on smelters, beehives and sap
 * collectors, and the picker that assigns input and output chests. Tests open the window by
 * calling Interact with its third argument true, find rows by their text with Zeile, press buttons
 * with Klicke, and then check queue, fuel, counts and messages. The window re-reads its station
 * and closes on Escape, at a distance, or when the station is destroyed. The picker stores chest
 * ids in the station's ZDO under gc_ss_ keys and tints the chosen chests.
 */
using System.Linq;
using GC.Shared;
using UnityEngine;
using Xunit;
using static Welt;

[Collection("Welt")]
public class StationTests
{
    private static Inventory Inv => Spieler.GetInventory();
    /// <summary>
    /// The expected hover line is the yellow bold key hint followed by the localized gcss_hover
    /// text; smelter switches, beehives and sap collectors must all contain it.
    /// </summary>
    private static readonly string Taste = "[<color=yellow><b>Umschalt + E</b></color>] " + GcLoc.Get("gcss_hover");

    /// <summary>
    /// Builds a smelter and queues erz copper ore through QueueOre, so a test can start with a
    /// given queue length; the default of 0 leaves it empty.
    /// </summary>
    private static Smelter Ofen(Vector3 stelle, int erz = 0)
    {
        Smelter ofen = Baue<Smelter>("smelter", stelle);
        for (int i = 0; i < erz; i++) ofen.QueueOre("CopperOre", false);
        return ofen;
    }

    /// <summary>
    /// Reads the chest's material tint, which the picker changes to show the chest's role.
    /// </summary>
    private static Color Farbe(Container kiste) => kiste.GetComponent<Renderer>().material.color;

    /// <summary>
    /// The smelter starts with 3 ore queued, fuel 5, and 2 finished copper set through the spawn
    /// ZDO values. The player holds 4 plain ore, 6 ore laid with a trailing 2, and 30 coal. Taking
    /// the queue gives 4 + 6 + 3 = 13 ore. Fill-all then offers x7 (4 + 3) and leaves the 6 flagged
    /// ore. Coal fills 5 up to 20, which uses 15 of the 30.
    /// </summary>
    [Fact]
    public void C3_Umschalt_E_am_Ofen_zeigt_nimmt_zurueck_und_fuellt_ein()
    {
        Vector3 ort = Ort();
        Smelter ofen = Ofen(ort + new Vector3(2f, 0f, 0f), 3);
        ofen.SetFuel(5f);
        ofen.m_nview.GetZDO().Set(ZDOVars.s_spawnOre, "CopperOre");
        ofen.m_nview.GetZDO().Set(ZDOVars.s_spawnAmount, 2);
        Lege(Inv, "CopperOre", 4, 0, 3);
        Lege(Inv, "CopperOre", 6, 1, 3, 2);
        Lege(Inv, "Coal", 30, 2, 3);
        Assert.Contains(Taste, ofen.m_addOreSwitch.GetHoverText());
        // Interact with the third argument true opens the station window, whose rows are read
        // right after.
        Assert.True(ofen.m_addOreSwitch.Interact(Spieler, false, true));
        Assert.NotNull(Zeile(GcLoc.Get("gcss_section_queue", 3, 10)));
        Assert.NotNull(Zeile("Kohle: 5/20"));

        Klicke(Zeile("Kupfererz  x3"), "Nehmen");
        Assert.Equal(0, ofen.GetQueueSize());
        Assert.Equal(13, Anzahl(Inv, "CopperOre"));
        Assert.Contains("3 Kupfererz erhalten.", Meldungen);
        Klicke(Zeile("Im Inventar: Kupfererz x7"), "Alles einfüllen");
        Assert.Equal(7, ofen.GetQueueSize());
        Assert.Equal(6, Anzahl(Inv, "CopperOre"));
        Klicke(Zeile("Im Inventar: Kohle x30"), "Alles einfüllen");
        Assert.Equal(20f, ofen.GetFuel());
        Assert.Equal(15, Anzahl(Inv, "Coal"));
        Klicke(Zeile("Fertig: Kupfer x2"), "Nehmen");
        Assert.Equal(2, Anzahl(Inv, "Copper"));

        // Ändert sich der Ofen, folgt das Fenster; Esc schließt es.
        ofen.QueueOre("CopperOre", false);
        Loop.Run(0.6f);
        Assert.NotNull(Zeile("Kupfererz  x8"));
        Druecke(KeyCode.Escape);
        Assert.Null(Zeile("Kupfererz  x8"));
    }

    /// <summary>
    /// The smelter is already full at 10 ore, and all 32 slots are taken (ore at (0, 0), hammers in
    /// the other 31). Filling is therefore refused, and the 10 ore taken back cannot fit. They are
    /// dropped as one stack of 10 within 2 units of the test position, with the gcss_dropped
    /// message.
    /// </summary>
    [Fact]
    public void C3_Voller_Ofen_volles_Inventar_und_fremde_Schutzzone()
    {
        Vector3 ort = Ort();
        Smelter ofen = Ofen(ort + new Vector3(2f, 0f, 0f), 10);
        Lege(Inv, "CopperOre", 30, 0, 0);
        for (int i = 1; i < 32; i++) Lege(Inv, "Hammer", 1, i % 8, i / 8);
        ofen.m_addOreSwitch.Interact(Spieler, false, true);
        Klicke(Zeile("Im Inventar: Kupfererz x30"), "Alles einfüllen");
        Assert.Equal("Es ist voll", Meldungen.Last());
        Klicke(Zeile("Kupfererz  x10"), "Nehmen");
        Assert.Equal(GcLoc.Get("gcss_dropped", 10), Meldungen.Last());
        Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_stack == 10 && Vector3.Distance(d.transform.position, ort) < 2f);

        // In einer fremden Schutzzone bleibt Umschalt+E die Aktion des Spiels.
        Druecke(KeyCode.Escape);
        Beehive stock = Baue<Beehive>("piece_beehive", ort + new Vector3(0f, 0f, 4f));
        Loop.Frame();
        stock.m_nview.GetZDO().Set(ZDOVars.s_level, 2);
        Baue("guard_stone", ort + new Vector3(0f, 0f, 6f)).GetComponent<Piece>().SetCreator(4242L);
        Assert.True(stock.Interact(Spieler, false, true));
        Assert.Equal(0, stock.GetHoneyLevel());
        Assert.Null(Zeile(GcLoc.Get("gcss_section_yield")));
    }

    /// <summary>
    /// Taking the honey at level 3 of 4 spawns one Honey drop of 3 and empties the hive. After 0.6
    /// seconds the row reads 0/4 and offers no buttons.
    /// </summary>
    [Fact]
    public void C3_Bienenstock_und_Saftzapfer_zeigen_und_geben_ihren_Ertrag()
    {
        Vector3 ort = Ort();
        Beehive stock = Baue<Beehive>("piece_beehive", ort + new Vector3(3f, 0f, 0f));
        SapCollector zapfer = Baue<SapCollector>("piece_sapcollector", ort + new Vector3(-3f, 0f, 0f));
        Loop.Frame();
        stock.m_nview.GetZDO().Set(ZDOVars.s_level, 3);
        Assert.Contains(Taste, stock.GetHoverText());
        Assert.Contains(Taste, zapfer.GetHoverText());
        Assert.True(stock.Interact(Spieler, false, true));
        Klicke(Zeile("Honig: 3/4"), "Nehmen");
        Assert.Equal(0, stock.GetHoneyLevel());
        Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_shared.m_name == "$item_honey" && d.m_itemData.m_stack == 3);
        Loop.Run(0.6f);
        Assert.Empty(Knoepfe(Zeile("Honig: 0/4")));

        // Zu weit weg, oder die Station ist fort: das Fenster geht zu.
        Spieler.transform.position = ort + new Vector3(14f, 0f, 0f);
        Loop.Frame();
        Assert.Null(Zeile("Honig: 0/4"));
        Spieler.transform.position = ort;
        zapfer.Interact(Spieler, false, true);
        Assert.NotNull(Zeile("Saft: 1/10"));
        ZNetScene.instance.Destroy(zapfer.gameObject);
        Loop.Run(0.1f);
        Assert.Null(Zeile("Saft: 1/10"));
    }

    /// <summary>
    /// Measured from the smelter, ein is 3 units away, aus 5, privat about 4.5 and weit 34, beyond
    /// the 30-unit limit named in the refusal, and privat is set Private. Waehle clicks Wählen on a
    /// row, then looks at each chest and left-clicks it.
    /// </summary>
    [Fact]
    public void C4_Ein_und_Ausgangskisten_mit_dem_Wähler()
    {
        Vector3 ort = Ort();
        Smelter ofen = Ofen(ort + new Vector3(2f, 0f, 0f));
        Container ein = Baue<Container>("piece_chest_wood", ort + new Vector3(5f, 0f, 0f));
        Container aus = Baue<Container>("piece_chest_wood", ort + new Vector3(-3f, 0f, 0f));
        Container privat = Baue<Container>("piece_chest_wood", ort + new Vector3(0f, 0f, 4f));
        Container weit = Baue<Container>("piece_chest_wood", ort + new Vector3(36f, 0f, 0f));
        privat.m_privacy = Container.PrivacySetting.Private;
        void Waehle(string zeile, params Container[] kisten)
        {
            Klicke(Zeile(zeile), "Wählen");
            foreach (Container kiste in kisten) { Schaue(kiste); Druecke(KeyCode.Mouse0); }
        }
        ofen.m_addOreSwitch.Interact(Spieler, false, true);
        Assert.NotNull(Zeile("Eingangskisten für Kohle: 0"));
        Waehle("Eingangskisten für Kupfererz: 0", ein);
        Assert.Equal(GcLoc.Get("gcss_pick_added", 1, 1), Meldungen.Last());
        // The ore input is stored under gc_ss_ plus the ore prefab name and equals the chest id
        // that GcIds reads from ein's view.
        Assert.Equal(GcIds.Read(ein.m_nview), ofen.m_nview.GetZDO().GetString("gc_ss_CopperOre"));
        Loop.Frame();
        // After a frame the tints are green for an input chest and red for an output chest; ein
        // turns blue once it is both input and output.
        Assert.Equal(new Color(0.30f, 1f, 0.35f), Farbe(ein));
        Waehle("Ausgangskisten: 0", aus);
        Loop.Frame();
        Assert.Equal(new Color(1f, 0.30f, 0.25f), Farbe(aus));
        Waehle("Ausgangskisten: 1", ein);
        Loop.Run(0.6f);
        Assert.Equal(new Color(0.35f, 0.60f, 1f), Farbe(ein));

        // Abgelehnt: zu weit, nicht öffentlich. Während des Wählens kein Angriff und kein Bauen.
        Waehle("Eingangskisten für Kohle: 0", weit, privat);
        // Both picks are refused, the far one citing 30 and the private one as not public.
        // TakeLast(2) reads the two newest messages in that order.
        Assert.Equal(new[] { GcLoc.Get("gcss_pick_too_far", "30"), GcLoc.Get("gcss_pick_not_public") }, Meldungen.TakeLast(2));
        // While picking, a left click at nothing must not start an attack, and a left click with a
        // build piece selected must not place one; the attack and chest counts are compared before
        // and after. After Mouse1 the fuel key is still empty.
        int angriffe = Spieler.m_attacks;
        Schaue(null);
        Druecke(KeyCode.Mouse0);
        Spieler.m_buildPiece = ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Piece>();
        int kisten = Object.FindObjectsOfType<Container>().Length;
        Druecke(KeyCode.Mouse0);
        Spieler.m_buildPiece = null;
        Assert.Equal(angriffe, Spieler.m_attacks);
        Assert.Equal(kisten, Object.FindObjectsOfType<Container>().Length);
        Druecke(KeyCode.Mouse1);
        Assert.Equal("", ofen.m_nview.GetZDO().GetString("gc_ss_fuel"));

        // Leeren; nach 30 Sekunden endet das Wählen; mit dem Fenster erlischt das Leuchten.
        Klicke(Zeile("Eingangskisten für Kupfererz: 1"), "Leeren");
        Assert.Equal("", ofen.m_nview.GetZDO().GetString("gc_ss_CopperOre"));
        Klicke(Zeile("Ausgangskisten: 2"), "Wählen");
        Loop.Run(31f, 1f);
        Assert.Equal(GcLoc.Get("gcss_pick_ended", "30"), Meldungen.Last());
        Assert.Equal(Color.white, Farbe(aus));
    }
}
