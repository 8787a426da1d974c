using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SolmeLor.Kern;

/// <summary>
/// Updates: der Lizenzserver nennt in einer unterschriebenen Versionsauskunft die neue Version,
/// das Installationsprogramm und dessen SHA-256. Holen lädt es in den Update-Ordner, Starten
/// führt es aus.
/// </summary>
public sealed class Aktualisierung
{
    private readonly Lizenz lizenz;

    private static readonly HttpClient Netz = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// Der Update-Ordner unter dem Temp-Ordner; was hier liegt, räumt der nächste Start weg.
    public static string Ordner => Path.Combine(Path.GetTempPath(), Programm.Name + "-Update");

    public Aktualisierung(Lizenz lizenz) { this.lizenz = lizenz; }

    /// <summary>
    /// True when version a is newer than b, part by part as numbers ("0.1.10" is newer than
    /// "0.1.9"); a missing part counts 0, and text that is no version is never newer.
    /// </summary>
    public static bool Neuer(string a, string b)
    {
        static long[]? Teile(string v)
        {
            var teile = v.Trim().Split('.');
            var zahlen = new long[teile.Length];
            for (var i = 0; i < teile.Length; i++)
                if (!long.TryParse(teile[i], NumberStyles.None, CultureInfo.InvariantCulture, out zahlen[i])) return null;
            return zahlen;
        }
        if (Teile(a) is not { } x || Teile(b) is not { } y) return false;
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            long l = i < x.Length ? x[i] : 0, r = i < y.Length ? y[i] : 0;
            if (l != r) return l > r;
        }
        return false;
    }

    /// Löscht still, was ein früheres Update im Update-Ordner zurückließ.
    public static void ResteAufraeumen()
    {
        try
        {
            if (!Directory.Exists(Ordner)) return;
            foreach (var datei in Directory.EnumerateFiles(Ordner))
                try { File.Delete(datei); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Loads the installer named in the signed version payload into the update folder and checks
    /// its SHA-256. fortschritt gets the bytes so far and the total (0 when the server names none).
    /// </summary>
    public async Task<(bool ok, string fehler, string? pfad)> Holen(Action<long, long> fortschritt)
    {
        var (nutzlast, signatur) = lizenz.VersionsAuskunft();
        if (nutzlast == "") return (false, "Es liegen noch keine Versionsangaben vor. Bitte zuerst nach Updates suchen.", null);
        if (!Lizenz.SignaturPruefen(nutzlast, signatur)) return (false, "Die Versionsangaben tragen keine gültige Unterschrift.", null);
        JsonObject? p;
        try { p = JsonNode.Parse(nutzlast) as JsonObject; } catch { p = null; }
        if (p == null || (string?)p["produkt"] != Programm.Produkt) return (false, "Das Update ist für ein anderes Produkt.", null);
        if (!Neuer((string?)p["version"] ?? "", Programm.Version)) return (false, "Es gibt keine neuere Version.", null);
        var soll = (string?)p["sha256"] ?? "";
        if (!Uri.TryCreate((string?)p["downloadUrl"] ?? "", UriKind.Absolute, out var adresse) || (adresse.Scheme != "http" && adresse.Scheme != "https"))
            return (false, "Die Versionsangaben nennen keine Download-Adresse.", null);
        var name = Path.GetFileName(adresse.LocalPath);
        var datei = Path.Combine(Ordner, name == "" ? Programm.Name + "-Setup.exe" : name);
        // With a licence the server learns whose download it is.
        if (lizenz.UpdateParameter() is { } w)
            adresse = new Uri(adresse + (adresse.Query == "" ? "?" : "&") + "produkt=" + Uri.EscapeDataString(w.produkt)
                + "&token=" + Uri.EscapeDataString(w.token) + "&rechner=" + Uri.EscapeDataString(w.rechner));
        try
        {
            Directory.CreateDirectory(Ordner);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (var r = await Netz.GetAsync(adresse, HttpCompletionOption.ResponseHeadersRead))
            {
                r.EnsureSuccessStatusCode();
                var gesamt = r.Content.Headers.ContentLength ?? 0;
                using var von = await r.Content.ReadAsStreamAsync();
                using var nach = File.Create(datei);
                var puffer = new byte[81920];
                long bisher = 0;
                int n;
                while ((n = await von.ReadAsync(puffer)) > 0)
                {
                    await nach.WriteAsync(puffer.AsMemory(0, n));
                    sha.AppendData(puffer, 0, n);
                    bisher += n;
                    fortschritt(bisher, gesamt);
                }
            }
            var ist = Convert.ToHexString(sha.GetHashAndReset());
            if (!ist.Equals(soll.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(datei);
                return (false, "Die geladene Datei ist beschädigt (Prüfsumme stimmt nicht). Bitte noch einmal laden.", null);
            }
            return (true, "", datei);
        }
        catch (Exception e)
        {
            try { File.Delete(datei); } catch { }
            return (false, "Das Update ließ sich nicht laden: " + e.Message, null);
        }
    }

    /// Startet das geladene Installationsprogramm wie jede Datei über die Shell.
    public (bool ok, string fehler) Starten(string datei)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(datei) { UseShellExecute = true });
            return (true, "");
        }
        catch (Exception e) { return (false, "Das Update ließ sich nicht starten: " + e.Message); }
    }
}
