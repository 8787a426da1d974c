using System.Linq;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SolmeLor.Kern;

/// <summary>
/// Der Dienst der Radioplattformen: Er hält die Einstellungen, die Favoriten, die Lizenz,
/// das Update und die Anschrift der radio-browser.info-Datenbank und beantwortet die
/// Aufrufe der Oberfläche.
/// </summary>
public sealed class Dienst
{
  /// <summary>Ordner Daten neben der Anwendung; dort liegen Einstellungen, Sender, Logos.</summary>
  public readonly string Daten;

  private readonly IHost host;
  private string? updateDatei;      // der zuletzt geladene Updater

  private static readonly string[] BildEndungen =
    { ".png", ".jpg", ".jpeg", ".gif", ".svg", ".webp", ".ico", ".bmp" };
  // Für Anfragen an radio-browser.info und um Updates zu holen: kurze Verbindungen,
  // dekomprimiert.
  private static readonly HttpClient Netz = new(new SocketsHttpHandler
  {
    AutomaticDecompression = System.Net.DecompressionMethods.All
  })
  {
    Timeout = TimeSpan.FromSeconds(12)
  };

  private static readonly string[] Datenbank =
  {
    "de1.api.radio-browser.info", "de2.api.radio-browser.info",
    "fi1.api.radio-browser.info", "all.api.radio-browser.info"
  };
  private static int datenbankNr;     // welcher Server zuletzt geantwortet hat

  public Einstellungen Einstellungen { get; }
  public Einstellungen Sender { get; }
  public Lizenz Lizenz { get; }
  public Aktualisierung Update { get; }

  /// <summary>Ereignisse für die Anwendung, jeweils als JSON-Zeile { e, d }.</summary>
  public event Action<string>? Ereignis;

  /// <summary>Der Server der Anwendung, sofern es einen gibt; sonst <c>null</c>.</summary>
  public Server? Server { get; set; }

  public Dienst(string daten, IHost host)
  {
    Daten = daten;
    this.host = host;
    Einstellungen = new(daten);
    // Sender: Favoriten, Ordner und Ähnliches. Fehlen Datei und Sicherung, ist es der
    // erste Start; dann werden die Startsender angelegt.
    bool neu = !File.Exists(Path.Combine(daten, "sender.json"))
      && !File.Exists(Path.Combine(daten, "sender.json.bak"));
    Sender = new(daten, "sender.json");
    if (neu) StartsenderAnlegen();
    Lizenz = new(daten);
    Update = new(Lizenz);
    Directory.CreateDirectory(LogoOrdnerEigen);
    // The HttpClient is static and shared by all instances, so the User-Agent is added only once.
    if (!Netz.DefaultRequestHeaders.UserAgent.Any())
      Netz.DefaultRequestHeaders.UserAgent.ParseAdd($"SolmeLor/{Programm.Version}");
  }

  private void StartsenderAnlegen()
  {
    try
    {
      // A missing resource or an empty array leaves the favourites untouched.
      using var inhalt = typeof(Dienst).Assembly.GetManifestResourceStream("startsender.json");
      if (inhalt is null) return;
      if (JsonNode.Parse(inhalt) is JsonArray st && st.Count > 0)
        Sender.Setzen("favorites", st);
    }
    catch (Exception f) { Programm.Fehlerprotokoll($"Startsender: {f.Message}"); }
  }

  /// <summary>
  /// Schickt ein Ereignis, etwa { e: "lizenz", d: { … } }, als JSON-Zeile an alle, die
  /// <see cref="Ereignis"/> abonniert haben.
  /// </summary>
  public void Melden(string e, object? d)
  {
    string zeile = JsonSerializer.Serialize(new { e, d });
    Ereignis?.Invoke(zeile);
  }

  // ----------------------------------------------------- Aufruf der Oberfläche

  /// <summary>Ein Aufruf der Oberfläche. Nimmt { id, m, p } und gibt { i, ok, v/f } zurück.</summary>
  public async Task<string> Aufruf(string roh)
  {
    long id = 0;
    try
    {
      JsonObject msg = JsonNode.Parse(roh)!.AsObject();
      // id is read first so that even a failing call can answer with the matching id; it stays 0
      // if missing.
      id = (long?)msg["id"] ?? 0;
      string m = (string?)msg["m"] ?? "";
      // A missing or non-object p becomes an empty object, so handlers read their fields as empty
      // strings.
      var par = msg["p"] as JsonObject ?? new JsonObject();
      object? v = await Ausfuehren(m, par);
      return JsonSerializer.Serialize(new { i = id, ok = true, v });
    }
    catch (Exception f)
    {
      // These exception types count as expected failures and are not written to the error log.
      bool jahresfrist = f is InvalidOperationException or IOException
        or HttpRequestException or TaskCanceledException;
      // A plain Exception is the kind this class throws for user messages, so it is not logged
      // either.
      if (!jahresfrist && f.GetType() != typeof(Exception)) Programm.Fehlerprotokoll(f.ToString());
      // Timeouts and network errors get a readable message; all others pass their own message
      // through.
      string nachricht = f is TaskCanceledException ? "Zeitüberschreitung, der Server antwortet nicht."
                        : f is HttpRequestException ? "Keine Verbindung zum Internet oder der Server ist nicht erreichbar."
                        : f.Message;
      return JsonSerializer.Serialize(new { i = id, ok = false, f = nachricht });
    }
  }

  /// <summary>Prüft auf eine neue Programmversion (frisch).</summary>
  public async Task<JsonObject> UpdatePruefen()
  {
    await Lizenz.VersionHolen();
    JsonObject z = Lizenz.Zustand();
    string sv = (string?)z["serverVersion"] ?? "";
    return new JsonObject
    {
      ["neu"] = sv != "" && Aktualisierung.Neuer(sv, Programm.Version),
      ["version"] = sv,
      ["hinweis"] = (string?)z["versionHinweis"] ?? "",
      ["hinweisEn"] = (string?)z["versionHinweisEn"] ?? "",
    };
  }

  /// <summary>
  /// Missing or null keys read as "".
  /// </summary>
  private static string S(JsonObject p, string k) => (string?)p[k] ?? "";

  // ------------------------------------------------------ Logo-Ordner

  /// <summary>Der eigene Logo-Ordner, den das Programm selbst pflegt: Daten/Logos.</summary>
  public string LogoOrdnerEigen => Path.Combine(Daten, "Logos");

  /// <summary>
  /// Der zuletzt gewählte fremde Ordner, wenn es ihn gibt, sonst der eigene.
  /// </summary>
  public string LogoOrdner()
  {
    string eigener = Einstellungen.Text("logoOrdner", "");
    // A chosen folder that no longer exists falls back to the own folder instead of failing.
    return eigener != "" && Directory.Exists(eigener) ? eigener : LogoOrdnerEigen;
  }

  /// <summary>Endung einer Bilddatei; ico und svg zählen dazu.</summary>
  private static bool IstBild(string pfad)
    => BildEndungen.Contains(Path.GetExtension(pfad).ToLowerInvariant());

  /// <summary>Ob ein Name ein reiner Dateiname ist: keine Schrägstriche, kein .. , auf allen Systemen.</summary>
  private static bool NurName(string n)
    => n != "" && n == Path.GetFileName(n) && n.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
       && n != "." && n != "..";

  /// <summary>
  /// Der Pfad einer Bilddatei im eigenen Logo-Ordner; <c>null</c>, wenn der Name kein
  /// reiner Dateiname einer Bilddatei ist.
  /// </summary>
  public string? LogoDatei(string name)
  {
    if (!NurName(name) || !IstBild(name)) return null;
    return Path.Combine(LogoOrdnerEigen, name);
  }

  /// <summary>Der Pfad im gewählten Logo-Ordner.</summary>
  public string? LogoOrdnerDatei(string name)
  {
    if (!NurName(name) || !IstBild(name)) return null;
    return Path.Combine(LogoOrdner(), name);
  }

  /// <summary>
  /// Legt eine Bilddatei in den eigenen Logo-Ordner unter Daten/Logos, wenn sie dort nicht
  /// schon liegt, und gibt den Namen zurück, den Sender.logobild trägt (logos/…).
  /// </summary>
  private string LogoUebernehmen(string quelle)
  {
    if (!File.Exists(quelle) || !IstBild(quelle))
      throw new Exception("Das ist keine Bilddatei (png, jpg, gif, svg, webp, ico).");
    // Files over 10,000,000 bytes are rejected before any comparison or copy.
    if (new FileInfo(quelle).Length > 10_000_000)
      throw new Exception("Das Bild ist größer als 10 MB.");
    string ziel = Path.Combine(LogoOrdnerEigen, Path.GetFileName(quelle));
    // If the image already lies in the own folder, it is used as it is and not copied onto itself.
    if (Path.GetFullPath(quelle).Equals(Path.GetFullPath(ziel), StringComparison.OrdinalIgnoreCase))
      return "logos/" + Path.GetFileName(ziel);
    string basis = Path.GetFileNameWithoutExtension(quelle),
           ende = Path.GetExtension(quelle);
    // Name clashes get " (2)", " (3)" and so on; a file with identical bytes is reused instead of
    // duplicated.
    for (int n = 2; File.Exists(ziel); n++)
    {
      // Gleich, dann ist es genau dieses Bild; ist es ein anderes, die nächste Nummer
      // probieren.
      if (new FileInfo(ziel).Length == new FileInfo(quelle).Length
          && File.ReadAllBytes(ziel).AsSpan().SequenceEqual(File.ReadAllBytes(quelle)))
        return "logos/" + Path.GetFileName(ziel);
      ziel = Path.Combine(LogoOrdnerEigen, $"{basis} ({n}){ende}");
    }
    File.Copy(quelle, ziel);
    return "logos/" + Path.GetFileName(ziel);
  }

  private async Task<JsonNode?> Datenbankabfrage(string pfad, JsonObject? werte)
  {
    // Nur Suche und Sender nach UUID; alles andere darf das Programm nicht holen.
    if (!Regex.IsMatch(pfad, @"^stations/(search|byuuid/[0-9a-fA-F-]{8,64})$"))
      throw new Exception("Unbekannte Abfrage.");
    // Each key and value is URL-escaped; a nested object or array as a value becomes an empty
    // string.
    string q = werte is null ? ""
      : "?" + string.Join("&", werte.Select(kv =>
          Uri.EscapeDataString(kv.Key) + "="
          + Uri.EscapeDataString(kv.Value is JsonValue jv ? jv.ToString() : "")));
    Exception? letzte = null;
    for (int versuch = 0; versuch < Datenbank.Length; versuch++)
    {
      // Starts at the server that last answered, then walks the list once; with four hosts and
      // datenbankNr 2 the order is 2, 3, 0, 1.
      int nr = (datenbankNr + versuch) % Datenbank.Length;
      try
      {
        using var r = await Netz.GetAsync("https://" + Datenbank[nr] + "/json/" + pfad + q);
        r.EnsureSuccessStatusCode();
        var werte2 = JsonNode.Parse(await r.Content.ReadAsStringAsync());
        // Remembers the host that worked, so the next query starts there instead of at a failed
        // one.
        datenbankNr = nr;
        return werte2;
      }
      catch (Exception f) { letzte = f; }
    }
    // Rethrows the error from the last host tried; the fallback message only appears if the list
    // were empty.
    throw letzte ?? new Exception("radio-browser.info ist nicht erreichbar.");
  }

  /// <summary>Wertet einen Aufruf aus und liefert den Wert für die Oberfläche.</summary>
  private async Task<object?> Ausfuehren(string m, JsonObject p)
  {
    switch (m)
    {
      case "start":
        return new
        {
          version = Programm.Version,
          produkt = Programm.Produkt,
          webseite = "https://hersteller.example/produkt/windows/",
          feedback = "https://hersteller.example/feedback/",
          einstellungen = Einstellungen.Alle(),
          sender = Sender.Alle(),
          lizenz = Lizenz.Zustand(),
          wasistneu = Texte.WasIstNeu,
          whatsnew = Texte.WhatsNew,
          logoOrdner = LogoOrdner(),
          logoOrdnerEigen = LogoOrdnerEigen,
          system = OperatingSystem.IsMacOS() ? "mac" : "windows",
        };

      case "einstellung":
      {
        string s = S(p, "s");
        if (s == "") return false;
        Einstellungen.Setzen(s, p["w"]);
        return true;
      }

      case "sender":           // ein Bereich: { s: "favorites", w: … }
      {
        string s = S(p, "s");
        // Only these four sections may be written from the interface; any other key is refused.
        if (s is not ("favorites" or "folders" or "playCounts" or "eq"))
          throw new Exception("Unbekannter Bereich.");
        Sender.Setzen(s, p["w"]);
        return true;
      }

      case "link":
      {
        string url = S(p, "url");
        // Only http and https addresses are handed to the host to open.
        if (!url.StartsWith("https://") && !url.StartsWith("http://"))
          throw new Exception("Nur Internetadressen werden geöffnet.");
        host.Oeffnen(url);
        return true;
      }

      case "rb":
        return await Datenbankabfrage(S(p, "pfad"), p["q"] as JsonObject);

      case "titel":
        // Returns null when there is no server or no title under that key.
        return Server is not null && Server.Titel.TryGetValue(S(p, "k"), out var titel) ? titel : null;

      case "logoWaehlen":
      {
        string? bild = host.DateienWaehlen(S(p, "titel"), "bilder").FirstOrDefault();
        return bild is null ? null : LogoUebernehmen(bild);
      }

      case "logoOrdnerListe":
      {
        // Die Bilder im gewählten Ordner, per Name und nur oberste Ebene.
        string ordner = LogoOrdner();
        // At most 500 image names are returned, sorted without case; gesamt counts all entries,
        // including folders and non-images.
        var bilder = Directory.Exists(ordner)
          ? Directory.EnumerateFiles(ordner).Where(IstBild).Select(Path.GetFileName)
              .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).Take(500).ToList()
          : new List<string?>();
        int gesamt = Directory.Exists(ordner) ? Directory.EnumerateFileSystemEntries(ordner).Count() : 0;
        return new { ordner, bilder, gesamt };
      }

      case "logoAusOrdner":
      {
        // Ein Bild aus dem gewählten Logo-Ordner übernehmen.
        string quelle = LogoOrdnerDatei(S(p, "name")) ?? throw new Exception("Ungültiger Dateiname.");
        return LogoUebernehmen(quelle);
      }

      case "logoOrdnerWaehlen":
      {
        string? ordner = host.OrdnerWaehlen(S(p, "titel"), LogoOrdner());
        if (ordner is null) return null;
        Einstellungen.Setzen("logoOrdner", JsonValue.Create(ordner));
        return ordner;
      }

      case "logoOrdnerZurueck":
        // An empty string makes LogoOrdner fall back to the own folder.
        Einstellungen.Setzen("logoOrdner", JsonValue.Create(""));
        return LogoOrdner();

      case "logoOrdnerOeffnen":
        host.Oeffnen(LogoOrdner());
        return true;

      case "exportieren":
      {
        string? ziel = host.SpeichernWaehlen(S(p, "titel"), "solmelor-favoriten.json", "json");
        if (ziel is null) return false;
        var daten = new JsonObject
        {
          ["favorites"] = (JsonNode)(Sender.Wert("favorites") ?? new JsonArray()),
          ["folders"] = (JsonNode)(Sender.Wert("folders") ?? new JsonArray()),
        };
        await File.WriteAllTextAsync(ziel, daten.ToJsonString(new JsonSerializerOptions
        {
          WriteIndented = true,
          Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }));
        return ziel;
      }

      case "importieren":
      {
        string? quelle = host.DateienWaehlen(S(p, "titel"), "json").FirstOrDefault();
        if (quelle is null) return null;
        // The import is only checked and returned; nothing is saved here.
        if (JsonNode.Parse(await File.ReadAllTextAsync(quelle)) is not JsonObject daten)
          throw new Exception("Die Datei ist keine SolmeLor-Sicherung.");
        if (daten["favorites"] is not JsonArray)
          throw new Exception("In der Datei stehen keine Favoriten.");
        return daten;
      }

      case "lizenz":
        return Lizenz.Zustand();

      case "lizenzAktivieren":
      {
        var (erfolg, nachricht) = await Lizenz.Aktivieren(S(p, "token"));
        // A failed activation is thrown so that Aufruf sends it back as ok false with the message.
        if (!erfolg) throw new Exception(nachricht);
        var zuZu = Lizenz.Zustand();
        Melden("lizenz", zuZu);
        return zuZu;
      }

      case "lizenzEntfernen":
      {
        Lizenz.TokenEntfernen();
        var zuZu = Lizenz.Zustand();
        Melden("lizenz", zuZu);
        return zuZu;
      }

      case "lizenzPruefen":
      {
        var zuZu = await Lizenz.Nachpruefen();
        Melden("lizenz", zuZu);
        return zuZu;
      }

      case "updatePruefen":
        return await UpdatePruefen();

      case "updateHolen":
      {
        var (erfolg, fehler, datei) = await Update.Holen((a, g)
          => Melden("updateFortschritt", new { a, gesamt = g }));
        if (!erfolg) throw new Exception(fehler);
        updateDatei = datei;
        return true;
      }

      case "updateStarten":
      {
        // Only a file fetched by updateHolen in this same instance can be started.
        if (updateDatei is null) throw new Exception("Es wurde noch kein Update geladen.");
        var (erfolg, fehler) = Update.Starten(updateDatei);
        if (!erfolg) throw new Exception(fehler);
        // Tells the application to quit so the updater can replace the program.
        Melden("beenden", null);
        return true;
      }

      case "miniBefehl":  // Schalter der kleinen Oberfläche für die Anwendung
        // v kopiert, damit der Knoten nicht mehr an der Anfrage hängt.
        Melden("miniBefehl", new { a = S(p, "a"), v = p["v"]?.DeepClone() });
        return true;

      case "miniZustand":  // Zustand der kleinen Oberfläche für die Anwendung, kopiert wie oben
        Melden("miniZustand", p.DeepClone());
        return true;

      default:
        throw new Exception($"Unbekannter Aufruf: {m}");
    }
  }
}
