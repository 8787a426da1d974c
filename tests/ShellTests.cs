/*
 * Starts the built program through Programmlauf in a folder of its own and drives it through the
 * page's message path for both the main view and the mini window. Checks cover replies, events,
 * saved settings and window geometry read with xdotool. MitMini writes an optional saved mini
 * position, starts the program, opens the mini window and waits until it navigates. Einstellungen
 * reads back the settings file the program wrote.
 */
using System.Text.Json.Nodes;

namespace SolmeLor.Tests;

/// The shell as the program starts it, through the page's message path (WebView2 stand-in).
public class ShellTests
{
    static JsonObject Einstellungen(Ordner o) => JsonNode.Parse(File.ReadAllText(o["einstellungen.json"]))!.AsObject();

    static Programmlauf MitMini(Ordner o, string? miniPos = null)
    {
        // The position has to be in the file before the program starts.
        if (miniPos != null) File.WriteAllText(o["einstellungen.json"], new JsonObject { ["miniPos"] = miniPos }.ToJsonString());
        var p = new Programmlauf(o.Pfad);
        p.Frage("main", 1, "fenster.mini");
        p.Warten(z => z.StartsWith("mini navigate "));
        return p;
    }

    [Fact]
    public async Task Start_laedt_index_vom_eigenen_Server_prueft_die_Lizenz_und_antwortet_auf_bereit()
    {
        using var o = new Ordner();
        using var p = new Programmlauf(o.Pfad);
        var seite = p.Seite;
        // The page address is loopback, a port, 24 hex digits of secret, then index.html.
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/[0-9a-f]{24}/index\.html$", seite);
        using var http = new HttpClient();
        var r = await http.GetAsync(seite);
        Assert.Equal("text/html; charset=utf-8", r.Content.Headers.ContentType!.ToString());
        Assert.Contains("<html", await r.Content.ReadAsStringAsync());
        // The licence state reaches the main view without being asked for.
        p.Warten(z => z.StartsWith("main {\"e\":\"lizenz\""));
        Assert.True((bool?)p.Frage("main", 1, "fenster.bereit")["ok"]);
        // The restored window: at most 1400 by 880, centred in the working area (the whole Xvfb screen).
        var schirm = Programmlauf.Xdotool("getdisplaygeometry").Split(' ').Select(int.Parse).ToArray();
        // On a 1920 by 1080 screen, for example, the window is 1400 by 880 at 260,100.
        p.Minifenster(f => f.B == Math.Min(1400, schirm[0]) && f.H == Math.Min(880, schirm[1])
            && f.X == (schirm[0] - f.B) / 2 && f.Y == (schirm[1] - f.H) / 2, hauptfenster: true);
    }

    [Fact]
    public void Farbe_speichert_hgFarbe_nur_wenn_sie_sich_aendert()
    {
        using var o = new Ordner();
        using var p = new Programmlauf(o.Pfad);
        p.Frage("main", 1, "fenster.farbe", new { hg = "#203040" });
        Assert.Equal("#203040", (string?)Einstellungen(o)["hgFarbe"]);
        // The wait of more than one second lets a second write show in the file time, even where
        // file times are stored to the second.
        var stand = File.GetLastWriteTimeUtc(o["einstellungen.json"]);
        Thread.Sleep(1100);
        p.Frage("main", 2, "fenster.farbe", new { hg = "#203040" });
        Assert.Equal(stand, File.GetLastWriteTimeUtc(o["einstellungen.json"]));
    }

    [Fact]
    public void Kernaufrufe_gehen_an_die_fragende_Ansicht_Ereignisse_an_beide()
    {
        using var o = new Ordner();
        using var p = MitMini(o);
        // Replies go only to the view that asked. Events go to both views.
        Assert.Equal("0.1.8", (string?)p.Frage("main", 42, "start")["d"]!["version"]);
        Assert.Equal("solmelor-windows", (string?)p.Frage("mini", 43, "lizenz")["d"]!["produkt"]);
        p.Frage("mini", 44, "miniBefehl", new { a = "weiter" });
        p.Warten(z => z.StartsWith("main {\"e\":\"miniBefehl\",\"d\":{\"a\":\"weiter\""));
        p.Warten(z => z.StartsWith("mini {\"e\":\"miniBefehl\",\"d\":{\"a\":\"weiter\""));
        // The main view must see no reply to ids 43 or 44, which the mini window sent.
        Assert.Throws<TimeoutException>(() => p.Warten(z => z.StartsWith("main {\"id\":43,") || z.StartsWith("main {\"id\":44,"), 1));
    }

    [Fact]
    public void Mini_oeffnet_an_der_gespeicherten_Stelle_sonst_unten_rechts()
    {
        using (var o = new Ordner())
        using (var p = MitMini(o, "100,300"))
            p.Minifenster(f => f.X == 100 && f.Y == 300);
        var schirm = Programmlauf.Xdotool("getdisplaygeometry").Split(' ').Select(int.Parse).ToArray();
        // An off-screen position falls back to the lower right corner, with a 16-pixel margin on
        // both sides.
        using (var o = new Ordner())
        using (var p = MitMini(o, "50000,50000"))
            p.Minifenster(f => f.X + f.B + 16 == schirm[0] && f.Y + f.H + 16 == schirm[1]);
    }

    [Fact]
    public void Liste_vergroessert_und_rueckt_hoch_und_die_Stelle_wird_gemerkt()
    {
        using var o = new Ordner();
        using var p = MitMini(o, "100,700");
        var schirm = Programmlauf.Xdotool("getdisplaygeometry").Split(' ').Select(int.Parse).ToArray();
        // Opening the list grows the window to 520 and moves it up so it fits. On a 1080-high
        // screen, y 700 becomes 560.
        p.Frage("mini", 2, "fenster.liste", new { an = true });
        p.Minifenster(f => f.X == 100 && f.H == 520 && f.Y == schirm[1] - 520);
        p.Frage("mini", 3, "fenster.liste", new { an = false });
        // Closing the list shrinks the window to 156 but keeps the raised position.
        p.Minifenster(f => f.H == 156 && f.Y == schirm[1] - 520);
        var ende = DateTime.UtcNow.AddSeconds(10);
        while ((string?)Einstellungen(o)["miniPos"] != "100," + (schirm[1] - 520) && DateTime.UtcNow < ende) Thread.Sleep(200);
        Assert.Equal("100," + (schirm[1] - 520), (string?)Einstellungen(o)["miniPos"]);
    }

    [Fact]
    public void Ziehen_an_den_oberen_Rand_dockt_an_und_angedockt_bleibt_die_Liste_zu()
    {
        using var o = new Ordner();
        using var p = MitMini(o, "100,2");
        // Dragging ends at y 2, near the top edge. This docks the window as a 58-pixel bar at y 0
        // and stores miniBalken.
        p.Frage("mini", 2, "fenster.ziehen");
        p.Warten(z => z == "mini {\"e\":\"balken\",\"d\":{\"an\":true}}");
        p.Minifenster(f => f.Y == 0 && f.H == 58);
        Assert.True((bool?)Einstellungen(o)["miniBalken"]);
        // While docked, asking for the list reports balken and the height stays at 58.
        Assert.True((bool?)p.Frage("mini", 3, "fenster.liste", new { an = true })["er"]!["balken"]);
        Thread.Sleep(500);
        p.Minifenster(f => f.H == 58);
    }

    [Fact]
    public void Oben_ohne_an_schaltet_um_und_wird_gespeichert()
    {
        using var o = new Ordner();
        using var p = MitMini(o);
        // Without an, the call toggles. The first call yields false, so the window started on top.
        Assert.False((bool?)p.Frage("mini", 2, "fenster.oben")["er"]!["oben"]);
        Assert.False((bool?)Einstellungen(o)["miniOben"]);
        Assert.True((bool?)p.Frage("mini", 3, "fenster.oben")["er"]!["oben"]);
        Assert.True((bool?)Einstellungen(o)["miniOben"]);
    }

    [Fact]
    public void Schliessen_des_Minifensters_meldet_es_der_Hauptansicht()
    {
        using var o = new Ordner();
        using var p = MitMini(o);
        // Closing the mini window reaches the main view as an event with offen false.
        p.Senden("mini {\"id\":2,\"m\":\"fenster.zu\"}");
        p.Warten(z => z == "main {\"e\":\"mini\",\"p\":{\"offen\":false}}");
    }

    [Fact]
    public void Beenden_schliesst_das_Programm()
    {
        using var o = new Ordner();
        using var p = new Programmlauf(o.Pfad);
        _ = p.Seite;
        p.Senden("{\"id\":1,\"m\":\"fenster.beenden\"}");
        // The program must exit within 15 seconds.
        Assert.True(p.Beendet(15));
    }

    [Fact]
    public void Link_und_Logoordner_gehen_an_den_Oeffner_des_Desktops()
    {
        using var o = new Ordner();
        using var p = new Programmlauf(o.Pfad, Programmlauf.MitOeffner());
        Assert.True((bool?)p.Frage("main", 1, "link", new { url = "https://example.org/shop?a=1&b=2" })["ok"]);
        Assert.True((bool?)p.Frage("main", 2, "logoOrdnerOeffnen")["ok"]);
        // The link keeps its query string, and the logo folder is Logos inside the data folder.
        Assert.Equal(new[] { "https://example.org/shop?a=1&b=2", o["Logos"] }, p.Geoeffnet(2));
    }

    [Fact]
    public void Ohne_WebView2_Laufzeit_oeffnet_der_Hinweis_die_Downloadseite_und_das_Programm_endet()
    {
        using var o = new Ordner();
        // The browser folder points to a missing path, so no WebView2 runtime is found.
        using var p = new Programmlauf(o.Pfad, Programmlauf.MitOeffner(new() { ["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = o["gibt-es-nicht"] }));
        var hinweis = Programmlauf.Xdotool("search --sync --name WebView2-Laufzeit").Split('\n')[0];
        // Clicks the notice and confirms it. The program then opens the download page and exits
        // without ever navigating.
        Programmlauf.Xdotool($"mousemove --window {hinweis} 5 5 click 1 key Return");
        Assert.True(p.Beendet(15));
        Assert.Equal(new[] { "https://go.microsoft.com/fwlink/p/?LinkId=2124703" }, p.Geoeffnet(1));
        Assert.Throws<TimeoutException>(() => p.Warten(z => z.StartsWith("main navigate"), 1));
    }
}
