/*
 * Runs the lock, chest-lock and station features with ValheimPlus and EpicLoot loaded. It checks
 * that their automatic filling, stacking, take-all, enchanting and chest queries skip locked
 * chests and the stacks laid with a trailing 2, and that they use chests assigned to stations.
 * Sperre toggles a chest's automation lock with LeftAlt + L as a player would. Weise assigns
 * chests by calling the GC_SS_Assign RPC directly, without the picker window. Most tests run the
 * game loop for about a second before counting, so timed automation has a chance to act.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot.Compatibility;
using EpicLoot_UnityLib;
using GC.Shared;
using UnityEngine;
using ValheimPlus;
using Xunit;
using static Welt;

// ValheimPlus und EpicLoot sind geladen: ihre Automatik und ihre Fenster mit den GC-Mods.
[Collection("Welt")]
public class VPlusTests
{
    private static Inventory Inv => Spieler.GetInventory();
    private static Container Kiste(Vector3 stelle) => Baue<Container>("piece_chest_wood", stelle);
    private static int In(Container kiste, string prefab) => Anzahl(kiste.GetInventory(), prefab);

    /// <summary>
    /// LeftAlt is released again after L so that later key presses in the same test are not
    /// combined with it.
    /// </summary>
    private static void Sperre(Container kiste)
    {
        Schaue(kiste);
        Input.Press(KeyCode.LeftAlt);
        Druecke(KeyCode.L);
        Input.Release(KeyCode.LeftAlt);
    }

    // Die Station bekommt die Kiste zugewiesen, wie es der Wähler tut.
    private static void Weise(ZNetView station, string key, params Container[] kisten)
        => station.InvokeRPC("GC_SS_Assign", key, string.Join(";", kisten.Select(k => GcIds.Ensure(k, k.m_nview))));

    /// <summary>
    /// Over 1.2 seconds the smelter at ort draws from the nearby chests. The locked chest keeps its
    /// 5 ore. The other chest gives its 2 plain ore and 3 coal but keeps the 4 laid with a trailing
    /// 2, which gives queue 2 and fuel 3. The InventoryAssistant queries agree: no copper ore is
    /// counted in rot, no items are found near the smelter, and the locked chest is absent from the
    /// nearby list.
    /// </summary>
    [Fact]
    public void L7_VPlus_laesst_gesperrte_Kisten_und_rote_Items_aus()
    {
        Vector3 ort = Ort();
        Smelter ofen = Baue<Smelter>("smelter", ort);
        Container gesperrt = Kiste(ort + new Vector3(3f, 0f, 0f)), rot = Kiste(ort + new Vector3(-3f, 0f, 0f));
        Lege(gesperrt.GetInventory(), "CopperOre", 5, 0, 0);
        Lege(rot.GetInventory(), "CopperOre", 4, 0, 0, 2);
        Lege(rot.GetInventory(), "CopperOre", 2, 1, 0);
        Lege(rot.GetInventory(), "Coal", 3, 2, 0);
        Sperre(gesperrt);
        Loop.Run(1.2f);
        Assert.Equal(2, ofen.GetQueueSize());
        Assert.Equal(3f, ofen.GetFuel());
        Assert.Equal(5, In(gesperrt, "CopperOre"));
        Assert.Equal(4, In(rot, "CopperOre"));
        Assert.False(InventoryAssistant.ChestContainsItem(rot, "$item_copperore"));
        Assert.Empty(InventoryAssistant.GetNearbyChestItems(ofen.gameObject, 10f));
        Assert.DoesNotContain(gesperrt, InventoryAssistant.GetNearbyChests(ofen.gameObject, 10f));
    }

    /// <summary>
    /// Every starting item is laid with a trailing 2, so the cooking station and the fire refuse to
    /// be fed and the fermenter stays empty for 2.5 seconds. One plain unit of each is then added.
    /// Both interacts succeed, the fermenter takes mead base, and the counts fall back to (3, 2,
    /// 4), so exactly the plain units were used.
    /// </summary>
    [Fact]
    public void L7_Kochen_Gaeren_Feuer_und_Zusammenlegen_lassen_Rotes_liegen()
    {
        Vector3 ort = Ort();
        Container kiste = Kiste(ort + new Vector3(2f, 0f, 0f));
        Inventory inhalt = kiste.GetInventory();
        Lege(inhalt, "RawMeat", 3, 0, 0, 2);
        Lege(inhalt, "MeadBaseTasty", 2, 1, 0, 2);
        Lege(inhalt, "Wood", 4, 2, 0, 2);
        CookingStation herd = Baue<CookingStation>("piece_cookingstation", ort + new Vector3(0f, 0f, 2f));
        Fermenter bottich = Baue<Fermenter>("fermenter", ort + new Vector3(0f, 0f, -2f));
        Fireplace feuer = Baue<Fireplace>("fire_pit", ort + new Vector3(-2f, 0f, 0f));
        Assert.False(herd.Interact(Spieler, false, false));
        Assert.False(feuer.Interact(Spieler, false, false));
        Loop.Run(2.5f);
        Assert.True(bottich.IsEmpty());
        Assert.Equal((3, 2, 4), (In(kiste, "RawMeat"), In(kiste, "MeadBaseTasty"), In(kiste, "Wood")));

        Lege(inhalt, "RawMeat", 1, 3, 0);
        Lege(inhalt, "Wood", 1, 4, 0);
        Lege(inhalt, "MeadBaseTasty", 1, 0, 1);
        Assert.True(herd.Interact(Spieler, false, false));
        Assert.True(feuer.Interact(Spieler, false, false));
        Loop.Run(2.5f);
        Assert.Equal("MeadBaseTasty", bottich.GetContent());
        Assert.Equal((3, 2, 4), (In(kiste, "RawMeat"), In(kiste, "MeadBaseTasty"), In(kiste, "Wood")));

        // Alles nehmen: V+ füllt Stapel auf, aber keinen geschlossenen.
        using (Setze("sollavex.gc.schloesser", "2 - Item Lock - Rules", "WhiteStacksTakeNewItems", false))
        {
            Container andere = Kiste(ort + new Vector3(0f, 0f, 5f));
            Lege(andere.GetInventory(), "Stone", 5, 0, 0);
            ItemDrop.ItemData weiss = Lege(Inv, "Stone", 10, 0, 3, 1);
            ItemDrop.ItemData offen = Lege(Inv, "Stone", 1, 1, 3);
            andere.Interact(Spieler, false, false);
            Loop.Frame();
            Gui.OnTakeAll();
            Assert.Equal((10, 6), (weiss.m_stack, offen.m_stack));
        }
    }

    /// <summary>
    /// EpicLoot's favorites treat the armor laid with a trailing 1 as protected and the plain axe
    /// as not, so the sacrifice list leaves out the armor. Enchanting fails with 10 flagged dust
    /// plus 2 plain and succeeds after 3 more. The total drops from 15 to 10 while the flagged
    /// stack stays at 10, so the 5 paid came from plain dust only.
    /// </summary>
    [Fact]
    public void L8_EpicLoot_schuetzt_Fixiertes_und_Rotes_bezahlt_nie()
    {
        Vector3 ort = Ort();
        ItemDrop.ItemData wams = Lege(Inv, "ArmorLeatherChest", 1, 0, 1, 1);
        ItemDrop.ItemData axt = Lege(Inv, "AxeStone", 1, 1, 1);
        Assert.True(ItemFavorites.IsProtected(wams));
        Assert.False(ItemFavorites.IsProtected(axt));
        EnchantingTable tisch = Baue<EnchantingTable>("piece_enchanting_table", ort + new Vector3(2f, 0f, 0f));
        Assert.True(tisch.Interact(Spieler, false, false));
        EnchantingTableUI fenster = EnchantingTableUI.instance;
        List<ItemDrop.ItemData> opfer = fenster.GetSacrificeItems();
        Assert.DoesNotContain(wams, opfer);
        Assert.Contains(axt, opfer);

        ItemDrop.ItemData rot = Lege(Inv, "DustMagic", 10, 2, 3, 2);
        Lege(Inv, "DustMagic", 2, 3, 3);
        Assert.False(fenster.Enchant(axt));
        Lege(Inv, "DustMagic", 3, 4, 3);
        Assert.True(fenster.Enchant(axt));
        Assert.Equal(10, Anzahl(Inv, "DustMagic"));
        Assert.Equal(10, rot.m_stack);
        fenster.Hide();
    }

    /// <summary>
    /// Seven prefabs sit once in the chest and once in inventory row 2. With the Auto-Stack Fix
    /// disabled, OnStackAll leaves all 7 in the inventory. With it enabled, the armor, shield, belt
    /// and dust go to the chest, while the axe, hammer and arrows remain, in that order.
    /// </summary>
    [Fact]
    public void L9_VPlus_Stapeln_nimmt_Ruestung_Schmuck_und_EpicLoot_Material_mit()
    {
        Vector3 ort = Ort();
        Container kiste = Kiste(ort + new Vector3(2f, 0f, 0f));
        string[] sachen = { "ArmorLeatherChest", "ShieldWood", "BeltStrength", "DustMagic", "AxeStone", "Hammer", "ArrowWood" };
        for (int i = 0; i < sachen.Length; i++)
        {
            Lege(kiste.GetInventory(), sachen[i], 1, i % 5, i / 5);
            Lege(Inv, sachen[i], 1, i, 2);
        }
        kiste.Interact(Spieler, false, false);
        Loop.Frame();
        using (Setze("sollavex.gc.schloesser", "1 - Auto-Stack Fix", "Enabled", false))
        {
            Gui.OnStackAll();
            Assert.Equal(7, Inv.NrOfItems());
        }
        Gui.OnStackAll();
        Assert.Equal(new[] { "AxeStone", "Hammer", "ArrowWood" }, Inv.m_inventory.Select(i => i.m_dropPrefab.name));
    }

    /// <summary>
    /// Alt + K is pressed on a and b, the pair the test treats as one group; d gets owner 4242 and
    /// is marked in use. With a open, the nearby list holds only a and c, leaving out b and d. The
    /// items of a and b are summed once: 5 + 7 = 12.
    /// </summary>
    [Fact]
    public void C2_VPlus_zaehlt_eine_offene_Gruppe_einmal()
    {
        Vector3 ort = Ort();
        Container a = Kiste(ort + new Vector3(2f, 0f, 0f)), b = Kiste(ort + new Vector3(4f, 0f, 0f));
        Container c = Kiste(ort + new Vector3(0f, 0f, 3f)), d = Kiste(ort + new Vector3(0f, 0f, -3f));
        foreach (Container k in new[] { a, b }) { Schaue(k); Input.Press(KeyCode.LeftAlt); Druecke(KeyCode.K); Input.Release(KeyCode.LeftAlt); }
        Lege(a.GetInventory(), "Wood", 5, 0, 0);
        Lege(b.GetInventory(), "Wood", 7, 0, 0);
        d.m_nview.GetZDO().SetOwner(4242L);
        d.m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
        a.Interact(Spieler, false, false);
        Loop.Frame();
        List<Container> kisten = InventoryAssistant.GetNearbyChests(Spieler.gameObject, 10f);
        Assert.Equal(new[] { a, c }.OrderBy(k => k.GetInstanceID()), kisten.OrderBy(k => k.GetInstanceID()));
        Assert.Equal(12, InventoryAssistant.GetNearbyChestItemsByContainerList(new List<Container> { a, b }).Sum(i => i.m_stack));
    }

    /// <summary>
    /// Ore is assigned from ein, fuel from gesperrt and output to aus. After 1.2 seconds the queue
    /// holds ein's 3 ore and fremd keeps its 5. gesperrt, carrying gc_noauto, keeps its 9 coal, and
    /// the fuel of 2 matches fremd's 2 coal.
    /// </summary>
    [Fact]
    public void C4_VPlus_Ofen_und_Bienenstock_nutzen_ihre_Kisten()
    {
        Vector3 ort = Ort();
        Smelter ofen = Baue<Smelter>("smelter", ort);
        Container ein = Kiste(ort + new Vector3(3f, 0f, 0f)), fremd = Kiste(ort + new Vector3(-3f, 0f, 0f));
        Container aus = Kiste(ort + new Vector3(0f, 0f, 3f)), andere = Kiste(ort + new Vector3(0f, 0f, -3f));
        Container gesperrt = Kiste(ort + new Vector3(2f, 0f, 2f));
        Lege(ein.GetInventory(), "CopperOre", 3, 0, 0);
        Lege(fremd.GetInventory(), "CopperOre", 5, 0, 0);
        Lege(fremd.GetInventory(), "Coal", 2, 1, 0);
        Lege(gesperrt.GetInventory(), "Coal", 9, 0, 0);
        Lege(andere.GetInventory(), "Copper", 1, 0, 0);
        Weise(ofen.m_nview, "CopperOre", ein);
        Weise(ofen.m_nview, "fuel", gesperrt);
        Weise(ofen.m_nview, "out", aus);
        gesperrt.m_nview.GetZDO().Set("gc_noauto", true);
        Loop.Run(1.2f);
        Assert.Equal(3, ofen.GetQueueSize());
        Assert.Equal(5, In(fremd, "CopperOre"));
        Assert.Equal(2f, ofen.GetFuel());
        Assert.Equal(9, In(gesperrt, "Coal"));

        // Two finished copper are set. The empty switch puts both into aus, the assigned output,
        // while andere keeps its single copper. The beehive, assigned andere as its output, then
        // sends its 3 honey there and none to aus.
        ofen.m_nview.GetZDO().Set(ZDOVars.s_spawnOre, "CopperOre");
        ofen.m_nview.GetZDO().Set(ZDOVars.s_spawnAmount, 2);
        Assert.True(ofen.m_emptyOreSwitch.Interact(Spieler, false, false));
        Assert.Equal((2, 1), (In(aus, "Copper"), In(andere, "Copper")));

        Beehive stock = Baue<Beehive>("piece_beehive", ort + new Vector3(0f, 0f, 6f));
        Loop.Frame();
        Weise(stock.m_nview, "out", andere);
        stock.m_nview.GetZDO().Set(ZDOVars.s_level, 3);
        Assert.True(stock.Interact(Spieler, false, false));
        Assert.Equal((3, 0), (In(andere, "Honey"), In(aus, "Honey")));
    }

    /// <summary>
    /// Without an assignment, the table pays 5 dust from the inventory and the chests: 1 + 3 + 8 =
    /// 12 falls to 0 + 7. Once eins is the material chest, only it pays, so the next enchant fails.
    /// Five added dust then pay for one, and eins ends at 0. That means eins was already empty
    /// after the first enchant, and zwei keeps its 7.
    /// </summary>
    [Fact]
    public void C5_Der_Verzaubertisch_bezahlt_aus_Kisten()
    {
        Vector3 ort = Ort();
        EnchantingTable tisch = Baue<EnchantingTable>("piece_enchanting_table", ort + new Vector3(2f, 0f, 0f));
        Container eins = Kiste(ort + new Vector3(5f, 0f, 0f)), zwei = Kiste(ort + new Vector3(-4f, 0f, 0f));
        Lege(eins.GetInventory(), "DustMagic", 3, 0, 0);
        Lege(zwei.GetInventory(), "DustMagic", 8, 0, 0);
        Lege(Inv, "DustMagic", 1, 0, 3);
        ItemDrop.ItemData axt = Lege(Inv, "AxeStone", 1, 0, 0);
        Loop.Frame();
        tisch.Interact(Spieler, false, false);
        Assert.True(EnchantingTableUI.instance.Enchant(axt));
        Assert.Equal((0, 7), (Anzahl(Inv, "DustMagic"), In(eins, "DustMagic") + In(zwei, "DustMagic")));

        // Mit zugewiesener Kiste zahlt nur sie.
        Weise(tisch.GetComponent<ZNetView>(), "mat", eins);
        Loop.Run(1.1f);
        Assert.False(EnchantingTableUI.instance.Enchant(axt));
        Lege(eins.GetInventory(), "DustMagic", 5, 1, 0);
        Loop.Run(1.1f);
        Assert.True(EnchantingTableUI.instance.Enchant(axt));
        Assert.Equal((0, 7), (In(eins, "DustMagic"), In(zwei, "DustMagic")));
        EnchantingTableUI.instance.Hide();

        // Umschalt+E am Tisch: das Gebäude-Menü mit der Material-Zeile.
        Assert.True(tisch.Interact(Spieler, false, true));
        Assert.NotNull(Zeile(GcLoc.Get("gcss_table_assigned", 1)));
        Assert.NotNull(Zeile(GcLoc.Get("gcss_input_chests", GcLoc.Get("gcss_table_material"), 1)));
        Druecke(KeyCode.Escape);
    }
}
