/*
 * Checks the rb call, which forwards station searches to the servers listed in SOLMELOR_DATENBANK.
 * MitDatenbank sets that variable, builds a Dienst over a fresh folder while it is set, and clears
 * it again even when the test fails. Each Gegenstelle records the request paths it receives, so a
 * test can tell which server was asked and what was asked.
 */
using SolmeLor.Kern;

namespace SolmeLor.Tests;

/// Station search (rb) against a directory server on loopback, named by SOLMELOR_DATENBANK.
public class DatenbankTests
{
    static async Task MitDatenbank(string basen, Func<Dienst, Task> test)
    {
        using var o = new Ordner();
        Environment.SetEnvironmentVariable("SOLMELOR_DATENBANK", basen);
        try { await test(new Dienst(o.Pfad, new Gastgeber())); }
        finally { Environment.SetEnvironmentVariable("SOLMELOR_DATENBANK", null); }
    }

    [Fact]
    public async Task Rb_sucht_beim_eingestellten_Server_und_nur_auf_erlaubten_Pfaden()
    {
        using var rb = new Gegenstelle((_, s) => Gegenstelle.Text(s, "[{\"name\":\"SWR3\"}]"));
        await MitDatenbank(rb.Basis, async d =>
        {
            // Query values are appended in the order given, and the path is placed under /json/.
            var a = await d.Ok("rb", new { pfad = "stations/search", q = new { name = "swr", limit = "10" } });
            Assert.Equal("SWR3", (string?)a![0]!["name"]);
            // A path that is not allowed never reaches the server, which is why only one request
            // is recorded below.
            Assert.Equal("Unbekannte Abfrage.", await d.Fehler("rb", new { pfad = "stations/topvote" }));
            Assert.Equal(new[] { "/json/stations/search?name=swr&limit=10" }, rb.Anfragen);
        });
    }

    [Fact]
    public async Task Rb_geht_zum_naechsten_Server_und_fragt_den_zuerst_der_zuletzt_antwortete()
    {
        using var weg = new Gegenstelle((_, s) => Gegenstelle.Text(s, "kaputt", "text/plain", "HTTP/1.1 500 Fehler"));
        using var da = new Gegenstelle((_, s) => Gegenstelle.Text(s, "[]"));
        // Two bases are separated by a space; the trailing slash on the second must not double up
        // in the request path.
        await MitDatenbank(weg.Basis + " " + da.Basis + "/", async d =>
        {
            await d.Ok("rb", new { pfad = "stations/byurl", q = new { url = "http://a/" } });
            await d.Ok("rb", new { pfad = "stations/byuuid/0123abcd-0000" });
            // The first server fails once with 500. The next request goes straight to the server
            // that last answered, so the failing one is asked only once.
            Assert.Single(weg.Anfragen);
            // The url parameter is percent-encoded in full, including the colon and the slashes.
            Assert.Equal(new[] { "/json/stations/byurl?url=http%3A%2F%2Fa%2F", "/json/stations/byuuid/0123abcd-0000" }, da.Anfragen);
        });
    }
}
