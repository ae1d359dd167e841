/*
 * Tests for the tree-regrow module, run in the shared "Welt" test world. Faelle instantiates a
 * tree prefab, fells it with one hit and returns the stump that appears at the same spot. The
 * stump's ZDO holds the tree prefab name under gc_regrow_tree and the due time in ticks under
 * gc_regrow_at. Rest and Warte read that due time and move network time past it. The tests cover
 * setup at scene start, timing from sapling data, fixed, fallback and spread times, blocked,
 * missing and disabled cases, and the stump's hover text.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using GC.Shared;
using GC.ValheimPlusPlus.TreeRegrow;
using UnityEngine;
using Xunit;
using static Welt;

[Collection("Welt")]
public class BaeumeTests
{
    /// <summary>
    /// Settings group for the module under test; together with Abschnitt it addresses a setting
    /// that Setze changes for the length of a using block.
    /// </summary>
    private const string Baeume = "sollavex.gc.baeume";
    private const string Abschnitt = "5 - Tree Regrow";

    // Fällt den Baum und gibt den Stumpf zurück, der an seiner Stelle steht.
    internal static RegrowStub Faelle(string baum, Vector3 stelle, float groesse = 1f)
    {
        // The new tree is scaled uniformly, so B2 can check that the regrown tree keeps the same
        // scale.
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(baum), stelle, Quaternion.identity);
        go.transform.localScale = new Vector3(groesse, groesse, groesse);
        // One 1000-point hit is used to fell the tree in a single call, and one frame then runs
        // before the stump is searched for.
        go.GetComponent<TreeBase>().Damage(new HitData { m_damage = 1000f });
        Loop.Frame();
        // Single throws if no stump, or more than one, lies within 1 cm of the spot, so every call
        // within a test uses a different position.
        return Object.FindObjectsOfType<RegrowStub>().Single(s => Vector3.Distance(s.transform.position, stelle) < 0.01f);
    }

    internal static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    // Sekunden bis zum Nachwachsen, nach dem ersten Check.
    private static double Rest(RegrowStub stumpf)
    {
        Loop.Run(11f, 0.5f);
        // The stored due time minus current network time, in .NET ticks (10,000,000 per second),
        // gives the seconds left; 30,000,000,000 ticks give 3000 s. The 11 s run in half-second
        // steps comes first, so the module's first check has written gc_regrow_at.
        return (Zdo(stumpf).GetLong("gc_regrow_at") - ZNet.instance.GetTime().Ticks) / 1e7;
    }

    private static void Warte(double sekunden)
    {
        // Network time jumps ahead by the given seconds, then 16 s of frames run so that a
        // periodic check sees the passed due time and acts on it.
        ZNet.instance.SetNetTime(ZNet.instance.m_netTime + sekunden);
        Loop.Run(16f, 0.5f);
    }

    [Fact]
    public void B1_Stumpf_und_Setzling_werden_beim_Start_der_Szene_zugeordnet()
    {
        // 50-83 minutes is 3000-4980 s; B2 checks its measured wait against this range with a
        // little slack.
        const string Zeile = "Bäume wachsen nach: 3 Stumpf-Arten, Setzling-Zeiten für 2 Bäume: Beech1 50-83 Min., Pine_tree 50-83 Min.";
        Assert.Contains(Log, l => l.Contains(Zeile));

        // Eine zweite Szene (neue Welt geladen): jeder Stumpf behält genau einen RegrowStub.
        ZNetScene erste = ZNetScene.instance;
        var go = new GameObject("_ZNetScene2");
        // The object is inactive while ZNetScene is added, so Unity runs its Awake only at
        // SetActive(true), after the prefab list has been copied in.
        go.SetActive(false);
        go.AddComponent<ZNetScene>().m_prefabs.AddRange(erste.m_prefabs);
        go.SetActive(true);
        // The first scene is made the singleton again, and the second is destroyed.
        ZNetScene.instance = erste;
        Object.Destroy(go);
        foreach (string stumpf in new[] { "BeechStub", "Pinetree_01_Stub", "OakStub" })
            Assert.Single(erste.GetPrefab(stumpf).GetComponentsInChildren<RegrowStub>(true));
        // Setup logs its summary again for the second scene, but the notice about OakStub's
        // existing HoverText is logged only once.
        Assert.Equal(2, Log.Count(l => l.Contains(Zeile)));
        Assert.Single(Log, l => l.Contains("Stumpf OakStub hat schon HoverText"));
    }

    [Fact]
    public void B2_Gefaellter_Baum_waechst_nach_der_Zeit_seines_Setzlings_nach()
    {
        Vector3 stelle = Ort() + new Vector3(5f, 0f, 5f);
        RegrowStub stumpf = Faelle("Beech1", stelle, 1.3f);
        Assert.Equal("Beech1", Zdo(stumpf).GetString("gc_regrow_tree"));
        double rest = Rest(stumpf);
        // Range 2990-5000 s covers the logged 3000-4980 s sapling time with a margin.
        Assert.InRange(rest, 2990.0, 5000.0);

        Warte(rest + 1.0);
        // Unity's overloaded == reports a destroyed object as null, so this checks that the stump
        // was removed.
        Assert.True(stumpf == null);
        TreeBase baum = Object.FindObjectsOfType<TreeBase>().Single(t => Vector3.Distance(t.transform.position, stelle) < 0.01f);
        Assert.Equal("Beech1", Utils.GetPrefabName(baum.gameObject));
        // Compared to three decimals, the regrown tree has the 1.3 scale of the felled one.
        Assert.Equal(1.3f, baum.transform.localScale.x, 3);
        Assert.True(baum.m_growStarted >= 0f);
    }

    [Fact]
    public void B2_Feste_Zeit_Ersatzzeit_und_Streuung()
    {
        Vector3 ort = Ort();
        using (Setze(Baeume, Abschnitt, "RandomSpread", 0f))
        {
            using (Setze(Baeume, Abschnitt, "OverrideMinutes", 30f))
                Assert.InRange(Rest(Faelle("Beech1", ort)), 1790.0, 1800.0);
            // Oak1 is not among the trees with sapling times, so the fallback applies: 5390-5400 s
            // is 90 minutes, the FallbackMinutes value that K3 checks.
            Assert.InRange(Rest(Faelle("Oak1", ort + new Vector3(3f, 0f, 0f))), 5390.0, 5400.0);
        }
        using (Setze(Baeume, Abschnitt, "RandomSpread", 0.5f))
        {
            // Four oaks 3 m apart; a spread of 0.5 around 5400 s gives 2700-8100 s, and 2690 adds
            // slack.
            double[] zeiten = Enumerable.Range(1, 4).Select(i => Rest(Faelle("Oak1", ort + new Vector3(0f, 0f, 3f * i)))).ToArray();
            Assert.All(zeiten, z => Assert.InRange(z, 2690.0, 8100.0));
            // A gap of more than 60 s between the fastest and slowest oak shows that the spread is
            // really applied per stump.
            Assert.True(zeiten.Max() - zeiten.Min() > 60.0);
        }
    }

    [Fact]
    public void B2_Hindernis_fehlender_Baum_und_ungefaellter_Stumpf()
    {
        Vector3 ort = Ort();
        // Ein Bauteil auf dem Stumpf: er bleibt, zehn Minuten später wird es wieder versucht.
        RegrowStub verbaut = Faelle("Beech1", ort);
        double rest = Rest(verbaut);
        // The chest on the stump blocks regrowth: the stump stays, and the due time moves ten
        // minutes (600 s) forward.
        Baue("piece_chest_wood", ort);
        Warte(rest + 1.0);
        Assert.True(verbaut != null);
        Assert.InRange((Zdo(verbaut).GetLong("gc_regrow_at") - ZNet.instance.GetTime().Ticks) / 1e7, 580.0, 600.0);

        // Das Baum-Prefab gibt es nicht mehr: Warnung, eine Stunde später wieder.
        RegrowStub verwaist = Faelle("Pine_tree", ort + new Vector3(10f, 0f, 0f));
        rest = Rest(verwaist);
        GameObject kiefer = ZNetScene.instance.GetPrefab("Pine_tree");
        // Removing the prefab from the scene list makes the tree lookup fail; finally puts it back
        // so later tests can still use it.
        ZNetScene.instance.m_prefabs.Remove(kiefer);
        try { Warte(rest + 1.0); }
        finally { ZNetScene.instance.m_prefabs.Add(kiefer); }
        Assert.True(verwaist != null);
        Assert.Contains(Log, l => l.Contains("Kein Baum für Stumpf Pinetree_01_Stub gefunden"));
        // After the missing-prefab warning, the next try is one hour (3600 s) away.
        Assert.InRange((Zdo(verwaist).GetLong("gc_regrow_at") - ZNet.instance.GetTime().Ticks) / 1e7, 3580.0, 3600.0);

        // Ein Stumpf, den kein Fällen erzeugt hat, und Stümpfe bei ausgeschaltetem oder eigenständigem Mod: nie.
        RegrowStub einfach = Object.Instantiate(ZNetScene.instance.GetPrefab("BeechStub"), ort + new Vector3(20f, 0f, 0f), Quaternion.identity)
            .GetComponent<RegrowStub>();
        // With the module disabled, the check never writes a due time, so GetLong returns 0.
        using (Setze(Baeume, Abschnitt, "Enabled", false))
        {
            RegrowStub aus = Faelle("Beech1", ort + new Vector3(30f, 0f, 0f));
            Rest(aus);
            Assert.Equal(0L, Zdo(aus).GetLong("gc_regrow_at"));
        }
        // An entry for the standalone plugin in the loaded-plugin list makes this module stand
        // down; finally removes it again.
        Chainloader.PluginInfos["sollavex.gc_treeregrow"] = new BepInEx.PluginInfo();
        try
        {
            RegrowStub gesperrt = Faelle("Beech1", ort + new Vector3(40f, 0f, 0f));
            Rest(gesperrt);
            Assert.Equal(0L, Zdo(gesperrt).GetLong("gc_regrow_at"));
        }
        finally { Chainloader.PluginInfos.Remove("sollavex.gc_treeregrow"); }
        // The stump instantiated directly, without a felled tree, still has no due time after all
        // the runs above.
        Assert.Equal(0L, Zdo(einfach).GetLong("gc_regrow_at"));
    }

    [Fact]
    public void B3_Der_Stumpf_zeigt_seine_Restzeit()
    {
        Vector3 ort = Ort();
        RegrowStub stumpf = Faelle("Beech1", ort + new Vector3(3f, 0f, 0f));
        // Before the first check the hover shows the pending text; after it, a countdown in
        // hh:mm:ss under ten hours.
        Assert.Equal(GcLoc.Get("gctr_hover_pending"), Hover(stumpf));
        double rest = Rest(stumpf);
        Assert.Matches(new Regex(@"^Wächst nach in 0[0-9]:[0-5][0-9]:[0-5][0-9]$"), Hover(stumpf));
        // Time is moved past the due point without running frames, so no check regrows the tree
        // and the hover reads "soon".
        ZNet.instance.SetNetTime(ZNet.instance.m_netTime + rest + 1.0);
        Assert.Equal(GcLoc.Get("gctr_hover_soon"), Hover(stumpf));
        Baue("piece_chest_wood", stumpf.transform.position);
        // After the chest is built, a 1.1 s run lets the hover change to the blocked text.
        Loop.Run(1.1f);
        Assert.Equal(GcLoc.Get("gctr_hover_blocked"), Hover(stumpf));

        // Ein Stumpf mit eigenem HoverText bekommt den Text dort hin.
        Component eiche = Faelle("Oak1", ort + new Vector3(-3f, 0f, 0f)).GetComponent<HoverText>();
        Assert.Equal(GcLoc.Get("gctr_hover_pending"), Hover(eiche));
        using (Setze(Baeume, "5 - Tree Regrow - Interface", "ShowHover", false))
        {
            // With ShowHover off, the plain stump shows nothing and the oak stump falls back to
            // its base-game text.
            Assert.Equal("", Hover(stumpf));
            Assert.Equal("$prop_stump", Hover(eiche));
        }
    }
}
