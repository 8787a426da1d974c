using System.Text.Json.Nodes;

namespace SolmeLor.Tests;

/// The shell as the program starts it, through the page's message path (WebView2 stand-in).
public class ShellTests
{
    [Fact]
    public async Task Start_laedt_index_vom_eigenen_Server_und_antwortet_auf_bereit()
    {
        using var o = new Ordner();
        using var p = new Programmlauf(o.Pfad);
        var seite = p.Seite;
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/[0-9a-f]{24}/index\.html$", seite);
        using var http = new HttpClient();
        var r = await http.GetAsync(seite);
        Assert.Equal("text/html; charset=utf-8", r.Content.Headers.ContentType!.ToString());
        Assert.Contains("<html", await r.Content.ReadAsStringAsync());
        Assert.True((bool?)p.Frage("main", 1, "fenster.bereit")["ok"]);
    }

    [Fact]
    public void Farbe_speichert_hgFarbe_nur_wenn_sie_sich_aendert()
    {
        using var o = new Ordner();
        using var p = new Programmlauf(o.Pfad);
        p.Frage("main", 1, "fenster.farbe", new { hg = "#203040" });
        Assert.Equal("#203040", (string?)JsonNode.Parse(File.ReadAllText(o["einstellungen.json"]))!["hgFarbe"]);
        var stand = File.GetLastWriteTimeUtc(o["einstellungen.json"]);
        Thread.Sleep(1100);
        p.Frage("main", 2, "fenster.farbe", new { hg = "#203040" });
        Assert.Equal(stand, File.GetLastWriteTimeUtc(o["einstellungen.json"]));
    }

    [Fact]
    public void Kernaufruf_erreicht_den_Dienst_und_kommt_mit_seiner_id_zurueck()
    {
        using var o = new Ordner();
        using var p = new Programmlauf(o.Pfad);
        var a = p.Frage("main", 42, "start");
        Assert.Equal("0.1.8", (string?)a["d"]!["version"]);
    }
}
