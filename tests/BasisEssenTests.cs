/*
 * Tests for base hunger: Verlust adds a temporary food and measures how much of its time is used
 * up in ten seconds, with and without a workbench or ward nearby. For the local player the game
 * loop runs; for another player UpdateFood is called directly, and that player always loses the
 * full amount.
 */
using UnityEngine;
using Xunit;
using static Welt;

[Collection("Welt")]
public class BasisEssenTests
{
    private const string Essen = "sollavex.gc.basisessen";

    // Wie viel Essenszeit in zehn Sekunden Spielzeit verloren geht.
    internal static float Verlust(Player wer)
    {
        // The food starts at 1000 s and is removed again afterwards, so the result is 1000 minus
        // what is left: 10 s at the normal rate give 10.
        var essen = new Player.Food { m_name = "Met", m_time = 1000f };
        wer.m_foods.Add(essen);
        if (wer == Spieler) Loop.Run(10f, 1f);
        else for (int i = 0; i < 10; i++) { wer.UpdateFood(1f, false); Loop.Frame(1f); }
        wer.m_foods.Remove(essen);
        return 1000f - essen.m_time;
    }

    [Fact]
    public void E1_Bei_Werkbank_und_Waechterstein_sinkt_der_Hunger_langsamer()
    {
        Vector3 ort = Ort();
        Assert.Equal(10f, Verlust(Spieler), 3);
        Baue("piece_workbench", ort + new Vector3(12f, 40f, 0f));
        // With a workbench nearby the loss is halved, 10 to 5.
        Assert.Equal(5f, Verlust(Spieler), 3);
        using (Setze(Essen, "6 - Base Hunger", "WardPercent", 80))
        {
            Baue("guard_stone", ort + new Vector3(-4f, 0f, 0f));
            // WardPercent 80 reduces the loss to 20 % of 10, which is 2.
            Assert.Equal(2f, Verlust(Spieler), 3);
        }
        using (Setze(Essen, "6 - Base Hunger", "Enabled", false)) Assert.Equal(10f, Verlust(Spieler), 3);

        // Ein anderer Spieler verliert voll.
        Player anderer = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), ort, Quaternion.identity).GetComponent<Player>();
        Assert.Equal(10f, Verlust(anderer), 3);
        Object.Destroy(anderer.gameObject);
    }

    [Fact]
    public void E1_Fremder_Waechterstein_zaehlt_nur_ohne_Zugriffspflicht()
    {
        Vector3 ort = Ort();
        using (Setze(Essen, "6 - Base Hunger", "WardPercent", 80))
        {
            // A ward whose creator is another player (4242) gives no reduction while access is
            // required; with WardNeedsAccess off it gives the same 2 as an own ward.
            Baue("guard_stone", ort + new Vector3(-4f, 0f, 0f)).GetComponent<Piece>().SetCreator(4242L);
            Assert.Equal(10f, Verlust(Spieler), 3);
            using (Setze(Essen, "6 - Base Hunger", "WardNeedsAccess", false)) Assert.Equal(2f, Verlust(Spieler), 3);
        }
    }
}
