/*
 * Runs a local HTTP server on the loopback address; only requests whose path begins with the
 * random Geheim segment are served, and all others get a bare 404. Starten must run first: it
 * binds the listener, sets Port and hands each connection to Bedienen, which reads the request
 * head and dispatches it. RPC calls go to dienst.Aufruf, event streams relay dienst.Ereignis, and
 * the remaining GET routes serve logo files, remote images, proxied radio streams or embedded UI
 * resources. The stream proxy resolves playlists through Verbinden, removes ICY metadata in
 * Durchleiten and records titles in Titel. The shared token ende and the per-tile sources in
 * laufend let Dispose or a newer stream stop running work.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SolmeLor.Kern;

public sealed class Server : IDisposable
{
    private readonly Dienst dienst;
    private readonly Assembly oberflaeche;
    /// <summary>
    /// Sent as the User-Agent header on every outgoing request made by Verbinden.
    /// </summary>
    private const string Kennung = "VLC/3.0.20 LibVLC/3.0.20";
    /// <summary>
    /// Port 0 lets the operating system pick a free port; the real port is read back in Starten.
    /// </summary>
    private readonly TcpListener hoerer = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Cancelled only by Dispose; the accept loop, event streams, image fetches and stream proxies
    /// all stop on it directly or through linked tokens.
    /// </summary>
    private readonly CancellationTokenSource ende = new();

    /// <summary>Geheimer Mandant: dieser Teil der Adresse gehört jeder Programmkopie.</summary>
    public string Geheim { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    /// <summary>
    /// Stays 0 until Starten has run.
    /// </summary>
    public int Port { get; private set; }
    public string Adresse => $"http://127.0.0.1:{Port}/{Geheim}/";

    public readonly ConcurrentDictionary<string, string> Titel = new();     // Kachel → aktueller Titel
    private readonly ConcurrentDictionary<string, CancellationTokenSource> laufend = new(); // ein Kanal je Kachel

    public Server(Dienst dienst, Assembly oberflaeche)
    {
        this.dienst = dienst;
        this.oberflaeche = oberflaeche;
    }

    /// <summary>
    /// The accept loop runs in the background and serves each client on its own task, so a long
    /// stream never blocks new connections; the loop ends when ende is cancelled or accepting
    /// throws.
    /// </summary>
    public void Starten()
    {
        this.hoerer.Start();
        this.Port = ((IPEndPoint)this.hoerer.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (this.ende.IsCancelled() == false)
            {
                TcpClient c;
                try { c = await this.hoerer.AcceptTcpClientAsync(this.ende.Token); }
                catch { break; }
                _ = Task.Run(() => this.Bedienen(c));
            }
        });
    }

    /// <summary>
    /// Cancelling ende first ends the accept loop; stopping the listener and cancelling each stream
    /// source in laufend then stops active stream proxies.
    /// </summary>
    public void Dispose()
    {
        try { this.ende.Cancel(); this.hoerer.Stop(); } catch { }
        foreach (var kanal in this.laufend.Values)
        { try { kanal.Cancel(); } catch { } }
    }

    private async Task Bedienen(TcpClient c)
    {
        // Disposing the client after every request closes the connection, which matches the
        // Connection: close header sent with each reply.
        using var _c = c;
        try
        {
            c.NoDelay = true;
            var netz = c.GetStream();

            // Der Kopf einer Anfrage ist klein. Die Grenze hält ihn dennoch beieinander:
            // schickt jemand endlos Zeichen ohne Ende, kostet das höchstens diese Möglichkeit
            // und nicht das Speicherwachstum der Kernprozesses.
            var kopf = await KopfLesen(netz, this.ende.Token);
            // Null means the peer closed before sending anything, or the head hit the 64 KiB limit
            // without ending.
            if (kopf == null) return;
            var teile = kopf.Split("\r\n")[0].Split(' ');
            if (teile.Length < 2) return;
            var verb = teile[0];
            var ziel = teile[1];
            var fragezeichen = ziel.IndexOf('?');
            // Only the path is percent-decoded here; the query stays raw so Abfrage can split on
            // '&' before decoding each pair.
            var pfad = Uri.UnescapeDataString(fragezeichen < 0 ? ziel : ziel[..fragezeichen]);
            var abfrage = fragezeichen < 0 ? "" : ziel[(fragezeichen + 1)..];
            var daten = Abfrage(abfrage);

            // Unbekannte Mandanten: antworten ohne jede Diagnose.
            if (pfad.StartsWith("/" + this.Geheim + "/") == false)
            {
                await Antwort(netz, 404, "text/plain", Encoding.UTF8.GetBytes("Nicht gefunden"));
                return;
            }
            // Geheim is 12 random bytes as 24 hex characters, so 26 characters are cut:
            // "/<secret>/logos/a.png" becomes "logos/a.png".
            pfad = pfad[(this.Geheim.Length + 2)..];

            // RPC and event routes are matched before the method check; every other route accepts
            // only GET and HEAD and answers 405 otherwise.
            if (verb == "POST" && pfad == "rpc") { await this.RpcPerPost(netz, kopf); return; }
            if (verb == "GET" && pfad == "ereignisse") { await this.EreignisseLiefern(netz); return; }
            if (verb != "GET" && verb != "HEAD") { await Antwort(netz, 405, "text/plain", []); return; }

            switch (pfad)
            {
                case "strom":
                    await this.Strom(netz, daten.GetValueOrDefault("u", ""), daten.GetValueOrDefault("k", ""));
                    return;
                case "bild":
                    await this.Bild(netz, daten.GetValueOrDefault("u", ""));
                    return;
                case "ordnerbild":
                    await DateiLiefern(netz, this.dienst.LogoOrdnerDatei(daten.GetValueOrDefault("n", "")));
                    return;
                default:
                    // The text after "logos/" goes to dienst.LogoDatei; a null or missing file
                    // yields an empty 404 in DateiLiefern.
                    if (pfad.StartsWith("logos/"))
                    {
                        await DateiLiefern(netz, this.dienst.LogoDatei(pfad[6..]));
                        return;
                    }
                    break;
            }

            // An empty remainder, such as a request for the base Adresse, serves index.html.
            if (pfad == "") pfad = "index.html";
            // Resource names are compared with backslashes turned into slashes, so the path
            // "app.js" matches a resource named "ui/app.js".
            var ressource = this.oberflaeche.GetManifestResourceNames()
                .FirstOrDefault(n => n.Replace('\\', '/') == "ui/" + pfad);
            if (ressource == null) { await Antwort(netz, 404, "text/plain", Encoding.UTF8.GetBytes("Nicht gefunden")); return; }
            using var s = this.oberflaeche.GetManifestResourceStream(ressource)!;
            using var puffer = new MemoryStream();
            await s.CopyToAsync(puffer);
            await Antwort(netz, 200, Typ(pfad), puffer.ToArray());
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        catch (Exception e) { Programm.Fehlerprotokoll("Server: " + e); }
    }

    /// <summary>
    /// Pairs are split on '&amp;' with empty pieces skipped; '+' turns into a space before
    /// percent-decoding, a name without '=' maps to "", and a repeated name keeps its last value:
    /// "a=1&amp;b&amp;a=x+y" gives a="x y", b="".
    /// </summary>
    private static Dictionary<string, string> Abfrage(string q)
    {
        var d = new Dictionary<string, string>();
        foreach (var teil in q.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var ist = teil.IndexOf('=');
            var name = Uri.UnescapeDataString((ist < 0 ? teil : teil[..ist]).Replace('+', ' '));
            var wert = ist < 0 ? "" : Uri.UnescapeDataString(teil[(ist + 1)..].Replace('+', ' '));
            d[name] = wert;
        }
        return d;
    }

    /// <summary>
    /// The extension is lower-cased first, so "LOGO.PNG" maps to image/png; any unknown or missing
    /// extension falls back to application/octet-stream.
    /// </summary>
    public static string Typ(string pfad) => Path.GetExtension(pfad).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpeg" or ".jpg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".ico" => "image/x-icon",
        ".bmp" => "image/bmp",
        ".wav" => "audio/wav",
        ".woff2" => "font/woff2",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Reads one byte at a time so that nothing after the head is consumed: the POST body or audio
    /// that follows stays in the stream for the caller. Latin-1 maps each byte to exactly one
    /// character.
    /// </summary>
    private static async Task<string?> KopfLesen(Stream s, CancellationToken ct, int grenze = 65536)
    {
        var puffer = new List<byte>(1024);
        var ein = new byte[1];
        while (puffer.Count < grenze)
        {
            // At end of stream a partial head is still returned; null only when not a single byte
            // arrived.
            if (await s.ReadAsync(ein, ct) == 0) return puffer.Count == 0 ? null : Encoding.Latin1.GetString(puffer.ToArray());
            puffer.Add(ein[0]);
            var n = puffer.Count;
            // "GET / HTTP/1.1\r\n\r\n" returns "GET / HTTP/1.1", with the blank-line terminator
            // removed.
            if (n >= 4 && puffer[n - 4] == 13 && puffer[n - 3] == 10 && puffer[n - 2] == 13 && puffer[n - 1] == 10)
                return Encoding.Latin1.GetString(puffer.ToArray(0, n - 4));
            // A head ended by two bare line feeds is converted to CRLF so callers can always split
            // on "\r\n".
            if (n >= 2 && puffer[n - 2] == 10 && puffer[n - 1] == 10)
                return Encoding.Latin1.GetString(puffer.ToArray(0, n - 2)).Replace("\n", "\r\n");
        }
        return null;
    }

    private static async Task Antwort(Stream s, int code, string typ, byte[] inhalt, string zusatz = "")
    {
        // Every response closes the connection; zusatz must end with CRLF, and the default
        // no-store is left out when zusatz sets its own Cache-Control.
        var kopf = $"HTTP/1.1 {code} {(code == 200 ? "OK" : "Fehler")}\r\nContent-Type: {typ}\r\nContent-Length: {inhalt.Length}\r\n{(zusatz.Contains("Cache-Control:") ? "" : "Cache-Control: no-store\r\n")}X-Content-Type-Options: nosniff\r\n{zusatz}Connection: close\r\n\r\n";
        // The head is ASCII-encoded, so the content type and zusatz must be plain ASCII.
        await s.WriteAsync(Encoding.ASCII.GetBytes(kopf));
        if (inhalt.Length > 0) await s.WriteAsync(inhalt);
    }

    /// <summary>
    /// The whole file is read into memory and its type is taken from its extension; a null path or
    /// missing file gives an empty 404.
    /// </summary>
    private async Task DateiLiefern(Stream netz, string? datei)
    {
        if (datei == null || File.Exists(datei) == false)
        { await Antwort(netz, 404, "text/plain", []); return; }
        await Antwort(netz, 200, Typ(datei), await File.ReadAllBytesAsync(datei));
    }

    private async Task RpcPerPost(Stream netz, string kopf)
    {
        // The body length comes from the Content-Length header in the head and is capped at 4 MiB:
        // a declared 5,000,000 reads at most 4,194,304 bytes, and a missing header means an empty
        // body.
        var länge = Regex.Match(kopf, @"(?im)^content-length:\s*(\d+)");
        var soll = länge.Success ? Math.Min(int.Parse(länge.Groups[1].Value), 4194304) : 0;
        var daten = new byte[soll];
        var gelesen = 0;
        // Reading stops early at end of stream; whatever arrived is passed on.
        while (gelesen < soll)
        {
            var n = await netz.ReadAsync(daten.AsMemory(gelesen));
            if (n == 0) break;
            gelesen += n;
        }
        // The reply from dienst.Aufruf is always sent with status 200 as JSON.
        var antwort = await this.dienst.Aufruf(Encoding.UTF8.GetString(daten, 0, gelesen));
        await Antwort(netz, 200, "application/json", Encoding.UTF8.GetBytes(antwort));
    }

    /// <summary>Server-Sent Events: offene Verbindung, die Ereignisse einzeln herausgibt.</summary>
    private async Task EreignisseLiefern(Stream netz)
    {
        // Each event connection gets its own queue; the handler only enqueues, so raising Ereignis
        // never waits on the network.
        var warteschlange = new BlockingCollection<string>();
        void Weiterleiten(string e) => warteschlange.Add(e);
        this.dienst.Ereignis += Weiterleiten;
        try
        {
            await netz.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n"));
            while (this.ende.IsCancelled() == false)
            {
                // TryTake blocks for up to 15 seconds, so it runs on the thread pool; on timeout
                // the ": still" comment line is sent, which event-stream clients ignore. The loop
                // checks ende only after each wait, and a failed write ends it and unsubscribes in
                // the finally block.
                var e = await Task.Run(() => warteschlange.TryTake(out var x, 15000) ? x : null);
                // Ohne Ereignis gelegentlich etwas senden – sonst schließen Zwischengeräte
                // die stille Verbindung und die Oberfläche fällt hinter die Wahrheit.
                await netz.WriteAsync(Encoding.UTF8.GetBytes(e == null ? ": still\n\n" : "data: " + e + "\n\n"));
            }
        }
        finally { this.dienst.Ereignis -= Weiterleiten; }
    }

    /// <summary>Bild nachliefern: Logos vieler Sender sind nicht lokal, sondern ein Bild im Netz.</summary>
    private async Task Bild(Stream netz, string url)
    {
        // Only absolute http or https addresses are fetched; anything else gets an empty 400.
        if (Uri.TryCreate(url, UriKind.Absolute, out var adresse) == false
            || (adresse.Scheme != "http" && adresse.Scheme != "https"))
        { await Antwort(netz, 400, "text/plain", []); return; }
        try
        {
            using var zeit = CancellationTokenSource.CreateLinkedTokenSource(this.ende.Token);
            // The ten-second limit covers connecting, redirects and reading the body.
            zeit.CancelAfter(TimeSpan.FromSeconds(10));
            using var v = await Verbinden(adresse, zeit.Token);
            // Anything other than 200 after redirects is reported as 404, and a non-image content
            // type as 415.
            if (v.Code != 200) { await Antwort(netz, 404, "text/plain", []); return; }
            var typ = v.Kopf("content-type");
            if (typ.StartsWith("image/") == false) { await Antwort(netz, 415, "text/plain", []); return; }
            using var puffer = new MemoryStream();
            var block = new byte[16384];
            // The limit is checked before each read, so the body can reach up to 3,016,383 bytes
            // before reading stops; the rest is not fetched.
            while (puffer.Length < 3_000_000)
            {
                var n = await v.Strom.ReadAsync(block, zeit.Token);
                if (n == 0) break;
                puffer.Write(block, 0, n);
            }
            // Unlike other replies, logos may be cached for a day; this header takes the place of
            // no-store.
            await Antwort(netz, 200, typ, puffer.ToArray(), "Cache-Control: max-age=86400\r\n");
        }
        catch
        {
            // Any failure, including the timeout, becomes an empty 404; a failure while writing
            // that reply is ignored.
            try { await Antwort(netz, 404, "text/plain", []); } catch { }
        }
    }

    private async Task Strom(Stream netz, string url, string schlüssel)
    {
        // The licence check comes before any outgoing connection is made.
        if (this.dienst.Lizenz.Darf() == false)
        { await Antwort(netz, 403, "text/plain", "GESPERRT"u8.ToArray()); return; }
        if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out var adresse) == false
            || (adresse.Scheme != "http" && adresse.Scheme != "https"))
        { await Antwort(netz, 400, "text/plain", "Ungueltige Adresse"u8.ToArray()); return; }

        // With a key, any earlier stream for the same key is cancelled and replaced, so each tile
        // plays at most one stream.
        var mein = CancellationTokenSource.CreateLinkedTokenSource(this.ende.Token);
        if (schlüssel != "")
        {
            if (this.laufend.TryGetValue(schlüssel, out var früher))
            { try { früher.Cancel(); } catch { } }
            this.laufend[schlüssel] = mein;
        }
        Verbindung? v = null;
        try
        {
            using (var anlauf = CancellationTokenSource.CreateLinkedTokenSource(mein.Token))
            {
                // The 12-second limit covers only connecting and resolving playlists; once the
                // using block ends, playback stops only through mein.
                anlauf.CancelAfter(TimeSpan.FromSeconds(12));
                // Follows up to three playlist hops, for example pls to m3u to stream. If the
                // address after the third hop is still a playlist, its body is then relayed as audio.
                for (var stufe = 0; stufe < 4; stufe++)
                {
                    v?.Dispose();
                    v = await Verbinden(adresse, anlauf.Token, true);
                    // A status of 400 or higher after redirects ends the request with 502 and the
                    // remote status code.
                    if (v.Code >= 400)
                    { await Antwort(netz, 502, "text/plain", Encoding.UTF8.GetBytes("Sender meldet " + v.Code)); return; }
                    var typ = v.Kopf("content-type").ToLowerInvariant();
                    // A playlist is recognised by the path extension or by the content type.
                    var istListe = Regex.IsMatch(adresse.AbsolutePath, @"\.(asx|pls|m3u|m3u8|xspf)$", RegexOptions.IgnoreCase)
                        || typ.Contains("mpegurl") || typ.Contains("scpls") || typ.Contains("x-ms-asf") || typ.Contains("xspf");
                    if (istListe == false || stufe == 3) break;
                    var listenInhalt = await TextLesen(v.Strom, anlauf.Token);
                    var nächste = ListeAufloesen(listenInhalt, adresse);
                    if (nächste == null) { await Antwort(netz, 502, "text/plain", Encoding.UTF8.GetBytes("Leere Wiedergabeliste")); return; }
                    adresse = nächste;
                }
            }
            var art = v!.Kopf("content-type");
            if (art == "" || art.StartsWith("text/")) art = "audio/mpeg";
            await netz.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 200 OK\r\nContent-Type: " + art + "\r\nCache-Control: no-store\r\nAccept-Ranges: none\r\nConnection: close\r\n\r\n"),
                mein.Token);
            // A missing or non-numeric icy-metaint leaves metaint at 0, and the bytes are then
            // passed through unchanged.
            int.TryParse(v.Kopf("icy-metaint"), out var metaint);
            await Durchleiten(v.Strom, netz, metaint, schlüssel, mein.Token);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or SocketException or ObjectDisposedException)
        {
            // Der Hörer ging oder ein anderer Sender übernahm die Kachel – beides ist gewollt.
        }
        catch (Exception e)
        {
            try { await Antwort(netz, 502, "text/plain", Encoding.UTF8.GetBytes(e.Message)); } catch { }
        }
        finally
        {
            v?.Dispose();
            // The pair overload removes the entry only while it still holds this source, so a
            // newer stream that took the key keeps its entry.
            if (schlüssel != "") this.laufend.TryRemove(new KeyValuePair<string, CancellationTokenSource>(schlüssel, mein));
            mein.Dispose();
        }
    }

    /// <summary>Schaufel: Audio läuft weiter; Titelzeilen (ICY) werden angezeigt und NIE ausgegeben.</summary>
    private async Task Durchleiten(Stream von, Stream nach, int metaint, string schlüssel, CancellationToken ct)
    {
        // Cut into the ICY layout: after every metaint audio bytes comes one length byte, then
        // length×16 bytes of metadata. metaRest -1 means audio with bisMeta bytes left, 0 means
        // the next byte is a length, and above 0 counts metadata bytes still to read. The state
        // survives across reads, so boundaries can fall anywhere. With metaint 16000 and a
        // 16384-byte read holding length byte 2, 16000 audio bytes are copied, 32 metadata bytes
        // are collected, and the last 351 bytes are audio. Because ausgabe is as large as puffer,
        // the audio of one read always fits.
        var puffer = new byte[16384];
        var ausgabe = new byte[16384];
        var bisMeta = (long)metaint;
        int metaRest = -1;             // -1: noch nicht gerechnet
        var meta = new List<byte>();
        while (ct.IsCancellationRequested == false)
        {
            int n;
            using (var still = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // A read that sees no data for five minutes is cancelled, and the cancellation
                // ends the stream.
                still.CancelAfter(TimeSpan.FromMinutes(5));
                n = await von.ReadAsync(puffer, still.Token);
            }
            if (n == 0) break;
            if (metaint <= 0)
            {
                await nach.WriteAsync(puffer.AsMemory(0, n), ct);
                continue;
            }
            int aus = 0;
            int i = 0;
            while (i < n)
            {
                if (metaRest < 0)
                {
                    // Bis zur Titelzeile: Audio einfach durchreichen.
                    var anzahl = (int)Math.Min(bisMeta, n - i);
                    Buffer.BlockCopy(puffer, i, ausgabe, aus, anzahl);
                    aus += anzahl; i += anzahl; bisMeta -= anzahl;
                    if (bisMeta == 0) metaRest = 0;
                }
                else if (metaRest == 0 && meta.Count == 0)
                {
                    // The length byte counts 16-byte units, at most 255×16 = 4080 bytes.
                    var länge = puffer[i++] * 16;
                    // A zero length means no metadata this time, so counting restarts for the next
                    // audio block.
                    if (länge == 0) { metaRest = -1; bisMeta = metaint; }
                    else { metaRest = länge; meta.Clear(); meta.Capacity = länge; }
                }
                else
                {
                    var stück = Math.Min(metaRest, n - i);
                    for (var j = 0; j < stück; j++) meta.Add(puffer[i + j]);
                    i += stück; metaRest -= stück;
                    if (metaRest == 0)
                    {
                        this.TitelMerken(meta.ToArray(), schlüssel);
                        meta.Clear(); metaRest = -1; bisMeta = metaint;
                    }
                }
            }
            if (aus > 0) await nach.WriteAsync(ausgabe.AsMemory(0, aus), ct);
        }
    }

    private void TitelMerken(byte[] roh, string schlüssel)
    {
        if (schlüssel == "") return;
        string text;
        // Strict UTF-8 throws on invalid bytes, and the text is then decoded as Latin-1.
        try { text = new UTF8Encoding(false, true).GetString(roh); }
        catch { text = Encoding.Latin1.GetString(roh); }
        // The lazy pattern stops at "';" so apostrophes inside a title survive; the second pattern
        // catches a title without the closing semicolon.
        var m = Regex.Match(text, @"StreamTitle='(.*?)';", RegexOptions.Singleline);
        if (m.Success == false) m = Regex.Match(text, @"StreamTitle='([^']*)'");
        // Ohne StreamTitle besser nichts ausgeben als den nächsten Block für einen Titel zu halten.
        if (m.Success == false) return;
        // Trailing NUL bytes are removed from the title before it is compared.
        var titel = m.Groups[1].Value.Trim().TrimEnd('\0').Trim();
        // Empty titles, "-" and repeats of the stored title are dropped, so a "titel" message is
        // reported only when a key's title changes.
        if (titel == "" || titel == "-" || Titel.TryGetValue(schlüssel, out var alt) && alt == titel) return;
        Titel[schlüssel] = titel;
        this.dienst.Melden("titel", new { schluessel = schlüssel, titel });
    }

    /// <summary>
    /// Reading stops once at least 256 KiB are buffered or the stream ends, and the bytes are then
    /// decoded as UTF-8.
    /// </summary>
    private static async Task<string> TextLesen(Stream s, CancellationToken ct)
    {
        using var m = new MemoryStream(); var p = new byte[8192];
        while (m.Length < 262144)
        { var n = await s.ReadAsync(p, ct); if (n == 0) break; m.Write(p, 0, n); }
        return Encoding.UTF8.GetString(m.ToArray());
    }

    public static Uri? ListeAufloesen(string text, Uri basis)
    {
        string? f = null;
        var m0 = Regex.Match(text, @"<ref\s+href\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase);
        if (m0.Success) f = m0.Groups[1].Value;
        if (f == null)
        { var m=Regex.Match(text,@"<location>\s*([^<\s]+)\s*</location>",RegexOptions.IgnoreCase);if(m.Success)f=m.Groups[1].Value; }
        if (f == null)
        { var m=Regex.Match(text,@"(?im)^\s*File\d*\s*=\s*(\S+)");if(m.Success)f=m.Groups[1].Value; }
        if (f == null)
            foreach (var zeile in text.Split('\n').Select(x => x.Trim()))
            { if (zeile==""||zeile.StartsWith('#'))continue; if(Regex.IsMatch(zeile,@"^https?://",RegexOptions.IgnoreCase)){f=zeile;break;}if(Uri.TryCreate(basis,zeile,out var z)){f=z.ToString();break;} }
        return f != null && Uri.TryCreate(basis, WebUtility.HtmlDecode(f), out var u) && (u.Scheme == "http" || u.Scheme == "https") ? u : null;
    }

    /// <summary>
    /// Holds one response: status code, headers looked up without regard to case, and Strom
    /// positioned just after the response head. Kopf returns "" for a missing header.
    /// </summary>
    public sealed class Verbindung : IDisposable
    {
        public int Code;
        public TcpClient? Tcp;
        public Dictionary<string, string> Koepfe = new(StringComparer.OrdinalIgnoreCase);
        public Stream Strom = Stream.Null;
        public string Kopf(string n) => this.Koepfe.TryGetValue(n, out var v) ? v.Trim() : "";
        public void Dispose()
        { try { this.Strom.Dispose(); } catch { } try { this.Tcp?.Dispose(); } catch { } }
    }

    /// <summary>
    /// Makes up to six attempts, the first request plus five redirects, each on a new TCP
    /// connection with TLS for https. HTTP/1.0 keeps servers from using chunked transfer encoding,
    /// and Icy-MetaData asks for the inline titles that Durchleiten removes.
    /// </summary>
    public static async Task<Verbindung> Verbinden(Uri u, CancellationToken ct, bool metadaten = false)
    {
        for (var umleitung = 0; umleitung < 6; umleitung++)
        {
            var v = new Verbindung { Tcp = new TcpClient { NoDelay = true } };
            try
            {
                await v.Tcp.ConnectAsync(u.Host, u.Port, ct);
                Stream strom = v.Tcp.GetStream();
                if (u.Scheme == "https")
                {
                    var ssl = new SslStream(strom);
                    await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = u.IdnHost }, ct);
                    strom = ssl;
                }
                var anfrage = $"GET {u.PathAndQuery} HTTP/1.0\r\nHost: {u.IdnHost}{(u.IsDefaultPort ? "" : ":" + u.Port)}\r\nUser-Agent: {Kennung}\r\nAccept: */*\r\n{(metadaten ? "Icy-MetaData: 1\r\n" : "")}Connection: close\r\n\r\n";
                await strom.WriteAsync(Encoding.ASCII.GetBytes(anfrage), ct);
                var roh = await KopfLesen(strom, ct) ?? throw new IOException("Keine Antwort vom Sender.");
                var zeilen = roh.Split("\r\n");
                // Both "HTTP/1.x 200" and "ICY 200" status lines are accepted; a repeated header
                // keeps its last value.
                var erste = Regex.Match(zeilen[0], @"^(?:HTTP/\d(?:\.\d)?|ICY)\s+(\d{3})");
                if (erste.Success == false) throw new IOException("Unbekannte Antwort vom Sender.");
                v.Code = int.Parse(erste.Groups[1].Value);
                foreach (var zeile in zeilen.Skip(1))
                {
                    var ist = zeile.IndexOf(':');
                    if (ist > 0) v.Koepfe[zeile[..ist].Trim()] = zeile[(ist + 1)..].Trim();
                }
                v.Strom = strom;
                // A 3xx with a usable Location, which may be relative, is followed; a 3xx without
                // one is returned as it is.
                if (v.Code is >= 300 and < 400)
                {
                    var ziel = v.Kopf("location");
                    if (ziel != null && ziel.Length > 0 && Uri.TryCreate(u, ziel, out var weiter))
                    { v.Dispose(); u = weiter; continue; }
                }
                return v;
            }
            catch { v.Dispose(); throw; }
        }
        throw new IOException("Zu viele Umleitungen.");
    }
}
