/*
 * Manages the licence state kept in lizenz.json inside a given folder. That state covers a trial
 * whose start date is stored twice, once in that file and once in a per-user marker, and
 * activation by token against a licence server whose answers must carry an RSA signature tied to
 * the token, this machine's ID and the product. Zustand reads the file and derives one status
 * object, which Darf reduces to yes or no. Aktivieren and Nachpruefen reach the server through
 * Anfrage, check the signed payload with UnterschriftGueltig and store the results via Lesen and
 * Schreiben. When the static Ersatz and RegistryErsatz hooks are set, they replace the network
 * call and the marker storage.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SolmeLor.Kern
{
    public sealed class Lizenz
    {
        /// <summary>
        /// Testtage is the trial length in days, and TestRest clamps to it. KarenzTage is how many
        /// days after the last successful server check a licence stays usable in Zustand.
        /// </summary>
        public const int Testtage = 14;
        private const int KarenzTage = 14;
        public const string Server = "anbieter.example";

        // Hash des Master-Tokens.
        const string MasterHash =
            "291920c7a2a3d153a60dec8bd14a5fddd3a34f8824de5b4b59dcd9bc3f4d1ca4";

        /// <summary>
        /// The registry key under the current user that holds the Erststart value on Windows;
        /// MacMerker is the fallback file used on every non-Windows system.
        /// </summary>
        const string RegPfad = @"Software\LANVEDOR Tools\SolmeLor";
        static string MacMerker =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".solmelor-erststart");

        /// <summary>
        /// The PEM public key that SignaturPruefen uses to verify the server's signatures.
        /// </summary>
        const string Schluessel =
            "-----BEGIN PUBLIC KEY-----\n"+
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzWaCDPOVv866BzQNHDbO\n"+
            "Gahx1TBNb5w62mkbuWKedw7M5JfKOFwmO2otydehKQm71+mjmvng3JXjxICDmmNw\n"+
            "6gHkPxe7dzFtFadekJK1ISGmfD1fLefKig1H2KLr6nfB7T1uyBPJLUJa1B37fbP+\n"+
            "RsHLcAVlqj2FScPjTlFE2+yYflxgVtZoSaFK2yxEG1MPuSqT/ikj+WXcPNZ5BKWB\n"+
            "lmDXSJMo5KO/mNR0OOyjgbHun3J23v4Brjb2IOoqIoQDJjt/lNJfNRUUTFKGkHA0\n"+
            "qpPdNI7fCDjQ8Gg+lt1RYu64Tr7Umy5y4uT/LmXps4ZGXpiGB6aT7/jSNKk8dpsT\n"+
            "dQIDAQAB\n"+
            "-----END PUBLIC KEY-----";

        /// <summary>
        /// Lock shared by Lesen and Schreiben; it serialises file access only within this instance.
        /// </summary>
        private readonly string datei;
        private readonly object sperre = new object();

        public Lizenz(string ordner) { datei = Path.Combine(ordner, "lizenz.json"); }

        // Testfunktion zum Ersatzprogramm.
        public static Func<string, object, System.Threading.Tasks.Task<(int status, JsonObject daten, string fehler)>> Ersatz;

        // Testfunktion fürs Windows-Register.
        public static string RegistryErsatz;

        /// <summary>
        /// One shared client for all requests; its 12-second timeout surfaces as
        /// TaskCanceledException, which Anfrage turns into a timeout message.
        /// </summary>
        static readonly System.Net.Http.HttpClient Netz = new System.Net.Http.HttpClient(
            new System.Net.Http.HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(12) };

        /// <summary>
        /// Classifies a token by its prefix after trimming and upper-casing. For example, " glxe-1
        /// " gives "entwickler", while null or an unknown prefix gives "".
        /// </summary>
        public static string TokenArt(string token)
        {
            string t = (token ?? "").Trim().ToUpperInvariant();
            if (t.StartsWith("GLXM-"))
            {
                return "master";
            }
            if (t.StartsWith("GLXE-"))
            {
                return "entwickler";
            }
            return t.StartsWith("LANVEDOR-") ? "standard" : "";
        }

        /// <summary>
        /// A missing file, invalid JSON or a JSON value that is not an object all yield an empty
        /// object, so callers never receive null.
        /// </summary>
        JsonObject Lesen()
        {
            lock (sperre)
            {
                try { return File.Exists(datei) ? JsonNode.Parse(File.ReadAllText(datei)) as JsonObject ?? new JsonObject() : new JsonObject(); }
                catch { return new JsonObject(); }
            }
        }

        void Schreiben(JsonObject d)
        {
            // Writes to a ".neu" file first and then moves it over the target with overwrite, so
            // an interrupted write leaves the previous file in place.
            lock (sperre) { string t = datei + ".neu"; File.WriteAllText(t, d.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); File.Move(t, datei, true); }
        }

        /// <summary>
        /// Takes the first 32 hex characters of a SHA-256 hash over the machine name, user name, a
        /// fixed word and the processor count. Changing any of these changes the ID, which makes
        /// stored signed payloads fail the rechner check.
        /// </summary>
        public static string RechnerId()
        {
            string roh = string.Join("|", Environment.MachineName, Environment.UserName, "solmelor", Environment.ProcessorCount);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(roh))).ToLowerInvariant()[..32];
        }

        /// <summary>
        /// Normalises the token the same way Aktivieren does, hashes it and compares the lowercase
        /// hex with MasterHash in constant time.
        /// </summary>
        static bool IstMaster(string token)
        {
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim().ToUpperInvariant()))).ToLowerInvariant();
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(hash), Encoding.UTF8.GetBytes(MasterHash));
        }

        /// <summary>
        /// Verifies an RSA PKCS#1 v1.5 SHA-256 signature over the UTF-8 bytes of the payload. Empty
        /// input, invalid base64 or any crypto exception returns false.
        /// </summary>
        public static bool SignaturPruefen(string nutzlast, string signatur)
        {
            if (string.IsNullOrEmpty(nutzlast) || string.IsNullOrEmpty(signatur)) return false;
            try { using var r = RSA.Create(); r.ImportFromPem(Schluessel); return r.VerifyData(Encoding.UTF8.GetBytes(nutzlast), Convert.FromBase64String(signatur), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
            catch { return false; }
        }

        /// <summary>
        /// Returns the parsed payload only when every check passes, otherwise null.
        /// </summary>
        static JsonObject UnterschriftGueltig(string token, string nutzlast, string signatur)
        {
            if (nutzlast is null || signatur is null || !SignaturPruefen(nutzlast, signatur)) return null;
            try
            {
                var p = JsonNode.Parse(nutzlast) as JsonObject;
                if (p is null) return null;
                // Compares tokens case-insensitively after trimming and rejects a blank token even
                // if the payload's token is blank too.
                if ((((string)p["token"]) ?? "").Trim().ToUpperInvariant() != token.Trim().ToUpperInvariant() || token.Trim() == "") return null;
                // Binds the licence to this machine; a payload signed for another RechnerId is
                // refused.
                if ((string)p["rechner"] != RechnerId()) return null;
                var ablauf = p["ablauf"];
                // Only an ablauf that parses and lies in the past rejects the payload.
                if (ablauf is not null && DateTimeOffset.TryParse((string)ablauf, out var a) && a < DateTimeOffset.Now) return null;
                string produkt = ((string)p["produkt"]) ?? "";
                var pa = p["produkte"] as JsonArray;
                // With produkt "solmelor-macos" running on Windows, the payload passes only if
                // produkte lists "solmelor-windows".
                if (produkt != "" && produkt != Programm.Produkt && (pa is null || !pa.Any(x => (string)x == Programm.Produkt)))
                    return null;
                return p;
            }
            catch { return null; }
        }

        string RegLesen()
        {
            // With RegistryErsatz set, that file path stands in for the registry and the marker
            // file.
            if (RegistryErsatz is not null) return File.Exists(RegistryErsatz) ? File.ReadAllText(RegistryErsatz) : "";
            if (!OperatingSystem.IsWindows())
            {
                try { return File.Exists(MacMerker) ? File.ReadAllText(MacMerker).Trim() : ""; } catch { return ""; }
            }
            try { using var k = Registry.CurrentUser.OpenSubKey(RegPfad); return k?.GetValue("Erststart") as string ?? ""; } catch { return ""; }
        }
        void RegSchreiben(string wert)
        {
            if (RegistryErsatz is not null) { File.WriteAllText(RegistryErsatz, wert); return; }
            if (!OperatingSystem.IsWindows())
            {
                try { File.WriteAllText(MacMerker, wert); } catch { }
                return;
            }
            try { using var k = Registry.CurrentUser.CreateSubKey(RegPfad); k.SetValue("Erststart", wert); } catch { }
        }

        /// <summary>
        /// Uses the earlier of the two stored start dates, so deleting one copy cannot restart the
        /// trial. If neither exists, the current time is written to both. The marker is rewritten
        /// on every call and the file only when it differs.
        /// </summary>
        DateTimeOffset TestBeginn()
        {
            var daten = Lesen();
            var stellen = new System.Collections.Generic.List<DateTimeOffset>();
            if (DateTimeOffset.TryParse((string)daten["testBeginn"], out var a)) stellen.Add(a);
            if (DateTimeOffset.TryParse(RegLesen(), out var b)) stellen.Add(b);
            if (stellen.Count == 0)
            {
                var jetzt = DateTimeOffset.UtcNow;
                daten["testBeginn"] = jetzt.ToString("o");
                Schreiben(daten);
                RegSchreiben(jetzt.ToString("o"));
                return jetzt;
            }
            var fruh = stellen.Min();
            if ((string)daten["testBeginn"] != fruh.ToString("o")) { daten["testBeginn"] = fruh.ToString("o"); Schreiben(daten); }
            RegSchreiben(fruh.ToString("o"));
            return fruh;
        }

        public int TestRest()
        {
            // Rounds the remaining days up and clamps them to 0..Testtage. A start 13.2 days ago
            // leaves 0.8, giving 1; a start 20 days ago gives -6, clamped to 0.
            double ablauf = (TestBeginn().AddDays(Testtage) - DateTimeOffset.UtcNow).TotalDays;
            return (int)Math.Max(0, Math.Min(Testtage, Math.Ceiling(ablauf)));
        }

        /// <summary>
        /// Checks run in a fixed order: master, then an activated token, then the trial. Each
        /// branch returns a status object with art, darf and text.
        /// </summary>
        public JsonObject Zustand()
        {
            var daten = Lesen();
            var b = new JsonObject {
                ["produkt"] = Programm.Produkt, ["rechner"] = RechnerId(),
                ["serverVersion"] = (string)daten["serverVersion"] ?? "", ["versionHinweis"] = (string)daten["versionHinweis"] ?? "",
                ["versionHinweisEn"] = (string)daten["versionHinweisEn"] ?? "", ["abgelehnt"] = (string)daten["abgelehnt"] ?? ""
            };
            string tok = (string)daten["token"] ?? "";
            b["token"] = tok;
            b["tokenArt"] = TokenArt(tok);
            // Master needs both the stored flag and a token that matches the hash, so setting the
            // flag by hand is not enough.
            if ((bool?)daten["master"] == true && IstMaster(tok))
            {
                b["art"] = "master"; b["darf"] = true; b["text"] = "Master-Lizenz, nur für den Hersteller"; b["inhaber"] = "Erika Beispiel (Hersteller)"; b["email"] = "";
                return b;
            }
            if ((bool?)daten["aktiv"] == true && DateTimeOffset.TryParse((string)daten["geprueftAm"], out var geprueft))
            {
                // The stored payload is checked again on every call, so an edited file or a
                // changed RechnerId turns the state into "ungueltig".
                var p = UnterschriftGueltig(tok, (string)daten["nutzlast"], (string)daten["signatur"]);
                if (p is null)
                {
                    b["art"] = "ungueltig"; b["darf"] = false;
                    b["text"] = "Die gespeicherte Freischaltung ist ungültig. Bitte den Token neu eintragen.";
                    return b;
                }
                double alter = (DateTimeOffset.UtcNow - geprueft).TotalDays;
                var inhaber = daten["inhaber"] as JsonObject;
                string inhaberName = ((string)inhaber?["name"] ?? "").Trim();
                if (inhaberName == "") inhaberName = ((string)inhaber?["vorname"] + " " + (string)inhaber?["nachname"]).Trim();
                string email = (string)p["email"] ?? (string)daten["email"] ?? "";
                b["inhaber"] = inhaberName; b["email"] = email;
                b["bis"] = (string)p["lizenzBis"] ?? (string)p["lizenz_bis"] ?? "";
                string laufzeit = ((string)p["art"] ?? "").ToLowerInvariant();
                b["laufzeit"] = laufzeit;
                // With the check 10 days old the licence still counts; at 15 days it becomes
                // "pruefung" with darf false until Nachpruefen succeeds.
                if (alter <= KarenzTage)
                {
                    b["art"] = "lizenziert"; b["darf"] = true;
                    b["text"] = "Lizenziert" + (inhaberName != "" || email != "" ? " für " + string.Join(", ", new[] { inhaberName, email }.Where(x => x != "")) : "");
                    return b;
                }
                b["art"] = "pruefung"; b["darf"] = false;
                b["text"] = "Die Lizenz muss neu geprüft werden. Bitte einmal mit dem Internet verbinden.";
                return b;
            }
            // This point is also reached when aktiv is true but geprueftAm does not parse.
            // TestRest may write the trial start as a side effect.
            int rest = TestRest();
            b["testRest"] = rest; b["testTage"] = Testtage;
            if (rest > 0) { b["art"] = "test"; b["darf"] = true; b["text"] = $"Testversion: noch {rest} {(rest == 1 ? "Tag" : "Tage")}"; }
            else { b["art"] = "abgelaufen"; b["darf"] = false; b["text"] = "Die Testzeit ist abgelaufen. Sender, Favoriten und Einstellungen bleiben. Zum Abspielen braucht es eine Lizenz."; }
            return b;
        }

        public bool Darf() { return (bool?)Zustand()["darf"] == true; }

        /// <summary>
        /// Posts the body as JSON over HTTPS to the server path. fehler is set only on transport or
        /// parse failure, with status 0 for transport failure. A body that parses to something
        /// other than an object gives null daten without an error.
        /// </summary>
        static async System.Threading.Tasks.Task<(int status, JsonObject daten, string fehler)> Anfrage(string pfad, object koerper)
        {
            if (Ersatz is not null) return await Ersatz(pfad, koerper);
            try
            {
                using var r = await Netz.PostAsJsonAsync("https://" + Server + pfad, koerper);
                string roh = await r.Content.ReadAsStringAsync();
                try { return ((int)r.StatusCode, JsonNode.Parse(roh) as JsonObject, null); }
                catch { return ((int)r.StatusCode, null, "Unlesbare Antwort vom Server."); }
            }
            catch (TaskCanceledException) { return (0, null, "Zeitüberschreitung, der Lizenzserver ist nicht erreichbar."); }
            catch (Exception e) { return (0, null, "Keine Verbindung: " + e.Message); }
        }

        public async System.Threading.Tasks.Task<(bool ok, string meldung)> Aktivieren(string token)
        {
            token = (token ?? "").Trim().ToUpperInvariant();
            if (token == "") return (false, "Kein Token eingegeben.");
            // The master token is accepted locally without any server contact.
            if (IstMaster(token))
            {
                var m = Lesen(); m["token"] = token; m["master"] = true; m["aktiv"] = true; m["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o"); Schreiben(m);
                return (true, "");
            }
            var (status, daten, fehler) = await Anfrage("/wp-json/lanvedor/v1/aktivieren", new { token, rechner = RechnerId(), produkt = Programm.Produkt });
            if (fehler is not null) return (false, fehler);
            // 429, 5xx and answers without gueltig count as temporary problems, not as a rejected
            // token.
            if (status == 429 || status >= 500 || daten?["gueltig"] is null) return (false, "Der Lizenzserver ist gerade nicht erreichbar oder ausgelastet. Bitte in ein paar Minuten noch einmal.");
            if (status != 200 || (bool?)daten["gueltig"] != true) return (false, (string)daten["grund"] ?? "Der Token ist nicht gültig.");
            var p = UnterschriftGueltig(token, (string)daten["nutzlast"], (string)daten["signatur"]);
            if (p is null) return (false, "Die Antwort des Servers trägt keine gültige Unterschrift. Bitte melde dich unter info@anbieter.example.");
            var d = Lesen();
            // Whether the token changed must be worked out before the line below overwrites the
            // stored token.
            InhaberMerken(d, daten, (string)d["token"] != token);
            d["token"] = token; d["email"] = (string)p["email"] ?? (string)daten["email"] ?? "";
            d["aktiv"] = true; d["nutzlast"] = (string)daten["nutzlast"]; d["signatur"] = (string)daten["signatur"];
            d["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
            // Removes any earlier rejection and master flag so neither can override the new
            // activation in Zustand.
            d.Remove("abgelehnt"); d.Remove("master");
            VersionMerken(d, daten);
            Schreiben(d);
            return (true, "");
        }

        // Sichert die vom Server gelieferten Inhaberdaten. Beim Token-Wechsel
        // ohne Inhaberdaten fallen die alten weg, damit Werte des alten Tokens
        // nicht am neuen Token kleben.
        static void InhaberMerken(JsonObject d, JsonObject daten, bool tokenNeu)
        {
            // Feld trims each field and cuts it to a maximum, so a 130-character name is stored as
            // its first 120 characters.
            var inhaberNode = daten["inhaber"];
            var inhaber = inhaberNode as JsonObject;
            string Feld(string name, int max) { string w = ((string)inhaber[name] ?? "").Trim(); return w.Length > max ? w[..max] : w; }
            if (inhaber is not null)
            {
                string name = Feld("name", 120);
                if (name == "") name = (Feld("vorname", 60) + " " + Feld("nachname", 60)).Trim();
                d["inhaber"] = new JsonObject { ["name"] = name, ["email"] = Feld("email", 190), ["vorname"] = Feld("vorname", 60), ["nachname"] = Feld("nachname", 60) };
            }
            else if (tokenNeu) d.Remove("inhaber");
        }

        // Gemeinsame Ablage der aktuellen Version und der Hinweise.
        static void VersionMerken(JsonObject d, JsonObject a)
        {
            // Missing values overwrite older ones with "". The signed version pair is replaced
            // only when both parts are present, so a stored pair always belongs together.
            d["serverVersion"] = (string)a["version"] ?? "";
            d["versionHinweis"] = (string)a["versionHinweis"] ?? "";
            d["versionHinweisEn"] = (string)a["versionHinweisEn"] ?? "";
            d["downloadUrl"] = (string)a["downloadUrl"] ?? "";
            if (!string.IsNullOrEmpty((string)a["versionNutzlast"]) && !string.IsNullOrEmpty((string)a["versionSignatur"]))
            {
                d["versionNutzlast"] = (string)a["versionNutzlast"];
                d["versionSignatur"] = (string)a["versionSignatur"];
            }
        }

        /// <summary>
        /// Returns false and leaves the file untouched on any failure.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> VersionHolen()
        {
            var (status, daten, fehler) = await Anfrage("/wp-json/lanvedor/v1/version", new { produkt = Programm.Produkt });
            if (fehler is not null || status != 200 || daten is null) return false;
            var d = Lesen();
            VersionMerken(d, daten);
            Schreiben(d); return true;
        }

        public async System.Threading.Tasks.Task<JsonObject> Nachpruefen()
        {
            // Version data is refreshed even when no licence check follows.
            await VersionHolen();
            var d = Lesen();
            string tok = (string)d["token"] ?? "";
            if ((bool?)d["master"] == true || tok == "" || (bool?)d["aktiv"] != true) return Zustand();
            var (status, daten, fehler) = await Anfrage("/wp-json/lanvedor/v1/pruefen", new { token = tok, rechner = RechnerId(), produkt = Programm.Produkt });
            // Any failure, including a gueltig that is not a boolean, leaves the file unchanged,
            // so the licence stays usable until the grace period runs out.
            if (fehler is not null || status != 200 || daten is null || daten["gueltig"] is not JsonValue wert || !wert.TryGetValue<bool>(out bool gueltig)) return Zustand();
            if (gueltig)
            {
                var p = UnterschriftGueltig(tok, (string)daten["nutzlast"], (string)daten["signatur"]);
                if (p is null) return Zustand();
                d["nutzlast"] = (string)daten["nutzlast"]; d["signatur"] = (string)daten["signatur"];
                d["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
                string email = (string)p["email"];
                if (!string.IsNullOrEmpty(email)) d["email"] = email;
                InhaberMerken(d, daten, false);  // altem Datenbestand nachreichen
                VersionMerken(d, daten);
            }
            else { d["aktiv"] = false; d["abgelehnt"] = (string)daten["grund"] ?? "Token zurückgezogen."; }
            Schreiben(d);
            return Zustand();
        }

        public void TokenEntfernen()
        {
            var d = Lesen();
            // testBeginn and the version data are kept, so removing a token does not restart the
            // trial.
            foreach (string schluessel in new[] { "token", "email", "inhaber", "aktiv", "geprueftAm", "abgelehnt", "master", "nutzlast", "signatur" }) d.Remove(schluessel);
            Schreiben(d);
        }

        public (string nutzlast, string signatur) VersionsAuskunft()
        { var d = Lesen(); return ((string)d["versionNutzlast"] ?? "", (string)d["versionSignatur"] ?? ""); }

        // Fürs Update-Programm.
        public (string produkt, string token, string rechner)? UpdateParameter()
        {
            var d = Lesen();
            // Returns null unless there is a valid master token or an active, non-empty token. The
            // signature and grace period are not checked here.
            if (!((bool?)d["master"] == true && IstMaster((string)d["token"] ?? "")) && ((bool?)d["aktiv"] != true || string.IsNullOrEmpty((string)d["token"]))) return null;
            return (Programm.Produkt, (string)d["token"], RechnerId());
        }

        internal static System.Threading.Tasks.Task<(int status, JsonObject daten, string fehler)> AnfrageIntern(string pfad, object koerper)
            => Anfrage(pfad, koerper);
    }
}
