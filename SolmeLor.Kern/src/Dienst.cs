/*
 * Answers JSON calls from the user interface and sends JSON events back to it, covering settings,
 * station lists, playlist import and export, licence, updates and station logos. Aufruf parses
 * each request, Ausfuehren picks the action by its name, and the result or error is wrapped in a
 * reply that carries the caller's id. Melden raises Ereignis for unrequested events such as
 * licence changes or download progress. For logos, LogoSuchen collects image addresses from
 * radio-browser.info, the stream's headers and likely homepages. It downloads them through
 * LogoHolen, keeps the first one LogoEndung recognises by its content, and caches it in the own
 * logo folder. The static HttpClient and the static index of the last server that answered are
 * shared by every instance.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SolmeLor.Kern;

public sealed class Dienst
{
    /// <summary>
    /// Root data folder; the settings, the station list and the own logo folder all live under it.
    /// </summary>
    public readonly string Daten;

    public Einstellungen Einstellungen { get; }
    public Einstellungen Sender { get; }
    public Lizenz Lizenz { get; }
    public Aktualisierung Update { get; }
    /// <summary>
    /// Stays null until something assigns it; the "titel" call returns null while it is unset.
    /// </summary>
    public Server? Server { get; set; }
    /// <summary>
    /// Receives each event as one JSON string of the form {"e":name,"d":payload}, built by Melden.
    /// </summary>
    public event Action<string>? Ereignis;

    private readonly IHost host;
    /// <summary>
    /// Set by "updateHolen" and read by "updateStarten", so a download must succeed before an
    /// update can be started.
    /// </summary>
    private string? updateDatei;
    /// <summary>
    /// Search key to the UTC time of its last failed logo search; every access is inside a lock
    /// because concurrent calls can reach it.
    /// </summary>
    private readonly Dictionary<string, DateTime> logoFehlversuch = new();

    /// Dateiendungen, die als Logobild gewählt werden dürfen. Alles andere lehnt das Programm ab.
    private static readonly string[] BildEndungen =
        { ".png", ".jpg", ".jpeg", ".gif", ".svg", ".webp", ".ico", ".bmp" };

    /// <summary>
    /// Shared by all instances; every request through it decompresses automatically and gives up
    /// after 12 seconds.
    /// </summary>
    private static readonly HttpClient Netz = new(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All })
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    private static readonly string[] Datenbank =
    {
        "de1.api.radio-browser.info", "de2.api.radio-browser.info", "fi1.api.radio-browser.info", "all.api.radio-browser.info",
    };
    /// <summary>
    /// Index of the server that last answered; each query starts there, and it is shared across all
    /// instances.
    /// </summary>
    private static int datenbankNr;
    /// SOLMELOR_DATENBANK: eine oder mehrere Grundadressen (durch Leerzeichen getrennt) an Stelle der Server oben.
    private static string[] Datenbanken => Environment.GetEnvironmentVariable("SOLMELOR_DATENBANK") is { Length: > 0 } e
        ? e.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(b => b.TrimEnd('/')).ToArray() : Datenbank.Select(h => "https://" + h).ToArray();

    /// Bekannte Streamanbieter; deren Domain ist nicht die Homepage des Senders.
    private static readonly Regex LogoCdn = new(@"(^|\.)(streamtheworld|laut\.fm|radiohost|streamabc|infomaniak|zeno\.fm|radio\.co|shoutcast|akamai|akamaized|cloudfront|addradio|rndfnk|streamakaci|stream-icy|ice\.|icecast|audiostream|radioca\.st|radionomy|streema|mixlr|securenetsystems|radiojar|onlineradiobox|liveradio|fastcast4u|caster\.fm|radio\.net|radio\.de)", RegexOptions.IgnoreCase);

    public Dienst(string daten, IHost host)
    {
        Daten = daten;
        this.host = host;
        Einstellungen = new Einstellungen(daten, "einstellungen.json");
        // Checked before Sender is constructed, so the first run is recognised only when neither
        // the file nor its backup exists.
        bool erstSender = !File.Exists(Path.Combine(daten, "sender.json")) && !File.Exists(Path.Combine(daten, "sender.json.bak"));
        Sender = new Einstellungen(daten, "sender.json");
        if (erstSender) StartsenderAnlegen();
        Lizenz = new Lizenz(daten);
        Update = new Aktualisierung(Lizenz);
        Directory.CreateDirectory(LogoOrdnerEigen);
        // Because the client is static, the user agent is added only by the first instance, and it
        // is not added twice.
        if (!Netz.DefaultRequestHeaders.UserAgent.Any()) Netz.DefaultRequestHeaders.UserAgent.ParseAdd("SolmeLor/" + Programm.Version);
    }

    /// Startsender für die allererste Ausführung (eingebettete startsender.json).
    private void StartsenderAnlegen()
    {
        try
        {
            // Without this embedded resource nothing is seeded and the station list stays empty.
            using var s = typeof(Dienst).Assembly.GetManifestResourceStream("startsender.json");
            if (s == null) return;
            // Only a non-empty array is stored, under "favorites"; a parse error is written to the
            // error log and does not stop construction.
            if (JsonNode.Parse(s) is JsonArray liste && liste.Count > 0) Sender.Setzen("favorites", liste);
        }
        catch (Exception e) { Programm.Fehlerprotokoll("Startsender: " + e.Message); }
    }

    /// <summary>
    /// The anonymous type gives the property names, so Melden("lizenz", z) yields
    /// {"e":"lizenz","d":…}.
    /// </summary>
    public void Melden(string e, object d) =>
        Ereignis?.Invoke(JsonSerializer.Serialize(new { e, d }));

    /// <summary>
    /// Expects {"id":n,"m":name,"p":{…}} and answers {id, ok:true, d} or {id, ok:false, fehler}; if
    /// parsing fails before the id is read, the reply carries id 0.
    /// </summary>
    public async Task<string> Aufruf(string roh)
    {
        long id = 0;
        try
        {
            // Input that parses to JSON null makes the null-forgiving access throw, and that error
            // is turned into an error reply.
            var o = JsonNode.Parse(roh)!.AsObject();
            id = (long?)o["id"] ?? 0;
            var name = (string?)o["m"] ?? "";
            // A missing or non-object "p" becomes an empty object, so every handler can read
            // parameters without null checks.
            var p = o["p"] as JsonObject ?? new JsonObject();
            var erg = await Ausfuehren(name, p);
            return JsonSerializer.Serialize(new { id, ok = true, d = erg });
        }
        catch (Exception x)
        {
            // Expected network and I/O failures, and plain Exception (used throughout for
            // user-facing messages), are not logged; other types, such as a JSON parse error, are
            // logged with their stack trace.
            if (x is not (InvalidOperationException or IOException or HttpRequestException or TaskCanceledException) && x.GetType() != typeof(Exception))
                Programm.Fehlerprotokoll(x.ToString());
            // Timeouts and connection failures get fixed messages; every other error passes its
            // own message through to the interface.
            var meldung = x switch
            {
                TaskCanceledException => "Zeitüberschreitung, der Server antwortet nicht.",
                HttpRequestException => "Keine Verbindung zum Internet oder der Server ist nicht erreichbar.",
                _ => x.Message
            };
            return JsonSerializer.Serialize(new { id, ok = false, fehler = meldung });
        }
    }

    /// <summary>
    /// Fetches the server version before reading the licence state, so the state already holds the
    /// new values. "neu" is true only for a non-empty server version that Aktualisierung.Neuer
    /// rates above the running version.
    /// </summary>
    public async Task<JsonObject> UpdatePruefen()
    {
        await Lizenz.VersionHolen();
        var z = Lizenz.Zustand();
        var sv = (string?)z["serverVersion"] ?? "";
        return new JsonObject
        {
            ["neu"] = sv != "" && Aktualisierung.Neuer(sv, Programm.Version),
            ["version"] = sv,
            ["hinweis"] = (string?)z["versionHinweis"] ?? "",
            ["hinweisEn"] = (string?)z["versionHinweisEn"] ?? "",
        };
    }

    /// <summary>
    /// A missing or null key gives an empty string; a non-string value makes the cast throw, and
    /// Aufruf turns that into an error reply.
    /// </summary>
    private static string S(JsonObject p, string k) => (string?)p[k] ?? "";

    // --- Logo aus dem Nutzerordner ------------------------------------

    /// Eigener Logoordner (<Daten>/Logos), hier landen Übernahmen und Automatiken.
    public string LogoOrdnerEigen => Path.Combine(Daten, "Logos");
    /// Für die Oberfläche (logoListe/Logoordner): der gewählte Ordner, sonst der eigene.
    public string LogoOrdner()
    {
        // Falls back to the own folder when the setting is empty or the chosen folder no longer
        // exists.
        var eigen = Einstellungen.Text("logoOrdner", "");
        return eigen != "" && Directory.Exists(eigen) ? eigen : LogoOrdnerEigen;
    }
    /// Als Bild gilt nur, was eine der Bildendungen hat.
    private static bool IstBild(string pfad) => BildEndungen.Contains(Path.GetExtension(pfad).ToLowerInvariant());
    /// Nur ein Dateiname, ohne Ordneranteil und ohne ungültige Zeichen.
    private static bool NurName(string n) =>
        n != "" && n == Path.GetFileName(n) && n.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && n is not ("." or "..");

    /// Pfad einer Datei aus dem eigenen Ordner (null bei ungültigem Namen).
    public string? LogoDatei(string name) => NurName(name) && IstBild(name) ? Path.Combine(LogoOrdnerEigen, name) : null;
    /// Name einer Datei aus dem für die Oberfläche gewählten Ordner (für die Vorschau).
    public string? LogoOrdnerDatei(string name) => NurName(name) && IstBild(name) ? Path.Combine(LogoOrdner(), name) : null;

    /// Übernimmt ein Bild in den eigenen Ordner und liefert seine Logomarke (logos/name).
    /// Bei gleichem Inhalt wird keine zweite Datei angelegt.
    private string LogoUebernehmen(string quelle)
    {
        if (!File.Exists(quelle) || !IstBild(quelle)) throw new Exception("Das ist keine Bilddatei (png, jpg, gif, svg, webp, ico).");
        if (new FileInfo(quelle).Length > 10_000_000) throw new Exception("Das Bild ist größer als 10 MB.");
        var ziel = Path.Combine(LogoOrdnerEigen, Path.GetFileName(quelle));
        if (Path.GetFullPath(quelle).Equals(Path.GetFullPath(ziel), StringComparison.OrdinalIgnoreCase)) return "logos/" + Path.GetFileName(ziel);
        var stamm = Path.GetFileNameWithoutExtension(quelle);
        var ext = Path.GetExtension(quelle);
        for (var i = 2; File.Exists(ziel); i++)
        {
            // The cheap length comparison runs first, so both files are read only when their sizes
            // match.
            if (new FileInfo(ziel).Length == new FileInfo(quelle).Length &&
                File.ReadAllBytes(ziel).AsSpan().SequenceEqual(File.ReadAllBytes(quelle))) return "logos/" + Path.GetFileName(ziel);
            ziel = Path.Combine(LogoOrdnerEigen, $"{stamm} ({i}){ext}");
        }
        // At this point the target name is known to be free, so the copy does not need to
        // overwrite.
        File.Copy(quelle, ziel);
        return "logos/" + Path.GetFileName(ziel);
    }

    // --- Logo automatisch ---------------------------------------------

    /// Abfrage bei radio-browser.info: nur Senderabfragen sind erlaubt, bei einem Fehler
    /// wird der nächste Server versucht, der erfolgreiche wird beim nächsten Mal zuerst gefragt.
    private async Task<JsonNode?> Datenbankabfrage(string pfad, JsonObject? werte)
    {
        // Only three paths pass, for example "stations/search" or "stations/byuuid/" followed by 8
        // to 64 hex digits or dashes; anything else throws before any request is made.
        if (!Regex.IsMatch(pfad, @"^stations/(search|byurl|byuuid/[0-9a-fA-F-]{8,64})$"))
            throw new Exception("Unbekannte Abfrage.");
        // Keys and values are percent-encoded, so {"name":"Radio X","limit":"20"} becomes
        // "?name=Radio%20X&limit=20"; object or array values become empty.
        var q = werte == null ? "" : "?" + string.Join("&", werte.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value is JsonValue v ? v.ToString() : "")));
        Exception? letzter = null;
        var basen = Datenbanken;
        for (var versuch = 0; versuch < basen.Length; versuch++)
        {
            // Rotates from the last good server; with four servers and datenbankNr at 2, the order
            // is 2, 3, 0, 1.
            var nr = (datenbankNr + versuch) % basen.Length;
            try
            {
                using var r = await Netz.GetAsync($"{basen[nr]}/json/{pfad}{q}");
                r.EnsureSuccessStatusCode();
                var erg = JsonNode.Parse(await r.Content.ReadAsStringAsync());
                // Remembered only after the body has parsed, so a server that returns broken JSON
                // is not preferred next time.
                datenbankNr = nr;
                return erg;
            }
            catch (Exception x) { letzter = x; }
        }
        // Rethrows the last server's error; the generic message appears only when the server list
        // is empty.
        throw letzter ?? new Exception("radio-browser.info ist nicht erreichbar.");
    }

    /// Lädt eine Adresse (Logomarke aus dem Sender oder Favicon-Kandidat), Obergrenze max Bytes, Rückgabe (Inhalt, Endadresse).
    private static async Task<(byte[] Daten, string Url)?> LogoHolen(string url, int max = 2_000_000)
    {
        try
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return null;
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            req.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (SolmeLor)");
            // Reading the headers first lets the body be streamed, so an oversized response is cut
            // off early instead of being loaded whole.
            using var r = await Netz.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            if (!r.IsSuccessStatusCode) return null;
            using var teil = await r.Content.ReadAsStreamAsync();
            using var speicher = new MemoryStream();
            var puffer = new byte[16384];
            int gelesen;
            while ((gelesen = await teil.ReadAsync(puffer)) > 0)
            {
                speicher.Write(puffer, 0, gelesen);
                // Checked after each 16 KB chunk, so up to one chunk beyond the limit is buffered
                // before the download is dropped.
                if (speicher.Length > max) return null;
            }
            return speicher.Length == 0 ? null : (speicher.ToArray(), r.RequestMessage?.RequestUri?.ToString() ?? url);
        }
        catch { return null; }
    }

    /// Dateiendung nach Bildinhalt (die Datei vom Sender lässt man nie mit ihrer eigenen Endung entstehen).
    private static string? LogoEndung(byte[] d)
    {
        bool Beginnt(byte[] k) => d.Length >= k.Length && d.AsSpan(0, k.Length).SequenceEqual(k);
        if (Beginnt([0x89, 0x50, 0x4E, 0x47])) return ".png";
        if (Beginnt([0xFF, 0xD8, 0xFF])) return ".jpg";
        if (Beginnt([0x47, 0x49, 0x46, 0x38])) return ".gif";
        if (d.Length > 12 && Beginnt([0x52, 0x49, 0x46, 0x46]) && d[8] == 0x57 && d[9] == 0x45 && d[10] == 0x42 && d[11] == 0x50) return ".webp";
        if (Beginnt([0, 0, 1, 0]) && d.Length > 6 && d[4] > 0) return ".ico";
        var anfang = Encoding.UTF8.GetString(d, 0, Math.Min(d.Length, 1000));
        if (anfang.TrimStart().Contains("<svg", StringComparison.OrdinalIgnoreCase) && d.Length < 512 * 1024 &&
            !Regex.IsMatch(Encoding.UTF8.GetString(d), @"<script|\son\w+\s*=", RegexOptions.IgnoreCase)) return ".svg";
        return null;
    }

    /// Macht eine Logoadresse zur absoluten Adresse ("" wenn sie so nicht benutzt werden darf).
    private static string LogoAbsolut(string basis, string rel)
    {
        // HTML entities are decoded first, because href values often contain "&amp;". Data URLs
        // and empty values give "". basis must be absolute, or new Uri throws; LogoSeite checks
        // this beforehand. A root-relative "/favicon.ico" resolves to the root of basis.
        rel = WebUtility.HtmlDecode(rel.Trim());
        if (rel == "" || rel.StartsWith("data:")) return "";
        return Uri.TryCreate(new Uri(basis), rel, out var u) && (u.Scheme == "http" || u.Scheme == "https") ? u.ToString() : "";
    }

    /// Logoadressen aus einer Internetseite: zuerst die Icons der Seite (größte zuerst),
    /// dann /favicon.ico, dann das og:image der Seite.
    private static async Task<List<string>> LogoSeite(string seite)
    {
        var liste = new List<string>();
        // Pages are capped at 1 MB, half the image limit.
        var daten = await LogoHolen(seite, 1_000_000);
        // Resolves relative links against the final address after redirects; if the page could not
        // be loaded, the given address is used instead.
        var basis = daten?.Url ?? seite;
        // Returns an empty list when the base is not absolute, which also keeps LogoAbsolut from
        // throwing.
        if (!Uri.TryCreate(basis, UriKind.Absolute, out _)) return liste;
        if (daten != null)
        {
            var seitentext = Encoding.UTF8.GetString(daten.Value.Daten);
            var kandidaten = new List<(int Rang, string Url)>();
            foreach (Match tag in Regex.Matches(seitentext, @"<link\b[^>]*>", RegexOptions.IgnoreCase))
            {
                var rel = Regex.Match(tag.Value, @"\brel=[""']?([^""'>]+)", RegexOptions.IgnoreCase);
                var href = Regex.Match(tag.Value, @"\bhref=[""']?([^""'\s>]+)", RegexOptions.IgnoreCase);
                if (!rel.Success || !href.Success) continue;
                var art = rel.Groups[1].Value.ToLowerInvariant();
                if (!art.Contains("icon")) continue;
                // Only the first number is read, so sizes="32x32" gives 32.
                var sizes = Regex.Match(tag.Value, @"sizes=[""']?(\d+)", RegexOptions.IgnoreCase);
                var groesse = sizes.Success ? int.Parse(sizes.Groups[1].Value) : 0;
                // Apple touch icons always come first; other icons rank by their size, and unsized
                // ones by 16. Example: apple-touch-icon 180 ranks 1180, icon 32x32 ranks 32, a
                // plain icon ranks 16, and a mask icon is forced to 1.
                var rang = art.Contains("apple-touch") ? 1000 + groesse : groesse > 0 ? groesse : 16;
                if (art.Contains("mask-icon")) rang = 1;
                kandidaten.Add((rang, LogoAbsolut(basis, href.Groups[1].Value)));
            }
            liste.AddRange(kandidaten.OrderByDescending(i => i.Rang).Select(i => i.Url));
        }
        // Added even when the page itself could not be loaded, as long as the address is absolute.
        liste.Add(LogoAbsolut(basis, "/favicon.ico"));
        if (daten != null)
        {
            // Matches only meta tags in which property comes before content.
            var og = Regex.Match(Encoding.UTF8.GetString(daten.Value.Daten),
                @"<meta[^>]+property=[""']og:image[""'][^>]*content=[""']([^""']+)", RegexOptions.IgnoreCase);
            if (og.Success) liste.Add(LogoAbsolut(basis, og.Groups[1].Value));
        }
        // Drops unusable addresses (returned as "") and repeated ones, keeping the first position.
        return liste.Where(x => x != "").Distinct().ToList();
    }

    /// <summary>
    /// Returns a logo mark "logos/auto-&lt;key&gt;&lt;ext&gt;" or null. The key is the MD5 hex of
    /// the trimmed, lowercased stream address, a "|" and the trimmed favicon, so the same pair
    /// always maps to the same file.
    /// </summary>
    private async Task<string?> LogoSuchen(string stream, string name, string favicon)
    {
        var schluessel = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(stream.Trim().ToLowerInvariant() + "|" + favicon.Trim()))).ToLowerInvariant();
        // Looks for an existing logo under every extension LogoEndung can produce; a hit ends the
        // search with no network access.
        foreach (var endung in new[] { ".png", ".jpg", ".gif", ".webp", ".ico", ".svg" })
            if (File.Exists(Path.Combine(LogoOrdnerEigen, "auto-" + schluessel + endung))) return "logos/auto-" + schluessel + endung;
        // A search that failed for this key in the last three days returns null at once, without
        // repeating the downloads.
        lock (logoFehlversuch) if (logoFehlversuch.TryGetValue(schluessel, out var zeit) && DateTime.UtcNow - zeit < TimeSpan.FromDays(3)) return null;
        var kandidaten = new List<string>();    // direkte Bildadressen (Datenbank, Senderdaten)
        var seiten = new List<string>();        // Internetseiten, auf denen nach dem Logo gesucht wird
        // The favicon given by the caller is tried first, but only as an absolute http(s) address.
        if (favicon.StartsWith("http://") || favicon.StartsWith("https://")) kandidaten.Add(favicon);
        // Database lookups, header reads and homepage guesses run only for an http(s) stream;
        // otherwise only the given favicon is tried.
        if (Uri.TryCreate(stream, UriKind.Absolute, out var su) && (su.Scheme == "http" || su.Scheme == "https"))
        {
            var senderHost = su.Host.ToLowerInvariant();
            var treffer = new List<JsonNode>();
            try
            {
                // Lookup by exact stream address; errors are ignored, so the name search can still
                // run.
                if (await Datenbankabfrage("stations/byurl", new JsonObject { ["url"] = stream }) is JsonArray a) treffer.AddRange(a.Where(x => x != null)!);
            }
            catch { }
            if (treffer.Count == 0 && name.Trim() != "")
            {
                // Kein Treffer über die Adresse: Suche nach dem Namen.
                try
                {
                    // Asks for up to 20 working stations, most clicked first.
                    if (await Datenbankabfrage("stations/search", new JsonObject { ["name"] = name.Trim(), ["limit"] = "20", ["hidebroken"] = "true", ["order"] = "clickcount", ["reverse"] = "true" }) is JsonArray alle)
                        foreach (var x in alle)
                        {
                            if (x == null) continue;
                            string HostVon(string k) => Uri.TryCreate((string?)x![k] ?? "", UriKind.Absolute, out var adresse) ? adresse.Host.ToLowerInvariant() : "";
                            // An entry whose stream host matches replaces any earlier pick and
                            // ends the loop. An entry that only matches the name, ignoring case,
                            // replaces the previous pick, so the last name match is kept unless a
                            // host match follows.
                            var passt = HostVon("url_resolved") == senderHost || HostVon("url") == senderHost;
                            if (!passt && !string.Equals(((string?)x["name"] ?? "").Trim(), name.Trim(), StringComparison.CurrentCultureIgnoreCase)) continue;
                            treffer = new List<JsonNode> { x };
                            if (passt) break;       // den zur Adresse passenden Sender vor dem erstbesten Namen
                        }
                }
                catch { }
            }
            // Only the first three entries contribute a favicon and a homepage.
            foreach (var eintrag in treffer.Take(3))
            {
                var icon = (string?)eintrag!["favicon"] ?? "";
                if (icon != "") kandidaten.Add(icon);
                var seite = (string?)eintrag["homepage"] ?? "";
                if (seite != "") seiten.Add(seite);
            }
            // Der Kopf icy-url nennt bei sehr vielen Sendern die Homepage.
            try
            {
                // Connecting to the stream is limited to six seconds; any failure only means no
                // homepage from this header.
                using var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                using var verb = await Server.Verbinden(su, zeit.Token, true);
                var icy = verb.Kopf("icy-url");
                // A value without a scheme is turned into an http address before it is checked.
                if (icy != "" && !icy.StartsWith("http")) icy = "http://" + icy;
                if (Uri.TryCreate(icy, UriKind.Absolute, out _)) seiten.Add(icy);
            }
            catch { }
            // Kein bekannter Streamanbieter: die Hauptdomain des Streamservers als Homepage versuchen.
            if (!LogoCdn.IsMatch(senderHost) && su.HostNameType == UriHostNameType.Dns) seiten.Add("https://" + (senderHost.Split('.') is { Length: > 2 } u ? string.Join('.', u[^2..]) : senderHost) + "/");
        }
        // Shared by all calls to Uebernehmen, so no address is downloaded twice and at most 15 are
        // tried per search.
        var probiert = new HashSet<string>();
        async Task<string?> Uebernehmen(IEnumerable<string> liste)
        {
            foreach (var adr in liste)
            {
                if (probiert.Count > 14 || !probiert.Add(adr)) continue;
                var d = await LogoHolen(adr);
                // The extension comes from the content, not from the address, and downloads of an
                // unknown type are skipped.
                if (d == null || LogoEndung(d.Value.Daten) is not { } e) continue;
                Directory.CreateDirectory(LogoOrdnerEigen);
                var datei = "auto-" + schluessel + e;
                // Saved under the key, so the next search for the same stream hits the cache check
                // above.
                await File.WriteAllBytesAsync(Path.Combine(LogoOrdnerEigen, datei), d.Value.Daten);
                return "logos/" + datei;
            }
            return null;
        }
        var gefunden = await Uebernehmen(kandidaten);
        // Pages are fetched one at a time, and only until some candidate has succeeded.
        foreach (var seite in seiten.Distinct())
        {
            if (gefunden != null) break;
            var funde = await LogoSeite(seite);
            gefunden = await Uebernehmen(funde);
        }
        // Only a complete failure is recorded; the three-day pause above depends on this entry.
        if (gefunden == null) lock (logoFehlversuch) logoFehlversuch[schluessel] = DateTime.UtcNow;
        return gefunden;
    }

    // --- Aufrufe ------------------------------------------------------

    private async Task<object?> Ausfuehren(string m, JsonObject p)
    {
        switch (m)
        {
            case "start":
                return new
                {
                    version = Programm.Version,
                    produkt = Programm.Produkt,
                    shop = "https://hersteller.example/produkt/windows/",
                    feedback = "https://hersteller.example/feedback/",
                    einst = Einstellungen.Alle(),
                    sender = Sender.Alle(),
                    lizenz = Lizenz.Zustand(),
                    wasIstNeu = Texte.WasIstNeu,
                    wasIstNeuEn = Texte.WhatsNew,
                    logoOrdner = LogoOrdner(),
                    logoOrdnerEigen = LogoOrdnerEigen,
                    plattform = OperatingSystem.IsMacOS() ? "mac" : "windows",
                };
            // An empty key returns false; the value is stored as given, JSON null included.
            case "einstellung":
            {
                var s = S(p, "s");
                if (s == "") return false;
                Einstellungen.Setzen(s, p["w"]);
                return true;
            }
            case "sender":
            {
                var s = S(p, "s");
                // Only these four keys of the station file can be written through this call.
                if (s is not ("favorites" or "folders" or "playCounts" or "eq")) throw new Exception("Unbekannter Bereich.");
                Sender.Setzen(s, p["w"]);
                return true;
            }
            case "link":
            {
                var adr = S(p, "url");
                // Only http and https addresses are handed to the host to open.
                if (!adr.StartsWith("https://") && !adr.StartsWith("http://")) throw new Exception("Nur Internetadressen werden geöffnet.");
                host.Oeffnen(adr);
                return true;
            }
            case "rb":
                // Datenbankabfrage enforces the allowed paths; if "q" is not an object, no query
                // string is sent.
                return await Datenbankabfrage(S(p, "pfad"), p["q"] as JsonObject);
            case "titel":
                return Server != null && Server.Titel.TryGetValue(S(p, "k"), out var t) ? t : null;
            case "logoWaehlen":
            {
                // Only the first chosen file is used; a cancelled dialog gives null.
                var datei = host.DateienWaehlen(S(p, "titel"), "bilder", false).FirstOrDefault();
                return datei == null ? null : LogoUebernehmen(datei);
            }
            case "logoSuchen":
                return await LogoSuchen(S(p, "url"), S(p, "name"), S(p, "favicon"));
            case "logoOrdnerListe":
            {
                var ordner = LogoOrdner();
                // Lists at most 500 image names, sorted ignoring case; "alle" reports the full
                // number of entries in the folder.
                var namen = Directory.Exists(ordner)
                    ? Directory.EnumerateFiles(ordner).Where(IstBild).Select(Path.GetFileName).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).Take(500).ToList()!
                    : new List<string>();
                // alle Einträge im Ordner, auch Unterordner
                var insgesamt = Directory.Exists(ordner) ? Directory.EnumerateFileSystemEntries(ordner).Count() : 0;
                return new { ordner, dateien = namen, alle = insgesamt };
            }
            case "logoAusOrdner":
            {
                // The name must be a plain image file name; the file is then copied from the
                // chosen folder into the own folder.
                var pfad = LogoOrdnerDatei(S(p, "name")) ?? throw new Exception("Ungültiger Dateiname.");
                return LogoUebernehmen(pfad);
            }
            case "logoOrdnerWaehlen":
            {
                var ordner = host.OrdnerWaehlen(S(p, "titel"), LogoOrdner());
                if (ordner == null) return null;
                Einstellungen.Setzen("logoOrdner", JsonValue.Create(ordner));
                return ordner;
            }
            case "logoOrdnerZurueck":
                // An empty setting makes LogoOrdner fall back to the own folder, and that folder
                // is returned.
                Einstellungen.Setzen("logoOrdner", JsonValue.Create(""));
                return LogoOrdner();
            case "logoOrdnerOeffnen":
                host.Oeffnen(LogoOrdner());
                return true;
            case "exportieren":
            {
                var ziel = host.SpeichernWaehlen(S(p, "titel"), "solmelor-favoriten.json", "json");
                if (ziel == null) return false;
                // Only favorites and folders are exported; a missing value is written as an empty
                // array.
                var datei = new JsonObject
                {
                    ["favorites"] = Sender.Wert("favorites") ?? new JsonArray(),
                    ["folders"] = Sender.Wert("folders") ?? new JsonArray()
                };
                await File.WriteAllTextAsync(ziel, datei.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                return ziel;
            }
            case "importieren":
            {
                var datei = host.DateienWaehlen(S(p, "titel"), "liste", false).FirstOrDefault();
                // Import only reads and returns the content; the station list is not changed here.
                if (datei == null) return null;
                // The extension decides between a playlist and a backup; a backup must be a JSON
                // object with a "favorites" array.
                if (Path.GetExtension(datei).ToLowerInvariant() is ".m3u" or ".m3u8" or ".pls")
                {
                    var roh = await File.ReadAllTextAsync(datei);
                    return PlaylistLesen(datei, roh);
                }
                if (JsonNode.Parse(await File.ReadAllTextAsync(datei)) is not JsonObject o) throw new Exception("Die Datei ist keine SolmeLor-Sicherung.");
                if (o["favorites"] is not JsonArray) throw new Exception("In der Datei stehen keine Favoriten.");
                return o;
            }
            case "dateiLaden":
            {
                // Eine per Ziehen abgelegte Datei: eine Playlist (m3u/pls) oder eine Sicherung (json).
                var name = S(p, "name"); var roh = S(p, "text");
                // The size limit counts characters of the passed text, not bytes on disk.
                if (roh.Length > 20_000_000) throw new Exception("Die Datei ist zu groß.");
                var ext = Path.GetExtension(name).ToLowerInvariant();
                if (ext is ".m3u" or ".m3u8" or ".pls") return PlaylistLesen(name, roh);
                if (ext != ".json") throw new Exception("Diese Datei kann SolmeLor nicht laden. Möglich sind m3u, m3u8, pls und SolmeLor-Sicherungen (json).");
                if (JsonNode.Parse(roh) is not JsonObject o) throw new Exception("Die Datei ist keine SolmeLor-Sicherung.");
                if (o["favorites"] is not JsonArray) throw new Exception("In der Datei stehen keine Favoriten.");
                return o;
            }
            case "lizenz":
                return Lizenz.Zustand();
            case "lizenzAktivieren":
            {
                // A failed activation is thrown as a plain Exception, so its message reaches the
                // interface without being logged.
                var (ok, fehler) = await Lizenz.Aktivieren(S(p, "token"));
                if (!ok) throw new Exception(fehler);
                var zustand = Lizenz.Zustand();
                // Listeners get the new state as an event as well as in the reply.
                Melden("lizenz", zustand);
                return zustand;
            }
            case "lizenzEntfernen":
                // After the token is removed, the new state is reported the same way as after
                // activation.
                Lizenz.TokenEntfernen();
                {
                    var zustand = Lizenz.Zustand();
                    Melden("lizenz", zustand);
                    return zustand;
                }
            case "lizenzPruefen":
            {
                var zustand = await Lizenz.Nachpruefen();
                Melden("lizenz", zustand);
                return zustand;
            }
            case "updatePruefen":
                return await UpdatePruefen();
            case "updateHolen":
            {
                // Progress is forwarded as "updateFortschritt" events carrying the two callback
                // values.
                var (ok, fehler, pfad) = await Update.Holen((a, g) => Melden("updateFortschritt", new { a, g }));
                if (!ok) throw new Exception(fehler);
                updateDatei = pfad!;
                return true;
            }
            case "updateStarten":
            {
                if (updateDatei == null) throw new Exception("Es wurde noch kein Update geladen.");
                var (ok, fehler) = Update.Starten(updateDatei);
                if (!ok) throw new Exception(fehler);
                // After a successful start, a "beenden" event with a null payload is sent.
                Melden("beenden", null!);
                return true;
            }
            case "miniBefehl":
                // Relays the command as an event with a copy of "v"; nothing else is done with it
                // here.
                Melden("miniBefehl", new { a = S(p, "a"), v = p["v"]?.DeepClone() });
                return true;
            case "miniZustand":
                Melden("miniZustand", p.DeepClone());
                return true;
            default:
                throw new Exception("Unbekannter Aufruf: " + m);
        }
    }

    /// Liest eine Playlist (pls oder m3u/m3u8) als Favoritenliste ein; alle Sender kommen in
    /// einen Ordner mit dem Dateinamen der Playlist. Nur http- und https-Adressen werden übernommen.
    public static JsonObject PlaylistLesen(string pfad, string text)
    {
        var ordner = Path.GetFileNameWithoutExtension(pfad).Replace('-', ' ').Replace('_', ' ').Trim();
        // Carriage returns are removed first, so files with Windows and Unix line endings split
        // the same way.
        var zeilen = text.Replace("\r", "").Split('\n').Select(z => z.Trim()).ToList();
        var eintraege = new List<(string Name, string Url, string Logo)>();
        // A "[playlist]" line anywhere selects PLS parsing, whatever the file's extension.
        if (zeilen.Any(z => z.Equals("[playlist]", StringComparison.OrdinalIgnoreCase)))
        {
            // PLS
            var rohwerte = zeilen.Where(z => z.Contains('=')).Select(z => (B: z[..z.IndexOf('=')].Trim().ToLowerInvariant(), W: z[(z.IndexOf('=') + 1)..].Trim())).ToList();
            foreach (var (schluessel, url) in rohwerte.Where(w => w.B.StartsWith("file")))
            {
                // The suffix pairs entries: "file1" takes its name from "title1", and the address
                // is used when that title is missing or blank.
                var nr = schluessel[4..];
                var titel = rohwerte.FirstOrDefault(w => w.B == "title" + nr).W;
                eintraege.Add((string.IsNullOrWhiteSpace(titel) ? url : titel, url, ""));
            }
        }
        else
        {
            // m3u/m3u8: die #EXTINF-Zeile liegt über der Adresszeile; ein vorhandenes Logo auch.
            string? name = null; string? logo = null;
            foreach (var z in zeilen)
            {
                // Name and logo taken from an EXTINF line apply only to the next address line, and
                // both are cleared after it; the name is the text after the last comma.
                if (z.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
                {
                    var komma = z.LastIndexOf(',');
                    name = komma < 0 ? null : z[(komma + 1)..].Trim();
                    var lm = Regex.Match(z, "tvg-logo=\"([^\"]*)\"");
                    logo = lm.Success ? lm.Groups[1].Value : null;
                }
                else if (z.Length > 0 && !z.StartsWith('#'))
                {
                    eintraege.Add((string.IsNullOrWhiteSpace(name) ? z : name, z, logo ?? ""));
                    name = null; logo = null;
                }
            }
        }
        var sender = new JsonArray();
        foreach (var (name, url, logo) in eintraege)
        {
            // Entries that are not absolute http or https addresses are dropped silently.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) continue;
            if (u.Scheme != "http" && u.Scheme != "https") continue;
            // The id is "custom-" plus the first 12 hex digits of the SHA-1 of the address, so the
            // same address gets the same id in every import, and repeated addresses share one id.
            var id = "custom-" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant()[..12];
            sender.Add(new JsonObject { ["stationuuid"] = id, ["name"] = name, ["url_resolved"] = url, ["favicon"] = logo, ["folder"] = ordner });
        }
        // A playlist that yields no usable address is an error, not an empty result.
        if (sender.Count == 0) throw new Exception("In der Playlist steht kein Stream-Link (http/https).");
        // The result has the same shape as a backup, plus "playlist": true, and holds the single
        // folder name.
        return new JsonObject { ["favorites"] = sender, ["folders"] = new JsonArray(ordner), ["playlist"] = true };
    }
}
