/*
 * Exercises the message calls of Dienst: the reply envelope with id, ok and fehler, the sender
 * store, opening links, taking logos from files or finding them on station homepages, and loading
 * playlist and backup files. Each test builds a Dienst over a fresh Ordner with a Gastgeber. The
 * Gastgeber records the links it opens, and its Datei property supplies the file the user picked.
 * Ok and Fehler return the data or the error text of one call.
 */
using System.Text;
using System.Text.Json.Nodes;
using SolmeLor.Kern;

namespace SolmeLor.Tests;

public class DienstTests
{
    /// <summary>
    /// Png and Gif hold different bytes. The logo test relies on that to tell reuse of an existing
    /// logo from renaming.
    /// </summary>
    static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1 };
    static readonly byte[] Gif = Encoding.ASCII.GetBytes("GIF89a-bild");

    [Fact]
    public async Task Unbekannter_Aufruf_und_unlesbares_JSON_antworten_ok_false_mit_der_id()
    {
        using var o = new Ordner();
        var d = new Dienst(o.Pfad, new Gastgeber());
        // An unknown method still echoes the request id, so the caller can match the reply.
        var a = JsonNode.Parse(await d.Aufruf("{\"id\":5,\"m\":\"gibtsnicht\"}"))!;
        Assert.Equal(5, (int?)a["id"]);
        Assert.False((bool?)a["ok"]);
        Assert.Equal("Unbekannter Aufruf: gibtsnicht", (string?)a["fehler"]);
        // Text that is not JSON has no id, so the reply carries id 0.
        var b = JsonNode.Parse(await d.Aufruf("kein json"))!;
        Assert.Equal(0, (int?)b["id"]);
        Assert.False((bool?)b["ok"]);
    }

    [Fact]
    public async Task Sender_nimmt_nur_seine_Bereiche_und_link_nur_Internetadressen()
    {
        using var o = new Ordner();
        var host = new Gastgeber();
        var d = new Dienst(o.Pfad, host);
        // Only known areas can be written; lizenz is refused.
        Assert.Equal("Unbekannter Bereich.", await d.Fehler("sender", new { s = "lizenz", w = 1 }));
        await d.Ok("sender", new { s = "playCounts", w = new { a = 2 } });
        // The stored value can be read at once through d.Sender.
        Assert.Equal(2, (int?)d.Sender.Wert("playCounts")!["a"]);
        // A file URL is refused and never opened, so Geoeffnet ends up holding only the https
        // address.
        Assert.Contains("Internetadressen", await d.Fehler("link", new { url = "file:///etc/passwd" }));
        await d.Ok("link", new { url = "https://anbieter.example/" });
        Assert.Equal(new[] { "https://anbieter.example/" }, host.Geoeffnet);
    }

    [Fact]
    public async Task Logo_uebernehmen_nummeriert_verwendet_gleiche_Bytes_und_verweigert_Nicht_Bilder()
    {
        using var o = new Ordner();
        var host = new Gastgeber();
        var d = new Dienst(o.Pfad, host);
        string Datei(string ordner, string name, byte[] inhalt)
        {
            Directory.CreateDirectory(o[ordner]);
            File.WriteAllBytes(host.Datei = Path.Combine(o[ordner], name), inhalt);
            return host.Datei;
        }
        // The first logo keeps its name. Different bytes under the same name get the suffix (2).
        // The same bytes as an existing logo reuse that logo's name instead of adding (3).
        Datei("a", "logo.png", Png);
        Assert.Equal("logos/logo.png", (string?)await d.Ok("logoWaehlen"));
        Datei("b", "logo.png", Gif);
        Assert.Equal("logos/logo (2).png", (string?)await d.Ok("logoWaehlen"));
        Datei("c", "logo.png", Gif);
        Assert.Equal("logos/logo (2).png", (string?)await d.Ok("logoWaehlen"));
        // The extension of the name decides, so PNG bytes under a .txt name are refused.
        Datei("c", "logo.txt", Png);
        Assert.Contains("keine Bilddatei", await d.Fehler("logoWaehlen"));
        // A file one byte over 10,000,000 bytes is refused with the 10 MB message.
        Datei("c", "gross.png", new byte[10_000_001]);
        Assert.Contains("10 MB", await d.Fehler("logoWaehlen"));
        // When no file is picked, the call succeeds and returns null.
        host.Datei = null;
        Assert.Null(await d.Ok("logoWaehlen"));
    }

    [Fact]
    public async Task Logonamen_mit_Ordneranteil_werden_verweigert()
    {
        using var o = new Ordner();
        var d = new Dienst(o.Pfad, new Gastgeber());
        // LogoDatei returns null for a name with a directory part or a non-image extension. For a
        // plain image name it returns a path even though no such file exists.
        Assert.Null(d.LogoDatei("../logo.png"));
        Assert.Null(d.LogoDatei("logo.txt"));
        Assert.NotNull(d.LogoDatei("logo.png"));
        Assert.Equal("Ungültiger Dateiname.", await d.Fehler("logoAusOrdner", new { name = "unter/logo.png" }));
    }

    [Fact]
    public async Task LogoSuchen_ordnet_die_Seitenicons_faellt_zurueck_und_merkt_sich_Treffer_und_Fehlschlaege()
    {
        using var o = new Ordner();
        // The variable is declared first so that the handler can use the server's own address in
        // the homepage it serves.
        Gegenstelle netz = null!;
        netz = new Gegenstelle((ziel, s) => ziel switch
        {
            _ when ziel.StartsWith("/json/stations/byurl") => Gegenstelle.Text(s, ziel.Contains("leer") ? "[]" : $"[{{\"homepage\":\"{netz.Basis}/seite\",\"favicon\":\"\"}}]"),
            "/seite" => Gegenstelle.Text(s, "<link rel=\"mask-icon\" href=\"/mask.svg\"><link rel=\"icon\" href=\"/plain.png\">"
                + "<link rel=\"icon\" sizes=\"32x32\" href=\"/s32.png\"><link rel=\"apple-touch-icon\" sizes=\"180x180\" href=\"/apple.png\">"
                + "<meta property=\"og:image\" content=\"/og.png\">", "text/html"),
            "/mask.svg" => Gegenstelle.Text(s, "<svg onload=\"alert(1)\"></svg>", "image/svg+xml"),
            "/og.png" => Gegenstelle.Senden(s, "HTTP/1.1 200 OK", "image/png", Gif),
            "/strom" or "/leer" => Gegenstelle.Text(s, "", "audio/mpeg"),
            _ => Gegenstelle.Text(s, "", "text/plain", "HTTP/1.1 404 Fehler"),
        });
        Environment.SetEnvironmentVariable("SOLMELOR_DATENBANK", netz.Basis);
        try
        {
            var d = new Dienst(o.Pfad, new Gastgeber());
            // The favicon is empty, so the search looks up the station by stream URL and then
            // fetches its homepage.
            var marke = (string?)await d.Ok("logoSuchen", new { url = netz.Basis + "/strom", name = "Test", favicon = "" });
            // The file is saved under auto- plus 32 hex digits, with the extension taken from the
            // bytes received: .gif here, although the path ended in .png.
            Assert.Matches("^logos/auto-[0-9a-f]{32}\\.gif$", marke);
            Assert.Equal(Gif, File.ReadAllBytes(Path.Combine(d.LogoOrdnerEigen, marke!.Substring(6))));
            // The requests after the homepage are the icon candidates, in the order they were
            // tried.
            var bilder = netz.Anfragen.SkipWhile(a => a != "/seite").Skip(1).ToArray();
            // The apple-touch icon at 180 comes first, then the 32x32 icon, the unsized icon, the
            // mask icon, /favicon.ico and finally og:image. Every earlier candidate is a 404 or,
            // for the SVG, is not taken, so all of them are tried before og.png.
            Assert.Equal(new[] { "/apple.png", "/s32.png", "/plain.png", "/mask.svg", "/favicon.ico", "/og.png" }, bilder);
            var bisher = netz.Anfragen.Count;
            // A second search for the same stream returns the saved logo without any network
            // request.
            Assert.Equal(marke, (string?)await d.Ok("logoSuchen", new { url = netz.Basis + "/strom", name = "Test", favicon = "" }));
            Assert.Equal(bisher, netz.Anfragen.Count);
            // The lookup finds no station and the stream is audio, so there is no logo.
            Assert.Null(await d.Ok("logoSuchen", new { url = netz.Basis + "/leer", name = "", favicon = "" }));
            bisher = netz.Anfragen.Count;
            // A failed search is remembered as well, so repeating it sends no request.
            Assert.Null(await d.Ok("logoSuchen", new { url = netz.Basis + "/leer", name = "", favicon = "" }));
            Assert.Equal(bisher, netz.Anfragen.Count);
        }
        finally { Environment.SetEnvironmentVariable("SOLMELOR_DATENBANK", null); netz.Dispose(); }
    }

    [Fact]
    public async Task Playlisten_pls_und_m3u_werden_Favoriten_in_einem_Ordner_nach_der_Datei()
    {
        using var o = new Ordner();
        var d = new Dienst(o.Pfad, new Gastgeber());
        // The ftp entry is dropped, and an entry without a Title uses its URL as name. The folder
        // name comes from the file name, with underscores turned into spaces and the extension
        // removed.
        var pls = (await d.Ok("dateiLaden", new { name = "meine_liste.pls", text = "[playlist]\nFile1=http://a.example/1\nTitle1=Eins\nFile2=https://b.example/2\nFile3=ftp://c.example/3\nNumberOfEntries=3" }))!;
        Assert.Equal(new[] { "Eins", "https://b.example/2" }, pls["favorites"]!.AsArray().Select(s => (string?)s!["name"]));
        Assert.Equal("meine liste", (string?)pls["folders"]![0]);
        // EXTINF gives the name and the tvg-logo of the next URL only. The second URL gets its
        // address as name and an empty favicon.
        var m3u = (await d.Ok("dateiLaden", new { name = "x.m3u", text = "#EXTM3U\n#EXTINF:-1 tvg-logo=\"http://l.example/a.png\",Sender A\nhttp://a.example/\nhttp://b.example/\n" }))!["favorites"]!.AsArray();
        Assert.Equal(new[] { "Sender A", "http://b.example/" }, m3u.Select(s => (string?)s!["name"]));
        Assert.Equal(new[] { "http://l.example/a.png", "" }, m3u.Select(s => (string?)s!["favicon"]));
        // Imported stations get generated ids that start with custom-.
        Assert.StartsWith("custom-", (string?)m3u[0]!["stationuuid"]);
        // A list whose only entry is rtsp has no usable stream link and is refused.
        Assert.Contains("kein Stream-Link", await d.Fehler("dateiLaden", new { name = "x.m3u", text = "#EXTM3U\nrtsp://a.example/\n" }));
    }

    [Fact]
    public async Task DateiLaden_verweigert_andere_Dateiarten_und_Sicherungen_ohne_Favoriten()
    {
        using var o = new Ordner();
        var d = new Dienst(o.Pfad, new Gastgeber());
        // An image name is refused whatever its text.
        Assert.Contains("nicht laden", await d.Fehler("dateiLaden", new { name = "bild.png", text = "x" }));
        // A JSON backup must contain favorites; folders alone are refused.
        Assert.Contains("keine Favoriten", await d.Fehler("dateiLaden", new { name = "s.json", text = "{\"folders\":[]}" }));
        Assert.Equal("A", (string?)(await d.Ok("dateiLaden", new { name = "s.json", text = "{\"favorites\":[{\"name\":\"A\"}]}" }))!["favorites"]![0]!["name"]);
    }
}
