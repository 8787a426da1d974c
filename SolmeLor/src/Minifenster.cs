/*
 * Runs a small borderless player window whose WebView2 shares the main window's environment. The
 * page drives it through Fenster, and replies reach the page through Antworten. The window
 * position is saved to settings after moves settle. The window can also dock as a shell app bar
 * across the top of a screen. The balken flag is shared state: while docked, moves are not saved,
 * height toggling is ignored, and app-bar callbacks are handled.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SolmeLor.Kern;

namespace SolmeLor;

/// <summary>
/// Mini-Player: kleines randloses Fenster mit eigener WebView2 in derselben Umgebung
/// wie die Hauptansicht; Fensterbefehle aus der Oberfläche kommen über Fenster() an.
/// </summary>
sealed class Minifenster : Form
{
    readonly Hauptfenster haupt;
    readonly Dienst dienst;
    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Collapsed and expanded window heights in device pixels, scaled from 96 DPI.
    /// </summary>
    int hoeheZu, hoeheAuf;
    System.Windows.Forms.Timer? merkUhr;
    bool balken;

    public Minifenster(Hauptfenster haupt, CoreWebView2Environment umgebung, string adresse,
        Color hg, Dienst dienst)
    {
        this.haupt = haupt;
        this.dienst = dienst;
        Text = "SolmeLor";
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = true;
        TopMost = dienst.Einstellungen.Schalter("miniOben", true);
        BackColor = hg;
        web.DefaultBackgroundColor = hg;
        Controls.Add(web);

        // At 144 DPI the factor is 1.5, giving hoeheZu 234 and hoeheAuf 780.
        double dpi = DeviceDpi / 96.0;
        hoeheZu = (int)(156 * dpi);
        hoeheAuf = (int)(520 * dpi);
        var bereich = Screen.FromControl(haupt).WorkingArea;
        int breite = (int)Math.Min(bereich.Width * 0.5, 620 * dpi);
        string? pos = dienst.Einstellungen.Text("miniPos", "");
        string[] t = pos.Split(',');
        // The default position is the bottom-right of the main window's working area, inset by 16
        // scaled px.
        int x = bereich.Right - breite - (int)(16 * dpi), y = bereich.Bottom - hoeheZu - (int)(16 * dpi);
        // A saved "x,y" is used only if the point 40 px right and 20 px down of it lies in some
        // screen's working area. Malformed or off-screen values fall back to the default.
        if (t.Length == 2 && int.TryParse(t[0], out int px) && int.TryParse(t[1], out int py)
            && Screen.AllScreens.Any(s => s.WorkingArea.Contains(px + 40, py + 20)))
        { x = px; y = py; }
        Bounds = new Rectangle(x, y, breite, hoeheZu);

        Load += async (_, _) =>
        {
            try
            {
                // If the WebView2 cannot start, the error is logged and the window closes.
                await web.EnsureCoreWebView2Async(umgebung);
                haupt.Einstellen(web.CoreWebView2, istMini: true);
                web.CoreWebView2.Navigate(adresse);
            }
            catch (Exception ex) { Programm.Fehlerprotokoll("Mini-Player: " + ex.Message); Close(); }
        };
        // While docked, the shell sets the position, so moves are not saved.
        Move += (_, _) => { if (!balken) PositionMerken(); };
        Shown += (_, _) => { if (dienst.Einstellungen.Schalter("miniBalken", false)) BalkenAn(Screen.FromRectangle(Bounds)); };
    }

    /// <summary>
    /// Debounces saving. Each move restarts the 800 ms timer, so only the final position after
    /// moving stops gets written. The Tick handler is removed before being added so it is never
    /// attached twice.
    /// </summary>
    void PositionMerken()
    {
        merkUhr ??= new System.Windows.Forms.Timer { Interval = 800 };
        merkUhr.Tick -= Merken; merkUhr.Tick += Merken;
        merkUhr.Stop(); merkUhr.Start();
    }
    void Merken(object? s, EventArgs e)
    {
        merkUhr?.Stop();
        try { dienst.Einstellungen.Setzen("miniPos", JsonValue.Create($"{Left},{Top}")); } catch { }
    }

    internal void FarbeSetzen(Color c)
    {
        BackColor = c;
        web.DefaultBackgroundColor = c;
    }

    /// <summary>
    /// Callable from any thread. The post is marshalled to the UI thread, and disposal is checked
    /// again there because the window may close in between. If BeginInvoke throws, the message is
    /// dropped.
    /// </summary>
    internal void Antworten(string json)
    {
        if (IsDisposed) return;
        try { BeginInvoke(() => { if (!IsDisposed) web.CoreWebView2?.PostWebMessageAsString(json); }); }
        catch { }
    }

    /// <summary>
    /// Handles a window command from the page. Close, enlarge and drag are queued with BeginInvoke
    /// so this call returns first. Every command, including unknown ones, returns the current
    /// topmost and docking state.
    /// </summary>
    internal object? Fenster(string was, JsonObject p)
    {
        switch (was)
        {
            case "zu": BeginInvoke(Close); break;
            case "gross": BeginInvoke(haupt.Gross); break;
            case "ziehen": BeginInvoke(Ziehen); break;
            case "oben":
                // If "an" is missing, topmost is toggled; the result is saved either way.
                bool? oben = (bool?)p["an"];
                TopMost = oben ?? !TopMost;
                dienst.Einstellungen.Setzen("miniOben", JsonValue.Create(TopMost));
                break;
            case "liste":
                if (balken) break;
                bool? auf = (bool?)p["an"];
                // Only an explicit true expands. When the new height would pass the work area's
                // bottom, the window moves up, but never above the top. Example: with bottom 1040,
                // Top 700 and ziel 520, 1220 exceeds 1040, so y2 = max(top, 520) = 520.
                int ziel = (auf ?? false) ? hoeheAuf : hoeheZu;
                var bereich = Screen.FromControl(this).WorkingArea;
                int y2 = Top;
                if (y2 + ziel > bereich.Bottom) y2 = Math.Max(bereich.Top, bereich.Bottom - ziel);
                Bounds = new Rectangle(Left, y2, Width, ziel);
                break;
            case "bereit":
                break;
        }
        return new { oben = TopMost, vollbild = false, balken };
    }

    /// <summary>
    /// Scales a 96-DPI pixel value to this window's DPI, rounding to the nearest pixel.
    /// </summary>
    int S(int px) => (int)Math.Round(px * DeviceDpi / 96.0);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int taste);

    /// Fenster ziehen. Nahe am oberen Bildschirmrand loslassen → als Zierleiste andocken.
    void Ziehen()
    {
        // Polls the button state while pumping messages. A release ends the drag while still
        // docked. Moving 24 scaled px below the start point undocks and centres the collapsed
        // window under the pointer.
        if (balken)
        {
            // Aus der Leiste erst lösen, wenn mit gedrückter Taste ein Stück
            // nach unten gezogen wird; vorher losgelassen → bleibt angedockt.
            int y0 = Cursor.Position.Y;
            while (true)
            {
                if ((GetAsyncKeyState(0x01) & 0x8000) == 0) return;
                if (Cursor.Position.Y > y0 + S(24)) break;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            BalkenAus();
            var ziel = Cursor.Position;
            int bw = (int)Math.Min(Screen.FromPoint(ziel).WorkingArea.Width * 0.5, S(620));
            Bounds = new Rectangle(ziel.X - bw / 2, ziel.Y - S(16), bw, hoeheZu);
            TopMost = dienst.Einstellungen.Schalter("miniOben", true);
        }
        // Releasing capture and sending a caption click starts the system move loop. SendMessage
        // returns only after the drag ends, so the following checks see where the window was
        // dropped.
        Hauptfenster.ReleaseCapture();
        Hauptfenster.SendMessage(Handle, Hauptfenster.WM_NCLBUTTONDOWN, Hauptfenster.HTCAPTION, IntPtr.Zero); // Windows-Ziehen
        // losgelassen und nah am oberen Rand → andocken.
        var sc = Screen.FromPoint(Cursor.Position);
        // Fenster nahe am oberen Rand *oder* Zeiger ganz oben losgelassen
        bool nah = Top <= sc.Bounds.Top + S(6) || Cursor.Position.Y <= sc.Bounds.Top + S(3);
        if (nah) BalkenAn(sc);
        // The docking state is saved after every drag, docked or not.
        dienst.Einstellungen.Setzen("miniBalken", JsonValue.Create(balken));
    }

    // ---------- Zierleiste am oberen Bildschirmrand (AppBar / ABE_TOP) ----------

    static readonly int appBarMeldung = RegisterWindowMessage("SolmeLor.AppBar");
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int RegisterWindowMessage(string name);
    [DllImport("shell32.dll")] static extern nuint SHAppBarMessage(int msg, ref AppBarDaten d);
    /// <summary>
    /// Sequential layout so the struct can be passed by reference to SHAppBarMessage. cbSize is
    /// filled from the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct AppBarDaten
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uCallbackMessage;
        public int uEdge;
        public Hauptfenster.Rechteck rc;
        public IntPtr lParam;
    }
    AppBarDaten AppBar() => new()
    {
        cbSize = Marshal.SizeOf<AppBarDaten>(),
        hWnd = Handle,
        uCallbackMessage = appBarMeldung,
        uEdge = 1, // ABE_TOP
    };

    /// <summary>
    /// Registers with the shell only on the first docking. Later calls just reposition and resend
    /// the state to the page.
    /// </summary>
    internal void BalkenAn(Screen sc)
    {
        if (!balken)
        {
            var d = AppBar();
            SHAppBarMessage(0x0, ref d); // ABM_NEW
            balken = true;
        }
        TopMost = true;
        BalkenLage(sc);
        Antworten(System.Text.Json.JsonSerializer.Serialize(
            new { zu = "balken", an = new { balken = true } }));
    }
    /// <summary>
    /// Requests a strip S(48) high across the whole screen. The shell may shift it during the
    /// query, so the height is reapplied from the returned top before the position is set. The
    /// window then takes the final rectangle.
    /// </summary>
    void BalkenLage(Screen sc)
    {
        int h = S(48); // Höhe der Zierleiste
        var d = AppBar();
        var land = sc.Bounds;
        d.rc = new Hauptfenster.Rechteck { l = land.Left, o = land.Top, r = land.Right, u = land.Top + h };
        SHAppBarMessage(0x2, ref d); // ABM_QUERYPOS
        d.rc.u = d.rc.o + h;
        SHAppBarMessage(0x3, ref d); // ABM_SETPOS
        Bounds = Rectangle.FromLTRB(d.rc.l, d.rc.o, d.rc.r, d.rc.u);
    }
    /// <summary>
    /// Does nothing when not docked. Otherwise it unregisters from the shell, ignoring errors, and
    /// tells the page.
    /// </summary>
    void BalkenAus()
    {
        if (!balken) return;
        balken = false;
        try { var d = AppBar(); SHAppBarMessage(0x1, ref d); } catch { } // ABM_REMOVE
        Antworten(System.Text.Json.JsonSerializer.Serialize(
            new { zu = "balken", an = new { balken = false } }));
    }

    /// <summary>
    /// App-bar callbacks are consumed only while docked. A wParam of 1 queues a reposition on the
    /// current screen. Any other message goes to the base handler.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == appBarMeldung && balken)
        {
            if (m.WParam == 1) BeginInvoke(() => { if (balken) BalkenLage(Screen.FromControl(this)); });
            if (m.WParam == 2) TopMost = m.LParam == IntPtr.Zero; // Vollbildbetrieb → Leiste tritt zurück
            return;
        }
        base.WndProc(ref m);
    }
    /// <summary>
    /// Undocks before closing so the app bar is unregistered from the shell.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { BalkenAus(); base.OnFormClosed(e); }

    protected override void OnHandleCreated(EventArgs e)
    {
        // The DWM attribute needs a window handle, so it is set only once the handle exists.
        base.OnHandleCreated(e);
        int ecken = 2; // rund
        Hauptfenster.DwmSetWindowAttribute(Handle, 33, ref ecken, 4);
    }
}
