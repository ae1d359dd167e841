/*
 * Tests for the shared core of all modules. They check the master switch that turns every module
 * off, the client rule that a module runs only after the server names it via the GC_Kern_Module
 * RPC, and Guard, which logs a repeated exception once. They also cover the F7 settings menu, the
 * one-time import of settings from the older combined config file, and that every text key in the
 * source has a German text. Changes go through Setze or the menu and are checked with Eintrag and
 * the menu rows.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using GC.Shared;
using UnityEngine;
using Xunit;
using static Welt;

[Collection("Welt")]
public class KernTests
{
    private const string Kern = "sollavex.gc.kern";

    [Fact]
    public void K1_Hauptschalter_schaltet_die_Module_ab()
    {
        Vector3 ort = Ort();
        Container kiste = Baue<Container>("piece_chest_wood", ort + new Vector3(2f, 0f, 0f));
        ItemDrop.ItemData holz = Lege(Spieler.GetInventory(), "Wood", 10, 0, 3);
        string linkZeile = GcLoc.Get("gclc_hover_key", "K + LeftAlt");
        // The inventory is opened and LeftAlt is held, the lock modifier, so a Select on an item
        // would lock it.
        Gui.Show(null);
        Input.Press(KeyCode.LeftAlt);
        using (Setze(Kern, "0 - Kern", "Enabled", false))
        {
            // With the core off, Alt-selecting the wood starts an ordinary drag instead of a lock;
            // the drag is cleared afterwards.
            Gui.OnSelectedItem(Gui.m_playerGrid, holz, holz.m_gridPos, InventoryGrid.Modifier.Select);
            Assert.False(Gc.IsLocked(holz));
            Assert.Same(holz, Gui.m_dragItem);
            Gui.SetupDragItem(null, null, 1);
            // The 0.6 s run lets the chest's hover text refresh before it is checked for the
            // link-key line.
            Loop.Run(0.6f);
            Assert.DoesNotContain(linkZeile, kiste.GetHoverText());

            // Bäume und Basis-Essen ruhen auch: kein Nachwachsen, voller Hunger an der Werkbank, im Menü beide aus.
            GC.ValheimPlusPlus.TreeRegrow.RegrowStub stumpf = BaeumeTests.Faelle("Beech1", ort + new Vector3(5f, 0f, 5f));
            Baue("piece_workbench", ort + new Vector3(12f, 40f, 0f));
            Assert.Equal(10f, BasisEssenTests.Verlust(Spieler), 3);
            Loop.Run(1f);
            Assert.Equal(0L, BaeumeTests.Zdo(stumpf).GetLong("gc_regrow_at"));
            // F7 opens the menu, where both modules are marked as off; the second F7 closes it.
            Druecke(KeyCode.F7);
            Assert.NotNull(Zeile("GC_Baeume 1.6.0  (Aus)"));
            Assert.NotNull(Zeile("GC_BasisEssen 1.6.0  (Aus)"));
            Druecke(KeyCode.F7);
        }
        // Outside the using block the same action locks the item, and the chest hover shows the
        // link key again.
        Gui.OnSelectedItem(Gui.m_playerGrid, holz, holz.m_gridPos, InventoryGrid.Modifier.Select);
        Assert.True(Gc.IsLocked(holz));
        Loop.Run(0.6f);
        Assert.Contains(linkZeile, kiste.GetHoverText());
    }

    [Fact]
    public void K1_Als_Client_laeuft_ein_Modul_erst_wenn_der_Server_es_hat()
    {
        Vector3 ort = Ort();
        Container kiste = Baue<Container>("piece_chest_wood", ort + new Vector3(2f, 0f, 0f));
        Switch schalter = Baue<Smelter>("smelter", ort + new Vector3(-3f, 0f, 0f)).m_addOreSwitch;
        string linkZeile = GcLoc.Get("gclc_hover_key", "K + LeftAlt");
        // ZRpc.Pair gives two connected ends: this instance talks through zumServer, and the test
        // speaks as server through beimServer.
        var (zumServer, beimServer) = ZRpc.Pair();
        var peer = new ZNetPeer(zumServer, 77L);
        // Clearing m_isServer makes this instance a client, so the modules wait for the server's
        // list.
        ZNet.instance.m_isServer = false;
        try
        {
            ZNet.instance.OnNewConnection(peer);
            Loop.Run(0.6f);
            Assert.DoesNotContain(linkZeile, kiste.GetHoverText());
            beimServer.Invoke("GC_Kern_Module", "schloesser,baeume");
            Loop.Run(0.6f);
            Assert.DoesNotContain(linkZeile, kiste.GetHoverText());
            // The list lacks kisten, so neither the chest link line nor the smelter switch text
            // appears.
            Assert.DoesNotContain(GcLoc.Get("gcss_hover"), schalter.GetHoverText());
            // A second announcement replaces the first; now kisten is included and both texts
            // appear.
            beimServer.Invoke("GC_Kern_Module", "schloesser,kisten");
            Loop.Run(0.6f);
            Assert.Contains(linkZeile, kiste.GetHoverText());
            Assert.Contains(GcLoc.Get("gcss_hover"), schalter.GetHoverText());
        }
        finally
        {
            // The server role is restored and the fake peer dropped even when an assertion fails.
            ZNet.instance.m_isServer = true;
            ZNet.instance.Disconnect(peer);
        }

        // Der Server nennt einem neuen Client alle seine Module.
        var (zumClient, beimClient) = ZRpc.Pair();
        string gesagt = null;
        // The handler on the client end records the list the server sends on connection; the test
        // sorts it because order is not fixed.
        beimClient.Register<string>("GC_Kern_Module", (rpc, ids) => gesagt = ids);
        var client = new ZNetPeer(zumClient, 78L);
        ZNet.instance.OnNewConnection(client);
        ZNet.instance.Disconnect(client);
        Assert.Equal(new[] { "baeume", "basisessen", "kisten", "schloesser" }, gesagt.Split(',').OrderBy(s => s));
    }

    [Fact]
    public void K1_Guard_meldet_eine_Ausnahme_einmal_und_laeuft_weiter()
    {
        // Lines logged earlier are counted first, so only this test's new line is measured: three
        // throwing calls give one log entry and no exception escapes.
        int vorher = Log.Count(l => l.Contains("GuardTest"));
        for (int i = 0; i < 3; i++)
            GC.ValheimPlusPlus.ModKisten.Plugin.Module!.Guard("GuardTest", () => throw new System.InvalidOperationException("kaputt"));
        Assert.Equal(vorher + 1, Log.Count(l => l.Contains("GuardTest") && l.Contains("kaputt")));
    }

    [Fact]
    public void K2_Menue_zeigt_die_Module_und_aendert_ihre_Einstellungen()
    {
        Ort();
        Druecke(KeyCode.F7);
        Assert.NotNull(Zeile(GcLoc.Get("gck_title")).GetComponentInParent<Canvas>());
        // A row's grandparent is the menu content, which must be the ScrollRect's content.
        var inhalt = (RectTransform)Zeile("GC_Kisten 1.6.0").transform.parent.parent;
        Assert.Same(inhalt, inhalt.parent.GetComponent<UnityEngine.UI.ScrollRect>().content);
        // Every row has its own y position, so no two rows overlap.
        Assert.Equal(inhalt.childCount, Enumerable.Range(0, inhalt.childCount).Select(i => ((RectTransform)inhalt.GetChild(i)).anchoredPosition.y).Distinct().Count());
        string[] koepfe = Object.FindObjectsOfType<UnityEngine.UI.Text>().Select(t => t.text).Where(t => t.StartsWith("GC_")).ToArray();
        Assert.Equal(new[] { "GC_Schloesser 1.6.0", "GC_Kisten 1.6.0", "GC_Baeume 1.6.0", "GC_BasisEssen 1.6.0" }, koepfe);

        using (Setze("sollavex.gc.basisessen", "6 - Base Hunger", "Enabled", false))
        {
            // The menu reads settings when it opens, so it is closed and reopened to show the
            // change.
            Druecke(KeyCode.F7);
            Druecke(KeyCode.F7);
            Assert.NotNull(Zeile("GC_BasisEssen 1.6.0  (Aus)"));
        }
        // Klicke presses the named button on a row; "Umschalten" flips ItemsEnabled off and on
        // again.
        Klicke(Zeile("Items fixieren: An"), "Umschalten");
        Assert.False((bool)Eintrag("sollavex.gc.schloesser", "2 - Item Lock", "ItemsEnabled").BoxedValue);
        Klicke(Zeile("Items fixieren: Aus"), "Umschalten");
        Assert.True((bool)Eintrag("sollavex.gc.schloesser", "2 - Item Lock", "ItemsEnabled").BoxedValue);

        // One "+" raises MaxDistance by 5 m (40 to 45) and RandomSpread by 0.05 (0.25 to 0.3);
        // each "−" sets the value back.
        Klicke(Zeile("    Größte Entfernung: 40 m"), "+");
        Assert.Equal(45f, Eintrag("sollavex.gc.kisten", "3 - Linked Chests", "MaxDistance").BoxedValue);
        Klicke(Zeile("    Größte Entfernung: 45 m"), "−");
        Klicke(Zeile("    Zufällige Abweichung: 0.25"), "+");
        Assert.Equal(0.3f, (float)Eintrag("sollavex.gc.baeume", "5 - Tree Regrow", "RandomSpread").BoxedValue, 4);
        Klicke(Zeile("    Zufällige Abweichung: 0.3"), "−");
        using (Setze("sollavex.gc.basisessen", "6 - Base Hunger", "WardPercent", 100))
        {
            Druecke(KeyCode.F7);
            Druecke(KeyCode.F7);
            // 100 % is the upper limit: "+" leaves WardPercent at 100.
            Klicke(Zeile("    Im Bereich eines Wächtersteins: 100 %"), "+");
            Assert.Equal(100, Eintrag("sollavex.gc.basisessen", "6 - Base Hunger", "WardPercent").BoxedValue);
        }
        // The lock key row has no buttons, and the link key appears as "L + LeftAlt".
        Assert.Empty(Knoepfe(Zeile("    Taste zum Fixieren: LeftAlt")));
        Assert.NotNull(Zeile("    Taste: L + LeftAlt"));

        // Das eigenständige Mod ist geladen: gesperrt samt Unterzeilen; ohne ValheimPlus fehlen die V+-Zeilen.
        PluginInfo vplus = Chainloader.PluginInfos["org.bepinex.plugins.valheim_plus"];
        Chainloader.PluginInfos["sollavex.gc_itemlock"] = new PluginInfo();
        Chainloader.PluginInfos.Remove("org.bepinex.plugins.valheim_plus");
        try
        {
            Druecke(KeyCode.F7);
            Druecke(KeyCode.F7);
            // While the standalone item-lock plugin is loaded, its row and subrows have no
            // buttons, and rows that need ValheimPlus are left out.
            Assert.Empty(Knoepfe(Zeile("Items fixieren: An  (blockiert durch GC_ItemLock)")));
            Assert.Empty(Knoepfe(Zeile("    Fixierte nie einlagern: An")));
            Assert.Null(Zeile("Kisten für die Automatik sperren"));
            Assert.Null(Zeile("Ein- und Ausgangskisten"));
            Assert.NotNull(Zeile("Gebäude-Menü: An"));
        }
        finally
        {
            Chainloader.PluginInfos.Remove("sollavex.gc_itemlock");
            Chainloader.PluginInfos["org.bepinex.plugins.valheim_plus"] = vplus;
        }
        Druecke(KeyCode.F7);
        Assert.Null(Zeile(GcLoc.Get("gck_title")));
    }

    [Fact]
    public void K3_Alte_Einstellungen_werden_beim_ersten_Start_uebernommen()
    {
        // The 90 comes from the older combined config and was written into the module's own file;
        // exactly one setting was imported.
        Assert.Equal(90f, Eintrag("sollavex.gc.baeume", "5 - Tree Regrow", "FallbackMinutes").BoxedValue);
        Assert.Contains("FallbackMinutes = 90", File.ReadAllText(Path.Combine(Paths.ConfigPath, "sollavex.gc.baeume.cfg")));
        Assert.Contains(Log, l => l.Contains("GC_Baeume") && l.Contains("1 Einstellungen aus sollavex.valheimplusplus.cfg übernommen."));
        // GC_Kisten hatte schon eine eigene Datei: sein Wert bleibt, übernommen wird nichts.
        Assert.Equal(40f, Eintrag("sollavex.gc.kisten", "3 - Linked Chests", "MaxDistance").BoxedValue);
        Assert.DoesNotContain(Log, l => l.Contains("GC_Kisten") && l.Contains("übernommen"));
        Assert.Contains(Log, l => l.Contains("GC_Schloesser") && l.Contains("0 Einstellungen aus"));
    }

    [Fact]
    public void K4_Jeder_Textschluessel_im_Code_hat_einen_deutschen_Text()
    {
        string src = Path.Combine(Directory.GetCurrentDirectory(), "src");
        // From the test binaries' folder the loop goes up one directory at a time until a sibling
        // "src" folder exists.
        for (string dir = System.AppContext.BaseDirectory; !Directory.Exists(src); dir = Path.GetDirectoryName(dir))
            src = Path.Combine(Path.GetDirectoryName(dir), "src");
        string code = string.Concat(Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));
        // Keys are quoted literals with the listed prefixes, plus the names passed to Main or Sub,
        // given a "vpp_" prefix; duplicates are removed.
        var schluessel = Regex.Matches(code, "\"((?:gcl|gclc|gcss|gctr|gck)_[a-z_]+)\"").Select(m => m.Groups[1].Value)
            .Concat(Regex.Matches(code, @"\.(?:Main|Sub)\(""([a-z_]+)""").Select(m => "vpp_" + m.Groups[1].Value)).Distinct().ToList();
        // More than 90 keys must be found, so a broken pattern or an empty folder cannot pass the
        // test.
        Assert.True(schluessel.Count > 90, $"nur {schluessel.Count} Schlüssel gefunden");
        foreach (string key in schluessel)
        {
            // Four dummy arguments fill any placeholders; a result equal to the key counts as a
            // missing text, and a leftover brace as an unfilled placeholder.
            string text = GcLoc.Get(key, "A", "B", "C", "D");
            Assert.True(text != key && !text.Contains("{"), $"{key}: {text}");
        }
        Assert.Equal("Verbunden: die Gruppe hat jetzt 3 Kisten.", GcLoc.Get("gclc_linked", 3));
    }
}
