/*
 * Tests the update path: Aktualisierung.Neuer compares dotted version strings, and the
 * updatePruefen, updateHolen and updateStarten calls on Dienst get their server answers through
 * Lizenz.Ersatz. updatePruefen has to run before updateHolen, because the fetch works from the
 * version data that the check stored. Without that data the fetch fails with a different error.
 * ResteAufraeumen clears files left in Aktualisierung.Ordner.
 */
using System.Text.Json.Nodes;
using SolmeLor.Kern;

namespace SolmeLor.Tests;

public class AktualisierungTests
{
    [Theory]
    [InlineData("0.1.10", "0.1.9", true)]
    [InlineData("0.1.9", "0.1.10", false)]
    [InlineData("0.2", "0.1.8", true)]
    [InlineData("0.1.8.1", "0.1.8", true)]
    [InlineData("0.1.8.0", "0.1.8", false)]
    [InlineData("0.1.8", "0.1.8", false)]
    [InlineData("neu", "0.1.8", false)]
    [InlineData("1.x", "0.1.8", false)]
    [InlineData("", "0.1.8", false)]
    public void Neuer_vergleicht_die_Teile_als_Zahlen(string a, string b, bool neuer) => Assert.Equal(neuer, Aktualisierung.Neuer(a, b));

    /// <summary>
    /// Answers status 200 with the given object only for paths ending in /version and only when an
    /// object was given. Every other call gets status 0 and an error text, as an unreachable server
    /// would.
    /// </summary>
    static Func<string, object, Task<(int, JsonObject, string)>> Versionsserver(JsonObject? antwort) => (pfad, _) =>
        Task.FromResult(pfad.EndsWith("/version") && antwort != null ? (200, antwort, (string)null!) : (0, (JsonObject)null!, "Keine Verbindung: Testnetz"));

    [Fact]
    public async Task UpdatePruefen_meldet_eine_neue_Version_mit_ihren_Hinweisen()
    {
        using var o = new Ordner();
        var d = new Dienst(o.Pfad, new Gastgeber());
        // The answer carries no signature fields, yet the check still reports the version and both
        // hint texts.
        Lizenz.Ersatz = Versionsserver(new JsonObject { ["version"] = "0.2.0", ["versionHinweis"] = "Neu: X", ["versionHinweisEn"] = "New: X" });
        var a = (await d.Ok("updatePruefen"))!;
        Assert.True((bool?)a["neu"]);
        Assert.Equal("0.2.0", (string?)a["version"]);
        Assert.Equal("Neu: X", (string?)a["hinweis"]);
        Assert.Equal("New: X", (string?)a["hinweisEn"]);
    }

    [Fact]
    public async Task UpdatePruefen_ohne_Antwort_meldet_nichts_Neues()
    {
        using var o = new Ordner();
        var d = new Dienst(o.Pfad, new Gastgeber());
        // With no answer the call still succeeds and reports neu as false.
        Lizenz.Ersatz = Versionsserver(null);
        Assert.False((bool?)(await d.Ok("updatePruefen"))!["neu"]);
    }

    [Fact]
    public async Task UpdateHolen_verweigert_ohne_Versionsangaben_und_bei_falscher_Unterschrift()
    {
        using var o = new Ordner();
        var d = new Dienst(o.Pfad, new Gastgeber());
        // Before any check there is no version data, so updateHolen refuses.
        Assert.Contains("Versionsangaben", await d.Fehler("updateHolen"));
        var nutzlast = new JsonObject { ["produkt"] = Programm.Produkt, ["version"] = "9.0.0", ["downloadUrl"] = "http://127.0.0.1:9/setup.exe", ["sha256"] = "00" }.ToJsonString();
        // The payload names this product and a newer version, so only the signature can cause the
        // refusal expected below.
        Lizenz.Ersatz = Versionsserver(new JsonObject { ["version"] = "9.0.0", ["versionNutzlast"] = nutzlast, ["versionSignatur"] = Convert.ToBase64String(new byte[256]) });
        await d.Ok("updatePruefen");
        Assert.Contains("Unterschrift", await d.Fehler("updateHolen"));
        // Nothing was fetched, so updateStarten has no update to run.
        Assert.Contains("kein Update", await d.Fehler("updateStarten"));
    }

    [Fact]
    public void ResteAufraeumen_loescht_was_ein_frueheres_Update_liess()
    {
        // Aktualisierung.Ordner is static and is not taken from a test folder, so it is created
        // here before a leftover file is put in it.
        Directory.CreateDirectory(Aktualisierung.Ordner);
        var rest = Path.Combine(Aktualisierung.Ordner, "alt-setup.exe");
        File.WriteAllText(rest, "x");
        Aktualisierung.ResteAufraeumen();
        Assert.False(File.Exists(rest));
    }
}
