/*
 * Tests Lizenz: the trial start kept both in lizenz.json and in the RegistryErsatz file, the
 * remaining trial days, token kinds by prefix, activation and recheck against the licence server
 * answered through Lizenz.Ersatz, and removing a token. Datei writes lizenz.json before a Lizenz
 * is built. Gelesen reads back what Lizenz stored. Server makes every server call answer with the
 * given status, the parsed JSON and the error text.
 */
using System.Text.Json.Nodes;
using SolmeLor.Kern;

namespace SolmeLor.Tests;

/// The trial store through RegistryErsatz, the licence server through Ersatz.
public class LizenzTests
{
    /// <summary>
    /// Gives a timestamp the given number of days ago, in round-trip format.
    /// </summary>
    static string Vor(double tage) => DateTimeOffset.UtcNow.AddDays(-tage).ToString("o");
    static void Datei(Ordner o, JsonObject inhalt) => File.WriteAllText(o["lizenz.json"], inhalt.ToJsonString());
    static JsonObject Gelesen(Ordner o) => JsonNode.Parse(File.ReadAllText(o["lizenz.json"]))!.AsObject();
    static void Server(int status, string? antwort, string? fehler = null) =>
        Lizenz.Ersatz = (_, _) => Task.FromResult((status, antwort == null ? null! : JsonNode.Parse(antwort)!.AsObject(), fehler!));

    /// <summary>
    /// The prefix is matched after trimming and ignoring case. An unknown prefix or null gives an
    /// empty kind.
    /// </summary>
    [Theory]
    [InlineData(" glxm-1 ", "master")]
    [InlineData("GLXE-2", "entwickler")]
    [InlineData("lanvedor-3", "standard")]
    [InlineData("ABC-4", "")]
    [InlineData(null, "")]
    public void TokenArt_nach_dem_Praefix(string? token, string art) => Assert.Equal(art, Lizenz.TokenArt(token!));

    /// <summary>
    /// For a 14-day trial, 13.2 days past leaves 0.8, which rounds up to 1. 0.5 days past leaves
    /// 13.5, which rounds up to 14. A start 5 days in the future would give 19 and is capped at 14.
    /// 20 days past gives 0.
    /// </summary>
    [Theory]
    [InlineData(13.2, 1)]
    [InlineData(0.5, 14)]
    [InlineData(-5, 14)]
    [InlineData(20, 0)]
    public void Resttage_runden_auf_und_bleiben_in_0_bis_14(double vorTagen, int rest)
    {
        using var o = new Ordner();
        Datei(o, new JsonObject { ["testBeginn"] = Vor(vorTagen) });
        Assert.Equal(rest, new Lizenz(o.Pfad).TestRest());
    }

    [Fact]
    public void Der_fruehere_Teststart_gewinnt_und_steht_danach_in_beiden_Speichern()
    {
        using var o = new Ordner();
        var frueh = Vor(10);
        Datei(o, new JsonObject { ["testBeginn"] = Vor(3) });
        File.WriteAllText(Lizenz.RegistryErsatz, frueh);
        // The earlier start wins: 10 days past leaves 4 days. That start is then written back to
        // both stores.
        Assert.Equal(4, new Lizenz(o.Pfad).TestRest());
        Assert.Equal(frueh, (string?)Gelesen(o)["testBeginn"]);
        Assert.Equal(frueh, File.ReadAllText(Lizenz.RegistryErsatz));
    }

    [Fact]
    public void Abgelaufene_Testzeit_und_falsch_unterschriebene_Freischaltung_spielen_nicht()
    {
        using var o = new Ordner();
        Datei(o, new JsonObject { ["testBeginn"] = Vor(15) });
        var l = new Lizenz(o.Pfad);
        // 15 days past is beyond the trial, so playback is not allowed.
        Assert.Equal("abgelaufen", (string?)l.Zustand()["art"]);
        Assert.False(l.Darf());
        // A token marked active whose signature does not verify counts as invalid, not as
        // licensed.
        Datei(o, new JsonObject { ["testBeginn"] = Vor(1), ["token"] = "LANVEDOR-A", ["aktiv"] = true, ["geprueftAm"] = Vor(0), ["nutzlast"] = "{\"token\":\"LANVEDOR-A\"}", ["signatur"] = "AAAA" });
        Assert.Equal("ungueltig", (string?)l.Zustand()["art"]);
        Assert.False(l.Darf());
    }

    /// <summary>
    /// Every case fails and leaves the state at test. The cases are an empty token, no connection
    /// with its error text, 429, 503 and an answer without gueltig reported as busy, a refusal with
    /// its reason, and a valid answer whose signature fails.
    /// </summary>
    [Theory]
    [InlineData("", 200, "{\"gueltig\":true}", null, "Kein Token")]
    [InlineData("LANVEDOR-A", 0, null, "Keine Verbindung: weg", "Keine Verbindung: weg")]
    [InlineData("LANVEDOR-A", 429, "{\"gueltig\":true}", null, "ausgelastet")]
    [InlineData("LANVEDOR-A", 503, "{\"gueltig\":true}", null, "ausgelastet")]
    [InlineData("LANVEDOR-A", 200, "{}", null, "ausgelastet")]
    [InlineData("LANVEDOR-A", 200, "{\"gueltig\":false,\"grund\":\"Gesperrt.\"}", null, "Gesperrt.")]
    [InlineData("LANVEDOR-A", 200, "{\"gueltig\":true,\"nutzlast\":\"{}\",\"signatur\":\"AAAA\"}", null, "keine gültige Unterschrift")]
    public async Task Aktivieren_verweigert(string token, int status, string? antwort, string? fehler, string meldung)
    {
        using var o = new Ordner();
        Server(status, antwort, fehler);
        var l = new Lizenz(o.Pfad);
        var (ok, text) = await l.Aktivieren(token);
        Assert.False(ok);
        Assert.Contains(meldung, text);
        Assert.Equal("test", (string?)l.Zustand()["art"]);
    }

    [Fact]
    public async Task Nachpruefen_entzieht_nur_bei_ausdruecklichem_false_und_merkt_den_Grund()
    {
        using var o = new Ordner();
        Datei(o, new JsonObject { ["token"] = "LANVEDOR-A", ["aktiv"] = true, ["geprueftAm"] = Vor(1) });
        var l = new Lizenz(o.Pfad);
        // Only an explicit gueltig false with status 200 revokes. A non-boolean value, or a false
        // sent with an error status, keeps the licence active.
        Server(200, "{\"gueltig\":\"vielleicht\"}");
        await l.Nachpruefen();
        Assert.True((bool?)Gelesen(o)["aktiv"]);
        Server(503, "{\"gueltig\":false}");
        await l.Nachpruefen();
        Assert.True((bool?)Gelesen(o)["aktiv"]);
        Server(200, "{\"gueltig\":false,\"grund\":\"Erstattet.\"}");
        var z = await l.Nachpruefen();
        Assert.False((bool?)Gelesen(o)["aktiv"]);
        // The server's reason comes back in abgelehnt.
        Assert.Equal("Erstattet.", (string?)z["abgelehnt"]);
    }

    [Fact]
    public void TokenEntfernen_behaelt_den_Teststart_und_ohne_Lizenz_gibt_es_keine_Updateparameter()
    {
        using var o = new Ordner();
        var beginn = Vor(2);
        Datei(o, new JsonObject { ["testBeginn"] = beginn, ["token"] = "LANVEDOR-A", ["aktiv"] = true, ["geprueftAm"] = Vor(0) });
        var l = new Lizenz(o.Pfad);
        // An active token gives update parameters that carry that token.
        Assert.Equal("LANVEDOR-A", l.UpdateParameter()!.Value.token);
        // Removing the token keeps testBeginn, so a removal does not restart the trial.
        l.TokenEntfernen();
        Assert.Equal(beginn, (string?)Gelesen(o)["testBeginn"]);
        Assert.Null(Gelesen(o)["token"]);
        Assert.Null(l.UpdateParameter());
    }
}
