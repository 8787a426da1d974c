// Stand-in for the station directory radio-browser.info, which can't be reached here: a small HTTP
// server on loopback that answers the requests of the core and the page from a data file of
// stations in the directory's JSON form. See README, "Stand-ins".
//   mono RadioBrowser.exe [port] [data file]     (defaults: 8089, sender.json beside the program)
// then start the program with SOLMELOR_DATENBANK=http://127.0.0.1:<port>.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 8089;
var datei = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "sender.json");
var sender = JsonNode.Parse(File.ReadAllText(datei))!.AsArray().OfType<JsonObject>().ToList();

var hoerer = new HttpListener();
hoerer.Prefixes.Add($"http://127.0.0.1:{port}/");
hoerer.Start();
Console.WriteLine($"http://127.0.0.1:{port}");

while (true)
{
    var k = hoerer.GetContext();
    var pfad = k.Request.Url!.AbsolutePath;
    var q = k.Request.QueryString;
    List<JsonObject>? treffer = pfad switch
    {
        "/json/stations/search" => Suchen(q),
        "/json/stations/byurl" => sender.Where(s => Text(s, "url") == q["url"] || Text(s, "url_resolved") == q["url"]).ToList(),
        _ when pfad.StartsWith("/json/stations/byuuid/") => sender.Where(s => Text(s, "stationuuid") == pfad.Substring(22)).ToList(),
        _ => null,
    };
    var inhalt = Encoding.UTF8.GetBytes(treffer == null ? "Not found" : new JsonArray(treffer.Select(s => s.DeepClone()).ToArray()).ToJsonString());
    k.Response.StatusCode = treffer == null ? 404 : 200;
    k.Response.ContentType = treffer == null ? "text/plain" : "application/json";
    try { k.Response.OutputStream.Write(inhalt, 0, inhalt.Length); k.Response.Close(); }
    catch (HttpListenerException) { }  // the asker went away
}

List<JsonObject> Suchen(System.Collections.Specialized.NameValueCollection q)
{
    bool Enthaelt(string wert, string? teil) => teil == null || wert.IndexOf(teil, StringComparison.OrdinalIgnoreCase) >= 0;
    var liste = sender.Where(s => Enthaelt(Text(s, "name"), q["name"])
        && (q["tag"] == null || Text(s, "tags").Split(',').Any(t => Enthaelt(t, q["tag"])))
        && (q["countrycode"] == null || string.Equals(Text(s, "countrycode"), q["countrycode"], StringComparison.OrdinalIgnoreCase))
        && (q["hidebroken"] != "true" || Zahl(s, "lastcheckok") == 1));
    var absteigend = q["reverse"] == "true";
    liste = q["order"] switch
    {
        "clickcount" or "bitrate" => absteigend ? liste.OrderByDescending(s => Zahl(s, q["order"]!)) : liste.OrderBy(s => Zahl(s, q["order"]!)),
        "name" => absteigend ? liste.OrderByDescending(s => Text(s, "name"), StringComparer.OrdinalIgnoreCase) : liste.OrderBy(s => Text(s, "name"), StringComparer.OrdinalIgnoreCase),
        _ => liste,
    };
    return liste.Skip(int.TryParse(q["offset"], out var o) ? o : 0).Take(int.TryParse(q["limit"], out var l) ? l : int.MaxValue).ToList();
}

static string Text(JsonObject s, string k) => (string?)s[k] ?? "";
static long Zahl(JsonObject s, string k) => (long?)s[k] ?? 0;
