using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using SolmeLor.Kern;

// Lizenz.Ersatz, Lizenz.RegistryErsatz and the environment are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolmeLor.Tests;

/// A data folder of its own for each test, with the trial store beside it.
public sealed class Ordner : IDisposable
{
    public readonly string Pfad = Path.Combine(Path.GetTempPath(), "solmelor-test-" + Guid.NewGuid().ToString("n"));
    public Ordner()
    {
        Directory.CreateDirectory(Pfad);
        Lizenz.RegistryErsatz = Path.Combine(Pfad, "zweiter-speicher.txt");
        Lizenz.Ersatz = null;
    }
    public string this[string name] => Path.Combine(Pfad, name);
    public void Dispose()
    {
        Lizenz.Ersatz = null;
        try { Directory.Delete(Pfad, true); } catch { }
    }
}

/// The dialogs of the shell, answered by the test.
public sealed class Gastgeber : IHost
{
    public string? Datei, Ordnerwahl, Speichern;
    public readonly List<string> Geoeffnet = new();
    public void Oeffnen(string ziel) => Geoeffnet.Add(ziel);
    public string? OrdnerWaehlen(string titel, string vorschlag) => Ordnerwahl;
    public string[]? DateienWaehlen(string titel, string filter, bool mehrere) => Datei == null ? Array.Empty<string>() : new[] { Datei };
    public string? SpeichernWaehlen(string titel, string name, string filter) => Speichern;
    public string Exe => "";
}

public static class Aufrufe
{
    /// A call as the page makes it; gives the answer.
    public static async Task<JsonObject> Rufen(this Dienst d, string m, object? p = null) =>
        JsonNode.Parse(await d.Aufruf(System.Text.Json.JsonSerializer.Serialize(new { id = 7, m, p })))!.AsObject();

    public static async Task<JsonNode?> Ok(this Dienst d, string m, object? p = null)
    {
        var a = await d.Rufen(m, p);
        Assert.True((bool?)a["ok"] == true, a.ToJsonString());
        return a["d"];
    }

    public static async Task<string> Fehler(this Dienst d, string m, object? p = null)
    {
        var a = await d.Rufen(m, p);
        Assert.False((bool?)a["ok"], a.ToJsonString());
        return (string)a["fehler"]!;
    }
}

/// <summary>
/// A small HTTP server on loopback: each request goes to the handler, which writes the whole raw
/// answer (status line, headers, body) to the stream.
/// </summary>
public sealed class Gegenstelle : IDisposable
{
    private readonly TcpListener hoerer = new(IPAddress.Loopback, 0);
    public readonly List<string> Anfragen = new();
    public string Basis => $"http://127.0.0.1:{((IPEndPoint)hoerer.LocalEndpoint).Port}";

    public Gegenstelle(Func<string, Stream, Task> antwort)
    {
        hoerer.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                try { c = await hoerer.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    using (c)
                    {
                        var s = c.GetStream();
                        var kopf = new StringBuilder();
                        while (!kopf.ToString().EndsWith("\r\n\r\n"))
                        {
                            var b = s.ReadByte();
                            if (b < 0) return;
                            kopf.Append((char)b);
                        }
                        var ziel = kopf.ToString().Split(' ')[1];
                        lock (Anfragen) Anfragen.Add(ziel);
                        try { await antwort(ziel, s); } catch { }
                    }
                });
            }
        });
    }

    public static Task Senden(Stream s, string status, string typ, byte[] inhalt, string zusatz = "")
    {
        var k = Encoding.ASCII.GetBytes($"{status}\r\nContent-Type: {typ}\r\nContent-Length: {inhalt.Length}\r\n{zusatz}Connection: close\r\n\r\n");
        s.Write(k, 0, k.Length);
        s.Write(inhalt, 0, inhalt.Length);
        return Task.CompletedTask;
    }

    public static Task Text(Stream s, string text, string typ = "application/json", string status = "HTTP/1.1 200 OK") =>
        Senden(s, status, typ, Encoding.UTF8.GetBytes(text));

    public void Dispose() => hoerer.Stop();
}

/// <summary>
/// The program as its start runs it (mono SolmeLor.exe, under the Xvfb of the test run), talked to
/// through the WebView2 stand-in: lines in on standard input, what the views get on standard output.
/// </summary>
public sealed class Programmlauf : IDisposable
{
    public static string Wurzel
    {
        get
        {
            var wurzel = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(wurzel, "SolmeLor.sln"))) wurzel = Path.GetDirectoryName(wurzel)!;
            return wurzel;
        }
    }

    public static string Exe
    {
        get
        {
#if DEBUG
            const string konfiguration = "Debug";
#else
            const string konfiguration = "Release";
#endif
            return Path.Combine(Wurzel, "SolmeLor", "bin", konfiguration, "net48", "SolmeLor.exe");
        }
    }

    /// tests/oeffner/xdg-open first on PATH: what the program opens lands in the data folder's file "geoeffnet".
    public static Dictionary<string, string> MitOeffner(Dictionary<string, string>? umgebung = null) =>
        new(umgebung ?? new()) { ["PATH"] = Path.Combine(Wurzel, "tests", "oeffner") + ":" + Environment.GetEnvironmentVariable("PATH") };

    /// The lines the opener received, once there are as many as expected.
    public string[] Geoeffnet(int anzahl)
    {
        var datei = Path.Combine(Daten, "geoeffnet");
        var ende = DateTime.UtcNow.AddSeconds(15);
        while ((!File.Exists(datei) || File.ReadAllLines(datei).Length < anzahl) && DateTime.UtcNow < ende) Thread.Sleep(200);
        return File.Exists(datei) ? File.ReadAllLines(datei) : Array.Empty<string>();
    }

    private readonly Process prozess;
    private readonly List<string> zeilen = new();
    public readonly string Daten;

    public Programmlauf(string daten, Dictionary<string, string>? umgebung = null)
    {
        Daten = daten;
        var start = new ProcessStartInfo("mono", "\"" + Exe + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.EnvironmentVariables["SOLMELOR_DATEN"] = daten;
        foreach (var (k, v) in umgebung ?? new()) start.EnvironmentVariables[k] = v;
        prozess = Process.Start(start)!;
        prozess.OutputDataReceived += (_, e) => { if (e.Data != null) lock (zeilen) { zeilen.Add(e.Data); Monitor.PulseAll(zeilen); } };
        prozess.ErrorDataReceived += (_, _) => { };
        prozess.BeginOutputReadLine();
        prozess.BeginErrorReadLine();
    }

    public void Senden(string zeile) { prozess.StandardInput.WriteLine(zeile); prozess.StandardInput.Flush(); }

    /// The first line of output from the given one on that matches; fails after the time.
    public string Warten(Func<string, bool> passt, int sekunden = 30)
    {
        var ende = DateTime.UtcNow.AddSeconds(sekunden);
        lock (zeilen)
            while (true)
            {
                var z = zeilen.FirstOrDefault(passt);
                if (z != null) return z;
                var rest = ende - DateTime.UtcNow;
                if (rest <= TimeSpan.Zero || prozess.HasExited && !Monitor.Wait(zeilen, 500))
                    throw new TimeoutException("Keine passende Zeile. Bisher:\n" + string.Join("\n", zeilen));
                Monitor.Wait(zeilen, rest);
            }
    }

    /// Sends a page message and waits for its answer on that view.
    public JsonObject Frage(string ansicht, int id, string m, object? p = null)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(new { id, m, p });
        Senden(ansicht == "mini" ? "mini " + json : json);
        var z = Warten(x => x.StartsWith(ansicht + " {\"id\":" + id + ","));
        return JsonNode.Parse(z.Substring(ansicht.Length + 1))!.AsObject();
    }

    /// The page address the program navigated its main view to.
    public string Seite => Warten(z => z.StartsWith("main navigate ")).Substring("main navigate ".Length);

    public bool Beendet(int sekunden) => prozess.WaitForExit(sekunden * 1000);

    public static string Xdotool(string argumente)
    {
        using var x = Process.Start(new ProcessStartInfo("xdotool", argumente) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var aus = x.StandardOutput.ReadToEnd();
        x.WaitForExit();
        return aus;
    }

    /// <summary>
    /// The mini player's window on the X screen (or with hauptfenster the main window), as soon as
    /// it fits; the main window is the large one of the two named SolmeLor.
    /// </summary>
    public (int X, int Y, int B, int H) Minifenster(Func<(int X, int Y, int B, int H), bool> passt, bool hauptfenster = false)
    {
        var ende = DateTime.UtcNow.AddSeconds(20);
        (int, int, int, int) zuletzt = default;
        while (DateTime.UtcNow < ende)
        {
            foreach (var id in Xdotool("search --name ^SolmeLor$").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var g = Xdotool("getwindowgeometry --shell " + id).Split('\n').Select(z => z.Split('=')).Where(t => t.Length == 2).ToDictionary(t => t[0], t => int.Parse(t[1]));
                var r = (g["X"], g["Y"], g["WIDTH"], g["HEIGHT"]);
                if ((r.Item3 > 640 && r.Item4 > 60) != hauptfenster) continue;
                zuletzt = r;
                if (passt(r)) return r;
            }
            Thread.Sleep(200);
        }
        throw new TimeoutException("Minifenster: " + zuletzt);
    }

    public void Dispose()
    {
        try { if (!prozess.HasExited) prozess.Kill(); } catch { }
        prozess.Dispose();
    }
}
