/*
 * Tests the item lock through the game's own UI and inventory. Alt with a left or right click
 * cycles a white or red lock on an item. Locked stacks then hold out against stacking, take-all,
 * refills, crafting and building costs, and the player's own grave puts them back in their old
 * slots. Alt+L marks a chest as closed to automation. Each test takes a position from Ort(),
 * places items with Lege at explicit grid coordinates, and asserts exact counts, slots and
 * messages. Rule overrides go through Setze inside using blocks, and the Welt collection makes
 * xUnit run these classes one after another.
 */
using System.Linq;
using GC.Shared;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Welt;

[Collection("Welt")]
public class SchloesserTests
{
    /// <summary>
    /// Plugin id and config section handed to Setze when a test overrides a lock rule; the hotbar
    /// test uses the same id with the Auto-Stack Fix section instead.
    /// </summary>
    private const string Schloesser = "sollavex.gc.schloesser";
    private const string Regeln = "2 - Item Lock - Rules";
    private static Inventory Inv => Spieler.GetInventory();

    /// <summary>
    /// Builds a wooden chest at the given point. Unless oeffnen is false, it also interacts with
    /// the chest as the player and advances one frame, so that OnStackAll, OnTakeAll and clicks on
    /// m_containerGrid act on this chest.
    /// </summary>
    private static Container Kiste(Vector3 stelle, bool oeffnen = true)
    {
        Container kiste = Baue<Container>("piece_chest_wood", stelle);
        if (oeffnen) { kiste.Interact(Spieler, false, false); Loop.Frame(); }
        return kiste;
    }

    /// <summary>
    /// A left click goes none to white, white to none and red to white. A right click goes none to
    /// red, white to red and red to none. The six clicks below walk each of these six transitions
    /// once, checking the stage after every click.
    /// </summary>
    [Fact]
    public void L1_Alt_Klick_setzt_und_loest_weisses_und_rotes_Schloss()
    {
        Vector3 ort = Ort();
        ItemDrop.ItemData holz = Lege(Inv, "Wood", 10, 2, 3);
        Gui.Show(null);
        Input.Press(KeyCode.LeftAlt);
        // Both click helpers pass holz.m_gridPos, the slot (2, 3) chosen by Lege, which is the
        // same slot whose badge and tooltip Pruefe reads.
        void Links() => Gui.OnSelectedItem(Gui.m_playerGrid, holz, holz.m_gridPos, InventoryGrid.Modifier.Select);
        void Rechts() => Gui.OnRightClickItem(Gui.m_playerGrid, holz, holz.m_gridPos);
        // Stage 0 means unlocked, 1 locked but not hard-locked, and 2 both. Pruefe advances a
        // frame before reading, then compares the newest message, the GC_LockIcon child of slot
        // (2, 3), its tint and the tooltip.
        void Pruefe(int stufe, string meldung)
        {
            Loop.Frame();
            Assert.Equal(stufe > 0, Gc.IsLocked(holz));
            Assert.Equal(stufe > 1, Gc.IsHardLocked(holz));
            Assert.Equal(meldung, Meldungen.Last());
            InventoryElement platz = Gui.m_playerGrid.GetElement(2, 3);
            Transform abzeichen = platz.transform.Find("GC_LockIcon");
            Assert.Equal(stufe > 0, abzeichen.gameObject.activeSelf);
            if (stufe > 0)
            {
                // Stage 2 expects the red tint (1, 0.28, 0.22) and the red tooltip text; stage 1
                // expects white at 0.95 alpha and the white text.
                Assert.Equal(stufe > 1 ? new Color(1f, 0.28f, 0.22f, 1f) : new Color(1f, 1f, 1f, 0.95f), abzeichen.GetComponent<Image>().color);
                Assert.Contains(GcLoc.Get(stufe > 1 ? "gcl_tooltip_red" : "gcl_tooltip_white"), platz.m_tooltip);
            }
            else Assert.DoesNotContain("Schloss", platz.m_tooltip);
        }
        Links(); Pruefe(1, "Holz: weißes Schloss.");
        Rechts(); Pruefe(2, "Holz: rotes Schloss.");
        Links(); Pruefe(1, "Holz: weißes Schloss.");
        Links(); Pruefe(0, "Holz: Schloss entfernt.");
        Rechts(); Pruefe(2, "Holz: rotes Schloss.");
        Rechts(); Pruefe(0, "Holz: Schloss entfernt.");

        // Ohne Alt nimmt der Klick das Item auf; mit Item in der Hand bleibt Alt+Klick ein Ablegen.
        Input.Release(KeyCode.LeftAlt);
        // With Alt released, a left click starts a drag and m_dragItem holds holz. Pressing Alt
        // and clicking again while it is held only drops it back, so m_dragItem is cleared and no
        // lock is set.
        Links();
        Assert.Same(holz, Gui.m_dragItem);
        Input.Press(KeyCode.LeftAlt);
        Links();
        Assert.Null(Gui.m_dragItem);
        Assert.False(Gc.IsLocked(holz));

        // Auch in der offenen Kiste.
        Container kiste = Kiste(ort + new Vector3(2f, 0f, 0f));
        ItemDrop.ItemData stein = Lege(kiste.GetInventory(), "Stone", 5, 0, 0);
        Gui.OnRightClickItem(Gui.m_containerGrid, stein, stein.m_gridPos);
        Assert.True(Gc.IsHardLocked(stein));
    }

    /// <summary>
    /// The chest starts with 5 Wood. The player has 10 Wood laid with a trailing 1 at (0, 3) and 7
    /// plain Wood at (1, 3). OnStackAll moves only the 7, so the chest reaches 5 + 7 = 12 and the
    /// inventory keeps just the flagged stack.
    /// </summary>
    [Fact]
    public void L2_Fixiertes_bleibt_beim_Stapeln_und_bei_Alles_nehmen()
    {
        Vector3 ort = Ort();
        Container kiste = Kiste(ort + new Vector3(2f, 0f, 0f));
        Lege(kiste.GetInventory(), "Wood", 5, 0, 0);
        ItemDrop.ItemData fixiert = Lege(Inv, "Wood", 10, 0, 3, 1);
        Lege(Inv, "Wood", 7, 1, 3);
        Gui.OnStackAll();
        Assert.Equal(12, Anzahl(kiste.GetInventory(), "Wood"));
        Assert.Equal(new[] { fixiert }, Inv.m_inventory);

        // This chest stone is laid with a trailing 1. Take-all brings the chest's 12 Wood over (10
        // + 12 = 22) but leaves those 3 stone, so the chest ends with that single item.
        Lege(kiste.GetInventory(), "Stone", 3, 4, 1, 1);
        Gui.OnTakeAll();
        Assert.Equal(22, Anzahl(Inv, "Wood"));
        Assert.Equal(3, Anzahl(kiste.GetInventory(), "Stone"));
        Assert.Single(kiste.GetInventory().m_inventory);

        // Laying 1 Wood first gives the chest a Wood stack to match. With ProtectFromStacking off,
        // OnStackAll then moves all 22 Wood, the 10 flagged ones included.
        using (Setze(Schloesser, Regeln, "ProtectFromStacking", false))
        {
            Lege(kiste.GetInventory(), "Wood", 1, 0, 0);
            Gui.OnStackAll();
            Assert.Equal(0, Anzahl(Inv, "Wood"));
        }
    }

    /// <summary>
    /// With WhiteStacksTakeNewItems off, the 5 new Wood form a second stack, giving 10 + 5 = 15 in
    /// all. After the using block, the default lets the next 3 Wood join the flagged stack: 10 + 3
    /// = 13.
    /// </summary>
    [Fact]
    public void L3_Geschlossene_Stapel_nehmen_keine_neuen_Items()
    {
        Vector3 ort = Ort();
        ItemDrop.ItemData weiss = Lege(Inv, "Wood", 10, 0, 3, 1);
        using (Setze(Schloesser, Regeln, "WhiteStacksTakeNewItems", false))
        {
            Inv.AddItem(Item("Wood", 5));
            Assert.Equal(10, weiss.m_stack);
            Assert.Equal(15, Anzahl(Inv, "Wood"));
        }
        Inv.AddItem(Item("Wood", 3));
        Assert.Equal(13, weiss.m_stack);

        // Rot nimmt nichts, auch nicht über Alles nehmen an genau seinen Platz.
        ItemDrop.ItemData rot = Lege(Inv, "Stone", 10, 5, 3, 2);
        Inv.AddItem(Item("Stone", 4));
        Container kiste = Kiste(ort + new Vector3(2f, 0f, 0f));
        Lege(kiste.GetInventory(), "Stone", 4, 5, 3);
        // The try/finally turns ValheimPlus merging back on even if OnTakeAll throws. The total
        // then reaches red 10 + 4 added + the chest's 4 = 18, while the red stack stays at 10.
        var vplus = ValheimPlus.Configurations.Configuration.Current.Inventory;
        vplus.mergeWithExistingStacks = false;
        try { Gui.OnTakeAll(); }
        finally { vplus.mergeWithExistingStacks = true; }
        Assert.Equal(10, rot.m_stack);
        Assert.Equal(18, Anzahl(Inv, "Stone"));

        // Ein volles Inventar hat für Stein keinen Platz mehr, solange der rote Stapel zu ist.
        Inv.m_inventory.RemoveAll(i => i != rot);
        // The loop covers x 0 to 7 and y 0 to 3, which is 32 slots. Index 29 maps to (29 % 8, 29 /
        // 8) = (5, 3), the red stack's slot, so hammers fill the other 31 and no slot is free.
        for (int i = 0; i < 32; i++) if (i != 29) Lege(Inv, "Hammer", 1, i % 8, i / 8);
        Assert.False(Inv.CanAddItem(Item("Stone", 5)));
        // Only with RedStacksTakeNewItems on can 5 stone enter the full inventory, and the red
        // stack is the only stone stack left for them.
        using (Setze(Schloesser, Regeln, "RedStacksTakeNewItems", true)) Assert.True(Inv.CanAddItem(Item("Stone", 5)));
    }

    /// <summary>
    /// CountItems still reports all 10 hide, yet the requirement row reads 4/6, because only the 4
    /// plain hide count. The first DoCrafting therefore makes nothing. Two more hide make 6 usable
    /// and the armor is crafted from exactly those, so the 6-hide stack laid with a trailing 2 is
    /// the only hide left.
    /// </summary>
    [Fact]
    public void L4_Rot_fixierte_Items_zahlen_nie_beim_Craften_und_Bauen()
    {
        Vector3 ort = Ort();
        ItemDrop.ItemData rot = Lege(Inv, "DeerHide", 6, 0, 3, 2);
        Lege(Inv, "DeerHide", 4, 1, 3);
        Assert.Equal(10, Inv.CountItems("$item_deerhide"));
        // Single() requires the item database to hold exactly one recipe; that recipe is used both
        // to craft and to upgrade.
        Recipe rezept = ObjectDB.instance.m_recipes.Single();
        Gui.SetRecipe(rezept);
        Assert.Equal("4/6", Gui.m_recipeRequirementList[0].GetComponent<Text>().text);
        Gui.DoCrafting(Spieler);
        Assert.Equal(0, Anzahl(Inv, "ArmorLeatherChest"));
        Inv.AddItem(Item("DeerHide", 2));
        Gui.DoCrafting(Spieler);
        Assert.Equal(1, Anzahl(Inv, "ArmorLeatherChest"));
        Assert.Equal(new[] { rot }, Inv.m_inventory.Where(i => i.m_shared.m_name == "$item_deerhide"));
        Assert.Equal(6, rot.m_stack);

        // Verbessern: das neue Item liegt am alten Platz und behält das Schloss.
        ItemDrop.ItemData wams = Inv.m_inventory.Single(i => i.m_shared.m_name == "$item_chest_leather");
        // Setting gc_locked to "1" flags the crafted armor. After the upgrade, the quality-2 item
        // at the same slot is locked but not hard-locked, so the flag carried over to the new
        // item.
        wams.m_customData["gc_locked"] = "1";
        Vector2i platz = wams.m_gridPos;
        Inv.AddItem(Item("DeerHide", 2));
        Gui.SetRecipe(rezept, wams);
        Gui.DoCrafting(Spieler);
        ItemDrop.ItemData neu = Inv.GetItemAt(platz.x, platz.y);
        Assert.Equal(2, neu.m_quality);
        Assert.True(Gc.IsLocked(neu) && !Gc.IsHardLocked(neu));
        Assert.Equal(6, rot.m_stack);

        // Bauen: rotes Holz allein reicht nicht für die Wand.
        ItemDrop.ItemData holz = Lege(Inv, "Wood", 10, 7, 3, 2);
        Piece wand = ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>();
        Assert.Null(Spieler.PlacePiece(wand, ort + new Vector3(3f, 0f, 0f)));
        Inv.AddItem(Item("Wood", 2));
        Assert.NotNull(Spieler.PlacePiece(wand, ort + new Vector3(3f, 0f, 0f)));
        Assert.Equal(10, Anzahl(Inv, "Wood"));
        Assert.Equal(10, holz.m_stack);
    }

    /// <summary>
    /// CreateTombStone empties the inventory into a grave, and resin then takes the Wood's old slot
    /// (5, 2). Take-all from the player's own grave puts the Wood back at (5, 2) and the axe at (0,
    /// 0), and the plain stone returns to the still-free (1, 3). The resin ends elsewhere in the
    /// inventory and the grave is left empty.
    /// </summary>
    [Fact]
    public void L5_Eigener_Grabstein_legt_Fixiertes_an_den_alten_Platz()
    {
        Ort();
        ItemDrop.ItemData holz = Lege(Inv, "Wood", 10, 5, 2, 1);
        ItemDrop.ItemData axt = Lege(Inv, "AxeStone", 1, 0, 0, 2);
        Lege(Inv, "Stone", 5, 1, 3);
        Container grab = Spieler.CreateTombStone().GetComponent<Container>();
        Assert.Empty(Inv.m_inventory);
        ItemDrop.ItemData harz = Lege(Inv, "Resin", 3, 5, 2);
        grab.Interact(Spieler, false, false);
        Loop.Frame();
        Gui.OnTakeAll();
        Assert.Same(holz, Inv.GetItemAt(5, 2));
        Assert.Same(axt, Inv.GetItemAt(0, 0));
        Assert.Equal(5, Inv.GetItemAt(1, 3).m_stack);
        Assert.Contains(harz, Inv.m_inventory);
        Assert.NotEqual(new Vector2i(5, 2), harz.m_gridPos);
        Assert.Empty(grab.GetInventory().m_inventory);
        Assert.Contains(GcLoc.Get("gcl_grave_moved", 2, 1), Meldungen);
    }

    /// <summary>
    /// Wood and stone are both laid with a trailing 1, and every slot is filled before looting.
    /// Take-all swaps the hammer at (5, 2) into the grave to restore the Wood, but the equipped
    /// shield keeps (6, 2). As a result, the stone stays in the grave beside the hammer.
    /// </summary>
    [Fact]
    public void L5_Volles_Inventar_und_fremder_Grabstein()
    {
        Ort();
        ItemDrop.ItemData holz = Lege(Inv, "Wood", 10, 5, 2, 1);
        ItemDrop.ItemData stein = Lege(Inv, "Stone", 10, 6, 2, 1);
        Container grab = Spieler.CreateTombStone().GetComponent<Container>();
        // i == 22 maps to (22 % 8, 22 / 8) = (6, 2), the stone's old slot, so the shield lands
        // exactly there.
        for (int i = 0; i < 32; i++) Lege(Inv, i == 22 ? "ShieldWood" : "Hammer", 1, i % 8, i / 8);
        ItemDrop.ItemData hammer = Inv.GetItemAt(5, 2), schild = Inv.GetItemAt(6, 2);
        Spieler.EquipItem(schild);
        grab.Interact(Spieler, false, false);
        Loop.Frame();
        Gui.OnTakeAll();
        Assert.Same(holz, Inv.GetItemAt(5, 2));
        Assert.Same(schild, Inv.GetItemAt(6, 2));
        Assert.Equal(new[] { hammer, stein }, grab.GetInventory().m_inventory.OrderBy(i => i.m_shared.m_name));
        Assert.Contains(GcLoc.Get("gcl_grave_moved", 1, 0), Meldungen);
        Assert.Contains(GcLoc.Get("gcl_grave_kept", 1), Meldungen);

        // Der Grabstein eines anderen: einfach alles nehmen, auch das Fixierte.
        Gui.Hide();
        Inv.m_inventory.Clear();
        Lege(Inv, "Resin", 3, 6, 2);
        // Setup assigns owner id 4242. Take-all then empties the grave without restoring slots:
        // the stone goes anywhere and the resin keeps (6, 2).
        grab.GetComponent<TombStone>().Setup("Olaf", 4242L);
        grab.Interact(Spieler, false, false);
        Loop.Frame();
        Gui.OnTakeAll();
        Assert.Empty(grab.GetInventory().m_inventory);
        Assert.Contains(stein, Inv.m_inventory);
        Assert.Equal("$item_resin", Inv.GetItemAt(6, 2).m_shared.m_name);
    }

    /// <summary>
    /// The chest is built but not opened. Looking at it and pressing L with LeftAlt toggles its
    /// automation lock; the hover text then names the lock and the key pair L + LeftAlt, and a
    /// second press clears it.
    /// </summary>
    [Fact]
    public void L6_Alt_L_sperrt_eine_Kiste_fuer_die_Automatik()
    {
        Vector3 ort = Ort();
        Container kiste = Kiste(ort + new Vector3(2f, 0f, 0f), false);
        Schaue(kiste);
        Input.Press(KeyCode.LeftAlt);
        Druecke(KeyCode.L);
        Assert.True(Gc.IsAutoLocked(kiste));
        Assert.Equal(GcLoc.Get("gcl_chest_locked"), Meldungen.Last());
        Assert.Contains(GcLoc.Get("gcl_hover_locked"), kiste.GetHoverText());
        Assert.Contains(GcLoc.Get("gcl_hover_key", "L + LeftAlt"), kiste.GetHoverText());
        Druecke(KeyCode.L);
        Assert.False(Gc.IsAutoLocked(kiste));
        Assert.Equal(GcLoc.Get("gcl_chest_unlocked"), Meldungen.Last());
        Assert.DoesNotContain(GcLoc.Get("gcl_hover_locked"), kiste.GetHoverText());

        // Beim Schreiben im Chat zählen die Tasten nicht.
        Chat.instance.m_focused = true;
        Druecke(KeyCode.L);
        Chat.instance.m_focused = false;
        Assert.False(Gc.IsAutoLocked(kiste));

        // In der Schutzzone eines anderen ändert sich nichts.
        Baue("guard_stone", ort + new Vector3(0f, 0f, 3f)).GetComponent<Piece>().SetCreator(4242L);
        Druecke(KeyCode.L);
        Assert.False(Gc.IsAutoLocked(kiste));
        Assert.DoesNotContain(GcLoc.Get("gcl_chest_locked"), Meldungen.Skip(2));
    }

    /// <summary>
    /// Row 0 is the hotbar. The chest holds 1 Wood and the player has 5 Wood at (2, 0) and 5 at (2,
    /// 3). OnStackAll moves only the lower stack (1 + 5 = 6) and leaves the hotbar stack unchanged
    /// in count and slot, until ProtectHotbar is turned off.
    /// </summary>
    [Fact]
    public void L9_Die_Schnellleiste_bleibt_beim_Stapeln_ganz()
    {
        Vector3 ort = Ort();
        Container kiste = Kiste(ort + new Vector3(2f, 0f, 0f));
        Lege(kiste.GetInventory(), "Wood", 1, 0, 0);
        ItemDrop.ItemData leiste = Lege(Inv, "Wood", 5, 2, 0);
        Lege(Inv, "Wood", 5, 2, 3);
        Gui.OnStackAll();
        Assert.Equal(6, Anzahl(kiste.GetInventory(), "Wood"));
        Assert.Equal(new[] { leiste }, Inv.m_inventory);
        Assert.Equal(5, leiste.m_stack);
        Assert.Equal(new Vector2i(2, 0), leiste.m_gridPos);
        using (Setze(Schloesser, "1 - Auto-Stack Fix", "ProtectHotbar", false))
        {
            Gui.OnStackAll();
            Assert.Empty(Inv.m_inventory);
        }
    }
}
