/*
 * Runs the core Server over loopback with a Dienst and the shell executable's resources, and talks
 * to it with raw HTTP/1.0 requests. The constructor wires the server into the Dienst before
 * starting it and collects every titel event, so tests can check which stream titles were
 * reported. The tests cover the secret path prefix, playlist resolving, redirect limits, ICY
 * metadata in relayed streams, replacing a tile's stream, licence refusal and the image proxy.
 */
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using SolmeLor.Kern;

namespace SolmeLor.Tests;

/// The core's server over loopback, with the shell's page resources as the program joins them.
public sealed class ServerTests : IDisposable
{
    readonly Ordner o = new();
    readonly Dienst dienst;
    readonly Server server;
    readonly List<string> titel = new();

    public ServerTests()
    {
        dienst = new Dienst(o.Pfad, new Gastgeber());
        // The pages come from the resources of the built executable, loaded here as an assembly.
        server = new Server(dienst, Assembly.LoadFrom(Programmlauf.Exe));
        dienst.Server = server;
        // Events arrive as JSON text and only titel events are kept. The list is locked because
        // events and the test's reads may run on different threads.
        dienst.Ereignis += e => { var j = JsonNode.Parse(e)!; if ((string?)j["e"] == "titel") lock (titel) titel.Add((string)j["d"]!["titel"]!); };
        server.Starten();
    }

    public void Dispose() { server.Dispose(); o.Dispose(); }

    /// A raw request; gives the status, the head and the open body.
    static async Task<(int Code, string Kopf, TcpClient Verbindung, Stream Inhalt)> Holen(string adresse, string verb = "GET")
    {
        var u = new Uri(adresse);
        var c = new TcpClient();
        await c.ConnectAsync(u.Host, u.Port);
        var s = c.GetStream();
        var anfrage = Encoding.ASCII.GetBytes($"{verb} {u.PathAndQuery} HTTP/1.0\r\nHost: {u.Authority}\r\n\r\n");
        s.Write(anfrage, 0, anfrage.Length);
        var kopf = new StringBuilder();
        // The head is read byte by byte up to the blank line, so the body stays unread in the
        // stream for the caller.
        while (!kopf.ToString().EndsWith("\r\n\r\n")) { var b = s.ReadByte(); if (b < 0) break; kopf.Append((char)b); }
        // The status code is the second space-separated word of the status line.
        return (int.Parse(kopf.ToString().Split(' ')[1]), kopf.ToString(), c, s);
    }

    static async Task<int> Code(string adresse, string verb = "GET") { var a = await Holen(adresse, verb); a.Verbindung.Dispose(); return a.Code; }

    static string Rest(Stream s) { using var m = new MemoryStream(); s.CopyTo(m); return Encoding.Latin1.GetString(m.ToArray()); }

    [Fact]
    public async Task Ohne_Geheimnis_404_unbekannte_Methode_405_leerer_Pfad_ist_die_Seite()
    {
        // Without the secret segment, or with it altered, every path is a 404.
        Assert.Equal(404, await Code($"http://127.0.0.1:{server.Port}/index.html"));
        Assert.Equal(404, await Code($"http://127.0.0.1:{server.Port}/{server.Geheim}x/index.html"));
        // PUT gets 405 even for an existing page.
        Assert.Equal(405, await Code(server.Adresse + "index.html", "PUT"));
        Assert.Equal(404, await Code(server.Adresse + "gibtsnicht.js"));
        // The bare address serves the page as UTF-8 HTML.
        var a = await Holen(server.Adresse);
        using (a.Verbindung)
        {
            Assert.Equal(200, a.Code);
            Assert.Contains("Content-Type: text/html; charset=utf-8", a.Kopf);
        }
    }

    /// <summary>
    /// Covers ASX, XSPF, PLS and M3U. A relative entry is resolved against the playlist's own
    /// address, and a list with no usable http entry gives null.
    /// </summary>
    [Theory]
    [InlineData("<asx><entry><ref href=\"http://a.example/1\"/></entry></asx>", "http://a.example/1")]
    [InlineData("<playlist><trackList><track><location>http://b.example/2</location></track></trackList></playlist>", "http://b.example/2")]
    [InlineData("[playlist]\nFile1=http://c.example/3\nTitle1=C", "http://c.example/3")]
    [InlineData("#EXTM3U\n#EXTINF:-1,D\nstrom.mp3\n", "http://d.example/listen/strom.mp3")]
    [InlineData("#EXTM3U\n#nur ein Kommentar\n", null)]
    [InlineData("[playlist]\nFile1=ftp://e.example/5", null)]
    public void ListeAufloesen(string text, string? ziel) =>
        Assert.Equal(ziel, Server.ListeAufloesen(text, new Uri("http://d.example/listen/radio.m3u"))?.ToString());

    [Fact]
    public async Task Verbinden_folgt_fuenf_Umleitungen_gibt_nach_der_sechsten_auf_und_nimmt_ICY_200()
    {
        // Path /rN redirects to /rN+1 until /r6, which answers ICY 200. Starting from /r1 that is
        // five redirects; starting from /r0 it is six.
        using var sender = new Gegenstelle((ziel, s) =>
        {
            var n = int.Parse(ziel.Substring(2));
            return n < 6 ? Gegenstelle.Text(s, "", "text/plain", $"HTTP/1.1 302 Weiter\r\nLocation: /r{n + 1}")
                : Gegenstelle.Senden(s, "ICY 200 OK", "audio/mpeg", new byte[0], "icy-name: Sechs\r\n");
        });
        using var zeit = new CancellationTokenSource(10000);
        using (var v = await Server.Verbinden(new Uri(sender.Basis + "/r1"), zeit.Token))
        {
            Assert.Equal(200, v.Code);
            Assert.Equal("Sechs", v.Kopf("icy-name"));
        }
        // Six redirects exceed the limit.
        var f = await Assert.ThrowsAsync<IOException>(() => Server.Verbinden(new Uri(sender.Basis + "/r0"), zeit.Token));
        Assert.Equal("Zu viele Umleitungen.", f.Message);
    }

    /// <summary>
    /// Builds an ICY metadata block: one byte counting 16-byte units, then the text padded with
    /// zeros. StreamTitle='Eins'; is 19 bytes, so n is 2 and the block is 33 bytes.
    /// </summary>
    static byte[] Meta(string text)
    {
        var roh = Encoding.Latin1.GetBytes(text);
        var n = (roh.Length + 15) / 16;
        var block = new byte[1 + n * 16];
        block[0] = (byte)n;
        roh.CopyTo(block, 1);
        return block;
    }

    [Fact]
    public async Task Weiterleitung_nimmt_ICY_Titel_aus_dem_Ton_und_meldet_jeden_Wechsel_einmal()
    {
        using var sender = new Gegenstelle(async (_, s) =>
        {
            // icy-metaint 4 means every 4 audio bytes are followed by a metadata block.
            var k = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: audio/mpeg\r\nicy-metaint: 4\r\n\r\n");
            s.Write(k, 0, k.Length);
            var eins = Meta("StreamTitle='Eins';");
            // The first block is split after 9 bytes across two writes. The zero byte after BBBB
            // is an empty metadata block. The repeated Eins, the dash title and the Latin-1 é each
            // test one case.
            foreach (var teil in new[]
            {
                Encoding.ASCII.GetBytes("AAAA").Concat(eins.Take(9)).ToArray(), eins.Skip(9).ToArray(),
                Encoding.ASCII.GetBytes("BBBB\0CCCC").Concat(Meta("StreamTitle='Eins';")).ToArray(),
                Encoding.ASCII.GetBytes("DDDD").Concat(Meta("StreamTitle='-';")).ToArray(),
                Encoding.ASCII.GetBytes("EEEE").Concat(Meta("StreamTitle='Caf\u00e9';")).ToArray(),
                Encoding.ASCII.GetBytes("FFFF"),
            })
            {
                s.Write(teil, 0, teil.Length);
                s.Flush();
                await Task.Delay(150);
            }
        });
        var a = await Holen(server.Adresse + "strom?u=" + Uri.EscapeDataString(sender.Basis + "/icy") + "&k=kachel");
        using (a.Verbindung)
        {
            Assert.Equal(200, a.Code);
            Assert.Contains("Content-Type: audio/mpeg", a.Kopf);
            // The metadata is removed, so only the audio bytes reach the client.
            Assert.Equal("AAAABBBBCCCCDDDDEEEEFFFF", Rest(a.Inhalt));
        }
        // Eins is reported once despite the repeat, the dash title is not reported, and Café is
        // decoded from Latin-1.
        Assert.Equal(new[] { "Eins", "Café" }, titel);
        // The last title is kept per tile and returned by the titel call.
        Assert.Equal("Café", (string?)await dienst.Ok("titel", new { k = "kachel" }));
    }

    [Fact]
    public async Task Weiterleitung_folgt_drei_Wiedergabelisten_bis_zum_Ton()
    {
        // a.pls points to b.m3u, which points to c.m3u, which points to the audio. Each relative
        // entry resolves against its own list.
        using var sender = new Gegenstelle((ziel, s) => ziel switch
        {
            "/a.pls" => Gegenstelle.Text(s, "[playlist]\nFile1=b.m3u\n", "audio/x-scpls"),
            "/b.m3u" => Gegenstelle.Text(s, "c.m3u\n", "audio/x-mpegurl"),
            "/c.m3u" => Gegenstelle.Text(s, "ton\n", "audio/x-mpegurl"),
            _ => Gegenstelle.Text(s, "TON", "audio/mpeg"),
        });
        var a = await Holen(server.Adresse + "strom?u=" + Uri.EscapeDataString(sender.Basis + "/a.pls") + "&k=kachel");
        using (a.Verbindung)
            Assert.Equal("TON", Rest(a.Inhalt));
    }

    [Fact]
    public async Task Eine_zweite_Weiterleitung_derselben_Kachel_beendet_die_erste()
    {
        using var sender = new Gegenstelle(async (_, s) =>
        {
            var k = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: audio/mpeg\r\n\r\n");
            s.Write(k, 0, k.Length);
            for (var i = 0; i < 200; i++) { s.Write(new byte[64], 0, 64); await Task.Delay(50); }
        });
        var strom = server.Adresse + "strom?u=" + Uri.EscapeDataString(sender.Basis + "/endlos") + "&k=kachel";
        // The source would send for about 10 seconds (200 writes, 50 ms apart). The first body
        // must end within 8 seconds once the second request for the same tile arrives, and the
        // second must still deliver.
        var erste = await Holen(strom);
        using (erste.Verbindung)
        {
            Assert.True(erste.Inhalt.Read(new byte[64], 0, 64) > 0);
            var zweite = await Holen(strom);
            using (zweite.Verbindung)
            {
                var puffer = new byte[4096];
                var uhr = System.Diagnostics.Stopwatch.StartNew();
                while (erste.Inhalt.Read(puffer, 0, puffer.Length) > 0 && uhr.Elapsed.TotalSeconds < 8) { }
                Assert.True(uhr.Elapsed.TotalSeconds < 8);
                Assert.True(zweite.Inhalt.Read(puffer, 0, puffer.Length) > 0);
            }
        }
    }

    [Fact]
    public async Task Strom_verweigert_eine_falsche_Adresse_und_ohne_Lizenz_oder_Testzeit_alles()
    {
        // An ftp address is rejected with 400.
        Assert.Equal(400, await Code(server.Adresse + "strom?u=ftp%3A%2F%2Fa.example%2F&k=x"));
        File.WriteAllText(o["lizenz.json"], new JsonObject { ["testBeginn"] = DateTimeOffset.UtcNow.AddDays(-15).ToString("o") }.ToJsonString());
        File.WriteAllText(Lizenz.RegistryErsatz, "");
        // With the trial started 15 days ago in lizenz.json and the RegistryErsatz file emptied,
        // the stream is refused with 403.
        Assert.Equal(403, await Code(server.Adresse + "strom?u=http%3A%2F%2F127.0.0.1%3A9%2F&k=x"));
    }

    [Fact]
    public async Task Bild_verweigert_was_kein_Bild_ist()
    {
        using var seite = new Gegenstelle((_, s) => Gegenstelle.Text(s, "<html></html>", "text/html"));
        // The HTML answer is refused with 415; the .png name does not make it an image.
        Assert.Equal(415, await Code(server.Adresse + "bild?u=" + Uri.EscapeDataString(seite.Basis + "/logo.png")));
    }
}
