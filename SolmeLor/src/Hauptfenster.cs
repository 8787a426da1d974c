namespace SolmeLor;

using SolmeLor.Kern;
using Microsoft.Web.WebView2.Core;
sealed class Hauptfenster : System.Windows.Forms.Form, IHost {
    internal const int WM_NCCALCSIZE = 0x0083, WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
    internal const int WM_SIZE = 5;
    const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
    [System.Runtime.InteropServices.DllImport("user32.dll")] internal static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] internal static extern System.IntPtr SendMessage(System.IntPtr h, int msg, nint w, System.IntPtr l);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="GetSystemMetrics")] static extern int GetSystemMetrics(int i);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="IsZoomed")] static extern bool IsZoomed(System.IntPtr h);
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")] internal static extern int DwmSetWindowAttribute(System.IntPtr h, int attr, ref int wert, int groesse);
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")] internal static extern int DwmExtendFrameIntoClientArea(System.IntPtr h, ref Raender r);
    internal struct Raender { public int l, r, o, u; }
    internal struct Rechteck { public int l, o, r, u; }

    readonly Microsoft.Web.WebView2.WinForms.WebView2 web = new() { Dock = System.Windows.Forms.DockStyle.Fill };
    readonly string daten;
    readonly Dienst dienst;
    readonly Server server;
    CoreWebView2Environment umgebung;
    Minifenster mini;
    bool bereit, wirklichBeenden;

    public Hauptfenster(string daten) {
        this.daten = daten;
        Text = "SolmeLor";
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath); } catch { }
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        StartPosition = System.Windows.Forms.FormStartPosition.Manual;

        dienst = new Dienst(daten, this);
        server = new Server(dienst, typeof(Hauptfenster).Assembly);
        dienst.Server = server;
        server.Starten();

        BackColor = Farbe(dienst.Einstellungen.Text("hgFarbe", "#070d16"));
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);

        var a = System.Windows.Forms.Screen.PrimaryScreen!.WorkingArea;
        // The window is centered at 1400 by 880, limited to the working area, and serves as the
        // restored size behind the maximized start.
        int breite = Math.Min(1400, a.Width), hoehe = Math.Min(880, a.Height);
        Bounds = new System.Drawing.Rectangle(a.X + (a.Width - breite) / 2, a.Y + (a.Height - hoehe) / 2, breite, hoehe);
        WindowState = System.Windows.Forms.FormWindowState.Maximized;

        dienst.Ereignis += Senden;

        // Ein zweites Starten des Programms holt dieses Fenster nach vorn.
        var zeigen = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\SolmeLor-Zeigen");
        // Each signal of the named auto-reset event brings the window forward once. BeginInvoke is
        // wrapped in try because it throws once the handle is gone.
        new Thread(() => { while (zeigen.WaitOne()) try { BeginInvoke(Vorholen); } catch { } }) { IsBackground = true, Name = "Zeigen" }.Start();

        Load += async (_, _) => await EinrichtenSicher();
        FormClosing += (_, _) => { try { mini?.Close(); } catch { } try { server.Dispose(); } catch { } };
    }

    void Vorholen() {
        if (WindowState == System.Windows.Forms.FormWindowState.Minimized) WindowState = System.Windows.Forms.FormWindowState.Maximized;
        Show(); Activate();
        // Switching TopMost on and off raises the window above others without leaving it pinned on
        // top.
        TopMost = true; TopMost = false;
    }

    internal static System.Drawing.Color Farbe(string hex) {
        try { return System.Drawing.ColorTranslator.FromHtml(hex); } catch { return System.Drawing.Color.FromArgb(7, 13, 22); }
    }

    async System.Threading.Tasks.Task EinrichtenSicher() {
        for (int versuch = 1; ; versuch++) {
            try { await Einrichten(); return; }
            catch (Exception e) {
                Programm.Fehlerprotokoll($"WebView2-Start, Versuch {versuch}: {e.GetType().Name}: {e.Message}");
                // The form may have closed during the failed attempt or the delay. Showing a
                // message or retrying on a disposed form must be avoided.
                if (IsDisposed || Disposing) return;
                bool en = dienst.Einstellungen.Text("sprache", "de") == "en";
                // 0x80010106 together with a missing runtime counts as unrecoverable, so no retry
                // is made. Other errors are retried up to four attempts with one second between
                // them.
                bool fehlt = (e is System.Runtime.InteropServices.COMException c && c.HResult == unchecked((int)0x80010106))
                    || e is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException;
                if (versuch >= 4 || fehlt) {
                    LanvedorHinweis.Zeigen(this,
                        en ? "The display of SolmeLor could not be started. Please restart the program. Details are in fehler.log."
                          : "Die Anzeige von SolmeLor ließ sich nicht starten. Bitte das Programm neu starten. Einzelheiten stehen in fehler.log.",
                        BackColor, "OK");
                    return;
                }
                await System.Threading.Tasks.Task.Delay(1000);
                if (IsDisposed || Disposing) return;
            }
        }
    }

    async System.Threading.Tasks.Task Einrichten() {
        // Guards against a second initialisation when a retry follows a partly successful attempt.
        if (web.CoreWebView2 != null) return;
        string? wv2 = null;
        try { wv2 = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { }
        if (string.IsNullOrEmpty(wv2)) {
            // Ohne WebView2-Laufzeit zeigt SolmeLor eine freundliche Meldung mit Link.
            bool en = dienst.Einstellungen.Text("sprache", "de") == "en";
            if (LanvedorHinweis.Zeigen(this,
                    en ? "SolmeLor needs the Microsoft WebView2 runtime. It comes with Windows 11 and is free for Windows 10. Open the download page now?"
                      : "SolmeLor braucht die Microsoft WebView2-Laufzeit. Sie ist bei Windows 11 dabei und für Windows 10 kostenlos. Jetzt die Downloadseite öffnen?",
                    BackColor, en ? "Open download page" : "Downloadseite öffnen", en ? "Cancel" : "Abbrechen"))
                Oeffnen("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            // Ohne Laufzeit hat nichts weiteres Sinn: Programm schließen.
            wirklichBeenden = true;
            BeginInvoke(new Action(Close));  // after Load: Mono cannot close a form that is still loading
            return;
        }
        string browserdaten = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolmeLor", "WebView2");
        // If SOLMELOR_DATEN is set to any non-empty value, browser data moves under the given data
        // folder instead of the per-user location.
        if (Environment.GetEnvironmentVariable("SOLMELOR_DATEN") is { Length: > 0 }) browserdaten = Path.Combine(daten, "WebView2");
        umgebung = await CoreWebView2Environment.CreateAsync(null, browserdaten,
            new CoreWebView2EnvironmentOptions("--accept-lang=de-DE,de,en-US,en --autoplay-policy=no-user-gesture-required"));
        await web.EnsureCoreWebView2Async(umgebung);
        Einstellen(web.CoreWebView2, false);
        web.CoreWebView2.Navigate(server.Adresse + "index.html");

        // Die Lizenz wird einmal am Tag nachgeprüft.
        _ = System.Threading.Tasks.Task.Run(async () => {
            while (!IsDisposed) {
                try { dienst.Melden("lizenz", await dienst.Lizenz.Nachpruefen()); } catch { }
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromHours(24));
            }
        });
    }

    internal void Einstellen(CoreWebView2 cw, bool istMini) {
        bool entwickler = Environment.GetEnvironmentVariable("SOLMELOR_ENTWICKLER") == "1";
        cw.Settings.AreDefaultContextMenusEnabled = entwickler;
        cw.Settings.AreDevToolsEnabled = entwickler;
        cw.Settings.IsStatusBarEnabled = false;
        cw.Settings.IsZoomControlEnabled = false;
        cw.Settings.AreBrowserAcceleratorKeysEnabled = false;
        cw.Settings.IsGeneralAutofillEnabled = false;
        cw.Settings.IsPasswordAutosaveEnabled = false;
        cw.WebMessageReceived += (_, e) => Nachricht(e, istMini);
        // Every new-window request is suppressed. Only http and https targets are handed to the
        // system's default handler.
        cw.NewWindowRequested += (_, e) => { e.Handled = true; if (e.Uri.StartsWith("https://") || e.Uri.StartsWith("http://")) Oeffnen(e.Uri); };
        cw.NavigationStarting += (_, e) => {
            // Only pages under the local server address may load in the view. Other https targets
            // open externally, and every other scheme is just cancelled.
            if (!e.Uri.StartsWith(server.Adresse)) {
                e.Cancel = true;
                if (e.Uri.StartsWith("https://")) Oeffnen(e.Uri);
            }
        };
        cw.PermissionRequested += (_, e) => { if (e.PermissionKind == CoreWebView2PermissionKind.Autoplay) e.State = CoreWebView2PermissionState.Allow; };
    }

    void Nachricht(CoreWebView2WebMessageReceivedEventArgs e, bool istMini) {
        string roh;
        try { roh = e.TryGetWebMessageAsString(); } catch { return; }
        System.Text.Json.Nodes.JsonObject m;
        try { m = System.Text.Json.Nodes.JsonNode.Parse(roh)!.AsObject(); } catch { return; }
        string was = (string?)m["m"] ?? "";

        // Fensterbefehle werden hier erledigt, alle anderen gehen in den Dienst.
        if (was.StartsWith("fenster.")) {
            // A missing id becomes 0. The reply carries the id so the page can match it to its
            // request.
            long id = (long?)m["id"] ?? 0;
            Action<string> antwort = istMini ? j => mini?.Antworten(j) : Antworten;
            try {
                object? er = istMini
                    ? mini?.Fenster(was[8..], m["p"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject())
                    : Fenster(was[8..], m["p"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject());
                // When istMini is set and no mini window exists, er is null and the reply is still
                // ok=true.
                antwort(System.Text.Json.JsonSerializer.Serialize(new { id, ok = true, er }));
            } catch (Exception x) {
                antwort(System.Text.Json.JsonSerializer.Serialize(new { id, ok = false, fehler = x.Message }));
            }
            return;
        }
        // Dienstaufrufe laufen im Hintergrund, die Antwort geht an das aufrufende Fenster.
        _ = System.Threading.Tasks.Task.Run(async () => {
            string er = await dienst.Aufruf(roh);
            if (istMini) mini?.Antworten(er); else Antworten(er);
        });
    }

    void Antworten(string json) {
        if (IsDisposed) return;
        // Replies can come from background tasks, so posting is marshalled to the UI thread.
        // IsDisposed is checked again inside because the form can close before the queued call
        // runs.
        try { BeginInvoke(new Action(() => { if (!IsDisposed) web.CoreWebView2?.PostWebMessageAsString(json); })); } catch { }
    }

    void Senden(string json) {
        if (IsDisposed) return;
        // A service event starting with "beenden" closes the program rather than being forwarded.
        // The prefix check depends on the exact serialized form, with "e" as the first property.
        if (json.StartsWith("{\"e\":\"beenden\"")) { try { BeginInvoke(Beenden); } catch { } return; }
        Antworten(json);
        mini?.Antworten(json);
    }

    // Fensterbefehle aus der Oberfläche.
    object? Fenster(string was, System.Text.Json.Nodes.JsonObject p) {
        switch (was) {
            case "bereit": bereit = true; break;
            case "min": WindowState = System.Windows.Forms.FormWindowState.Minimized; break;
            case "max": WindowState = WindowState == System.Windows.Forms.FormWindowState.Maximized ? System.Windows.Forms.FormWindowState.Normal : System.Windows.Forms.FormWindowState.Maximized; break;
            case "zu": Close(); break;
            case "beenden": Beenden(); break;
            case "ziehen": Systemschleife(HTCAPTION); break;
            // Edge codes: l, r, o and u are left, right, top and bottom, and pairs are corners.
            // Anything else maps to 0, which is ignored.
            case "groesse": Systemschleife((string?)p["r"] switch {
                "l" => HTLEFT, "r" => HTRIGHT, "o" => HTTOP, "lo" => HTTOPLEFT, "ro" => HTTOPRIGHT, "u" => HTBOTTOM, "lu" => HTBOTTOMLEFT, "ru" => HTBOTTOMRIGHT, _ => 0
            }); break;
            case "farbe":
                BackColor = Farbe((string?)p["hg"] ?? "#070d16");
                web.DefaultBackgroundColor = BackColor;
                mini?.FarbeSetzen(BackColor);
                // The setting is written only when it differs, so repeated colour messages do not
                // cause needless saves.
                if (dienst.Einstellungen.Text("hgFarbe", "") != ((string?)p["hg"] ?? ""))
                    dienst.Einstellungen.Setzen("hgFarbe", (string?)p["hg"] ?? "#070d16");
                break;
            case "mini": MiniOeffnen(); break;
            case "miniZu": mini?.Close(); break;
        }
        // Antwort: ob das Fenster maximiert und ob das Minifenster offen ist.
        return new { mx = WindowState == System.Windows.Forms.FormWindowState.Maximized, mini = mini != null };
    }

    void MiniOeffnen() {
        // Before the browser environment exists there is nothing to share with the mini window, so
        // the command does nothing.
        if (umgebung == null) return;
        if (mini == null || mini.IsDisposed) {
            mini = new Minifenster(this, umgebung, server.Adresse + "index.html?mini=1", BackColor, dienst);
            // Clearing the field on close lets the next "mini" command create a fresh window and
            // tells both pages the window is gone.
            mini.FormClosed += (_, _) => { mini = null;
                Senden(System.Text.Json.JsonSerializer.Serialize(new { e = "mini", p = new { offen = false } })); };
            mini.Show();
        }
        mini.Activate();
        // The main window is minimized while the mini player is shown. Gross reverses this.
        WindowState = System.Windows.Forms.FormWindowState.Minimized;
        Senden(System.Text.Json.JsonSerializer.Serialize(new { e = "mini", p = new { offen = true } }));
    }

    internal void Gross() {
        Vorholen();
        try { mini?.Close(); } catch { }
    }

    void Beenden() { wirklichBeenden = true; Close(); }

    // IHost
    public string Exe => Environment.ProcessPath ?? "";
    public void Oeffnen(string ziel) {
#if MONO
        // Mono no longer passes a URL or folder to the desktop through shell execute: the desktop's opener does it.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + ziel + "\"") { UseShellExecute = false }); }
#else
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ziel) { UseShellExecute = true }); }
#endif
        catch (Exception e) { throw new Exception("Ließ sich nicht öffnen: " + e.Message); }
    }

    // Die Dateidialoge werden aus dem Dienst aufgerufen und laufen deshalb im Fensterthread.
    T ImFenster<T>(Func<T> f) => InvokeRequired ? (T)Invoke(f)! : f();
    static string Filter(string art, bool en) => (art, en) switch {
        ("bilder", false) => "Bilder|*.png;*.jpg;*.jpeg;*.gif;*.svg;*.webp;*.ico;*.bmp",
        ("bilder", true) => "Pictures|*.png;*.jpg;*.jpeg;*.gif;*.svg;*.webp;*.ico;*.bmp",
        ("json", false) => "SolmeLor-Sicherung|*.json",
        ("json", true) => "SolmeLor backup|*.json",
        (_, false) => "Alle Dateien|*.*",
        _ => "All files|*.*",
    };
    bool En => dienst.Einstellungen.Text("sprache", "de") == "en";
    public string? OrdnerWaehlen(string titel, string vorschlag) => ImFenster(() => {
        using var d = new System.Windows.Forms.FolderBrowserDialog {
            Description = titel, ShowNewFolderButton = true,
        };
        if (vorschlag != "" && Directory.Exists(vorschlag)) d.SelectedPath = vorschlag;
        return d.ShowDialog(this) == System.Windows.Forms.DialogResult.OK ? d.SelectedPath : null;
    });
    public string[] DateienWaehlen(string titel, string filter, bool mehrere) => ImFenster(() => {
        using var d = new System.Windows.Forms.OpenFileDialog {
            Title = titel, Multiselect = mehrere, Filter = Filter(filter, En), CheckFileExists = true,
        };
        return d.ShowDialog(this) == System.Windows.Forms.DialogResult.OK ? d.FileNames : Array.Empty<string>();
    });
    public string? SpeichernWaehlen(string titel, string name, string filter) => ImFenster(() => {
        using var d = new System.Windows.Forms.SaveFileDialog {
            Title = titel, FileName = name, Filter = Filter(filter, En), OverwritePrompt = true,
        };
        return d.ShowDialog(this) == System.Windows.Forms.DialogResult.OK ? d.FileName : null;
    });

    void Systemschleife(int ht) {
        // Resizing is refused while maximized, but dragging by the caption is still allowed so the
        // window can be pulled out of the maximized state. Zero is the value for an unknown edge
        // code and does nothing.
        if (ht == 0 || WindowState == System.Windows.Forms.FormWindowState.Maximized && ht != HTCAPTION) return;
        // The mouse capture has to be released first. Otherwise the posted WM_NCLBUTTONDOWN does
        // not start the system move or resize loop.
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, ht, System.IntPtr.Zero);
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // Runde Fensterecken unter Windows 11.
        int runde = 2;
        // Attribute 33 set to 2 asks DWM for rounded corners. On systems without this attribute
        // the call has no effect.
        DwmSetWindowAttribute(Handle, 33, ref runde, 4);
        // A one-pixel top margin keeps a DWM frame, so the shadow remains after the border is
        // removed.
        var r = new Raender { l = 0, r = 0, o = 1, u = 0 };
        DwmExtendFrameIntoClientArea(Handle, ref r);
        MindestGroesse();
    }
#if MONO
    const int DeviceDpi = 96;  // Mono's Windows Forms has no DeviceDpi and no OnDpiChanged
#endif
    void MindestGroesse() {
        double f = DeviceDpi / 96.0;
        var a = System.Windows.Forms.Screen.FromHandle(Handle).WorkingArea;
        // The minimum of 980 by 640 is given at 96 DPI and scaled, but capped to the working area.
        // At 150% it becomes 1470 by 960, which is larger than a 1366 by 728 working area and is
        // therefore reduced to fit.
        MinimumSize = new System.Drawing.Size(Math.Min(a.Width, (int)(980 * f)), Math.Min(a.Height, (int)(640 * f)));
    }
#if !MONO
    protected override void OnDpiChanged(System.Windows.Forms.DpiChangedEventArgs e) { base.OnDpiChanged(e); MindestGroesse(); }
#endif
    protected override void WndProc(ref System.Windows.Forms.Message m) {
        // With WParam nonzero, returning zero without calling the base makes the whole window
        // rectangle client area, which removes the standard frame and caption. Skipping this
        // branch brings the system border back.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero) {
            // Maximiert: den Rahmen abziehen, der sonst über den Bildschirmrand hinausragt.
            if (IsZoomed(Handle)) {
                var r = System.Runtime.InteropServices.Marshal.PtrToStructure<Rechteck>(m.LParam);
                // Frame thickness per side is the sizing frame plus the padded border. When
                // maximized, Windows places the window that far past each screen edge, so the
                // client rectangle is pulled in by the same amount on every side.
                int rb = GetSystemMetrics(32) + GetSystemMetrics(92), rh = GetSystemMetrics(33) + GetSystemMetrics(92);
                r.l += rb; r.r -= rb; r.o += rh; r.u -= rh;
                System.Runtime.InteropServices.Marshal.StructureToPtr(r, m.LParam, false);
            }
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
        // Size changes are reported only after the page has sent "bereit", so nothing is posted
        // before the page can handle it.
        if (m.Msg == WM_SIZE && bereit)
            Antworten(System.Text.Json.JsonSerializer.Serialize(new { e = "fenster", p = new { mx = WindowState == System.Windows.Forms.FormWindowState.Maximized } }));
    }
}
