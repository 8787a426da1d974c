using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolmeLor.Kern;

namespace SolmeLor;

/// <summary>Einzige Instanz: zweimal starten darf kein zweites Fenster öffnen.</summary>
static class Start
{
	[STAThread]
	static void Main()
	{
		// The Local\ mutex name limits this to one instance per user session. Only the first start
		// gets erste = true and keeps the mutex until Main returns.
		using var einmal = new Mutex(true, "Local\\SolmeLor-Einmal", out bool erste);
		if (!erste)
		{
			try
			{
				// A second start does nothing but set this event, if one exists, and then exit.
				// Any failure is swallowed so the second process still ends quietly.
				if (EventWaitHandle.TryOpenExisting("Local\\SolmeLor-Zeigen", out var h)) { h.Set(); h.Dispose(); }
			}
			catch { }
			return;
		}
		Aktualisierung.ResteAufraeumen();
		ApplicationConfiguration.Initialize();
		// Setting the exception mode throws once a window exists, so it must run before any form
		// is created.
		try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); } catch { }
		Application.ThreadException += (_, a) => Programm.Fehlerprotokoll("Unbehandelt: " + a.Exception);
		AppDomain.CurrentDomain.UnhandledException += (_, a) => Programm.Fehlerprotokoll("Unbehandelt: " + a.ExceptionObject);
		Application.Run(new Hauptfenster(Programm.Datenordner()));
	}
}

/// <summary>Der kleine Streifen auf dem Windows-Desktop.</summary>
sealed class Minifenster : Form
{
	readonly Hauptfenster haupt;
	readonly Dienst dienst;
	int hoeheZu, hoeheAuf;
	System.Windows.Forms.Timer? merkUhr;
	bool balken;
	Rectangle balkenRechteck;
	readonly Microsoft.Web.WebView2.WinForms.WebView2 web = new() { Dock = DockStyle.Fill };
#if MONO
	const int DeviceDpi = 96;  // Mono's Windows Forms has no DeviceDpi
#endif

	[DllImport("user32.dll")] static extern short GetAsyncKeyState(int taste);

	public Minifenster(Hauptfenster haupt, Microsoft.Web.WebView2.Core.CoreWebView2Environment umgebung, string adresse, Color hg, Dienst dienst)
	{
		this.haupt = haupt; this.dienst = dienst;
		Text = "SolmeLor";
		try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
		FormBorderStyle = FormBorderStyle.None; MaximizeBox = false;
		StartPosition = FormStartPosition.Manual; ShowInTaskbar = true;
		TopMost = dienst.Einstellungen.Schalter("miniOben", true);
		BackColor = hg; web.DefaultBackgroundColor = hg;
		Controls.Add(web);

		// At 144 dpi, f = 1.5, so hoeheZu = 234, hoeheAuf = 780, and the width is at most 930 or
		// half the working area.
		double f = DeviceDpi / 96.0;
		hoeheZu = (int)(156 * f);
		hoeheAuf = (int)(520 * f);
		var arbeit = Screen.FromControl(haupt).WorkingArea;
		int breite = (int)Math.Min(arbeit.Width * 0.5, 620 * f);

		string[] alt = dienst.Einstellungen.Text("miniPos", "").Split(',');
		int x = arbeit.Right - breite - (int)(16 * f), y = arbeit.Bottom - hoeheZu - (int)(16 * f);
		// A saved position is used only if the point 40,20 inside it lies on some screen's working
		// area. Otherwise the strip goes bottom-right with a 16 px margin.
		if (alt.Length == 2 && int.TryParse(alt[0], out int px) && int.TryParse(alt[1], out int py)
			&& Screen.AllScreens.Any(s => s.WorkingArea.Contains(px + 40, py + 20))) { x = px; y = py; }
		Bounds = new Rectangle(x, y, breite, hoeheZu);

		Load += async (_, _) =>
		{
			try
			{
				await web.EnsureCoreWebView2Async(umgebung);
				haupt.Einstellen(web.CoreWebView2, true);
				web.CoreWebView2.Navigate(adresse);
			}
			catch (Exception e) { Programm.Fehlerprotokoll("Mini-Player: " + e.Message); Close(); }
		};
		// Position merken
		Move += (_, _) => { if (!balken) PositionMerken(); };
		Shown += (_, _) => { if (dienst.Einstellungen.Schalter("miniBalken", false)) BalkenAn(Screen.FromRectangle(Bounds)); };
	}

	/// <summary>Nach kurzer Ruhepause in die Einstellungen schreiben – beim Ziehen feuert Move hundertfach.</summary>
	void PositionMerken()
	{
		merkUhr ??= new System.Windows.Forms.Timer { Interval = 800 };
		// Removing the handler before adding it keeps Merken attached once. Stop then Start
		// restarts the 800 ms countdown, so only the position after 800 ms of rest is saved.
		merkUhr.Tick -= Merken; merkUhr.Tick += Merken;
		merkUhr.Stop(); merkUhr.Start();
	}
	void Merken(object? s, EventArgs e)
	{
		merkUhr?.Stop();
		try { dienst.Einstellungen.Setzen("miniPos", $"{Left},{Top}"); } catch { }
	}

	internal void FarbeSetzen(Color c) { BackColor = c; web.DefaultBackgroundColor = c; }
	internal void Antworten(string json)
	{
		if (IsDisposed) return;
		// The post runs later on the UI thread, and the window may have closed by then, so
		// IsDisposed is checked again inside.
		try { BeginInvoke(new Action(() => { if (!IsDisposed) web.CoreWebView2?.PostWebMessageAsString(json); })); } catch { }
	}

	/// <summary>Die Fensteraktionen der Vorlage.</summary>
	internal object Fenster(string was, JsonObject p)
	{
		switch (was)
		{
			case "zu": BeginInvoke(new Action(Close)); break;
			case "gross": BeginInvoke(new Action(haupt.Gross)); break;
			case "ziehen": BeginInvoke(new Action(Ziehen)); break;
			case "oben":
				// If "an" is missing, the current state is toggled.
				TopMost = p["an"]?.GetValue<bool>() ?? !TopMost;
				dienst.Einstellungen.Setzen("miniOben", TopMost);
				break;
			// While docked, "liste" is ignored and only the state is returned.
			case "liste" when !balken:
			{
				bool an = p["an"]?.GetValue<bool>() ?? false;
				int zielhoehe = an ? hoeheAuf : hoeheZu;
				var arbeit = Screen.FromControl(this).WorkingArea;
				int ziel = Top;
				// If the expanded strip would pass the bottom, it moves up but never above the
				// working area. With bottom 1040, Top 700 and height 520, it moves to 520.
				if (ziel + zielhoehe > arbeit.Bottom) ziel = Math.Max(arbeit.Top, arbeit.Bottom - zielhoehe);
				Bounds = new Rectangle(Left, ziel, Width, zielhoehe);
				break;
			}
		}
		return new { oben = TopMost, max = false, balken };
	}

	/// <summary>96-dpi-Pixel (unser Raster) auf die Monitor-dpi umrechnen.</summary>
	int S(int px) => (int)Math.Round(px * DeviceDpi / 96.0);

	/// <summary>Den Streifen an beliebiger Stelle festhalten, am oberen Rand andocken.</summary>
	void Ziehen()
	{
		if (balken)
		{
			// Erst lösen, wenn die Maus bei gedrückter Taste deutlich nach unten gezogen wird.
			int start = Cursor.Position.Y;
			// This loop polls the left button (0x01; high bit 0x8000 means down) and keeps the UI
			// alive with DoEvents.
			while (true)
			{
				if ((GetAsyncKeyState(0x01) & 0x8000) == 0) return;  // Maustaste losgelassen: bleibt angedockt
				if (Cursor.Position.Y > start + S(24)) break;      // wirklich bewegt, nicht nur gezittert
				Application.DoEvents();
				Thread.Sleep(10);
			}
			BalkenAus();
			// Clearing the rectangle stops WndProc from pinning the window.
			balkenRechteck = Rectangle.Empty;
			var p = Cursor.Position;
			int breite = (int)Math.Min(Screen.FromPoint(p).WorkingArea.Width * 0.5, S(620));     // unter den Mauszeiger
			Bounds = new Rectangle(p.X - breite / 2, p.Y - S(16), breite, hoeheZu);
			TopMost = dienst.Einstellungen.Schalter("miniOben", true);   // wieder die gespeicherte Einstellung
		}
		Hauptfenster.ReleaseCapture();
		// WM_NCLBUTTONDOWN on the caption runs the system move loop and returns only once the drag
		// ends. The checks below therefore see the final position.
		Hauptfenster.SendMessage(Handle, Hauptfenster.WM_NCLBUTTONDOWN, Hauptfenster.HTCAPTION, IntPtr.Zero); // Ziehen wie an der Titelleiste
		if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
		var sc = Screen.FromPoint(Cursor.Position);
		// The strip docks if its top is within S(6) of the screen top or the cursor is within
		// S(3).
		if (Top <= sc.Bounds.Top + S(6) || Cursor.Position.Y <= sc.Bounds.Top + S(3)) BalkenAn(sc);
		dienst.Einstellungen.Setzen("miniBalken", balken);
	}

	// ------------------------------------------------------------- Andockleiste am oberen Rand

	static readonly int appBarMeldung = RegisterWindowMessage("SolmeLor.AppBar");
	[DllImport("shell32.dll")] static extern nuint SHAppBarMessage(int msg, ref AppBarDaten d);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int RegisterWindowMessage(string name);

	const int WM_WINDOWPOSCHANGING = 0x46, WM_SYSCOMMAND = 0x112, SC_MAXIMIZE = 0xF030, WM_NCLBUTTONDBLCLK = 0xA3;

	AppBarDaten AppBar() => new() { cbSize = Marshal.SizeOf<AppBarDaten>(), hWnd = Handle, uCallbackMessage = appBarMeldung, uEdge = 1 /* oben */ };

	internal void BalkenAn(Screen sc)
	{
		if (!balken)
		{
			var ab = AppBar();
			// ABM_NEW is sent only once, and the balken flag guards against registering twice.
			SHAppBarMessage(0 /* NEW */, ref ab);
			balken = true;
		}
		TopMost = true;                                      // über den Vorlagen-Klappen
		BalkenLage(sc);
		Antworten(JsonSerializer.Serialize(new { e = "balken", d = new { an = true } }));
	}

	void BalkenLage(Screen sc)
	{
		int h = S(58);
		if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
		var ab = AppBar();
		ab.rc = new Hauptfenster.Rechteck { l = sc.Bounds.Left, o = sc.Bounds.Top, r = sc.Bounds.Right, u = sc.Bounds.Top + h };
		SHAppBarMessage(2 /* QUERYPOS */, ref ab);
		// The QUERYPOS result is accepted only if it lies in the upper half of the screen.
		// Otherwise it is reset to the screen top.
		if (ab.rc.o < sc.Bounds.Top || ab.rc.o > sc.Bounds.Top + sc.Bounds.Height / 2) ab.rc.o = sc.Bounds.Top;
		ab.rc.u = ab.rc.o + h;
		SHAppBarMessage(3 /* SETPOS */, ref ab);
		ab.rc.u = ab.rc.o + h;                               // SETPOS kann die Höhe ändern
		balkenRechteck = Rectangle.FromLTRB(ab.rc.l, ab.rc.o, ab.rc.r, ab.rc.u);
		Bounds = balkenRechteck;
	}

	void BalkenAus()
	{
		if (!balken) return;
		balken = false;
		try { var ab = AppBar(); SHAppBarMessage(1 /* REMOVE */, ref ab); } catch { }
		Antworten(JsonSerializer.Serialize(new { e = "balken", d = new { an = false } }));
	}

	[StructLayout(LayoutKind.Sequential)]
	struct AppBarDaten { public int cbSize; public nint hWnd; public int uCallbackMessage, uEdge; public Hauptfenster.Rechteck rc; public nint lParam; }
	[StructLayout(LayoutKind.Sequential)]
	struct FensterLage { public nint hwnd, nach; public int x, y, cx, cy; public uint flags; }

	protected override void WndProc(ref Message m)
	{
		if (m.Msg == WM_SYSCOMMAND && ((int)m.WParam & 0xFFF0) == SC_MAXIMIZE) return;           // Titelleiste maximieren blockieren – ...
		// ... und Doppelklick auf die Titelleiste würde sonst denselben Effekt haben
		if (m.Msg == WM_NCLBUTTONDBLCLK) return;
		// The height check skips the window changes that BalkenAn causes before BalkenLage has set
		// the rectangle.
		if (m.Msg == WM_WINDOWPOSCHANGING && balken && balkenRechteck.Height > 0)                // Windows darf den Balken nicht verschieben
		{
			var lp = Marshal.PtrToStructure<FensterLage>(m.LParam);
			// 0x02 (NOMOVE) and 0x01 (NOSIZE) mean the change leaves position or size alone. Only
			// the parts actually being changed are overridden.
			if ((lp.flags & 0x02) == 0) { lp.x = balkenRechteck.X; lp.y = balkenRechteck.Y; }
			if ((lp.flags & 0x01) == 0) { lp.cx = balkenRechteck.Width; lp.cy = balkenRechteck.Height; }
			Marshal.StructureToPtr(lp, m.LParam, fDeleteOld: false);
		}
		if (m.Msg == appBarMeldung && balken)
		{
			// The re-layout is posted so it runs after the current notification. balken is checked
			// again when it runs.
			if ((nint)m.WParam == 1) BeginInvoke(new Action(() => { if (balken) BalkenLage(Screen.FromControl(this)); }));   // Lage geändert
			// Vollbild-Anwendung: solange sie läuft, nicht im Vordergrund bleiben
			if ((nint)m.WParam == 2) TopMost = (nint)m.LParam == 0;
			// Appbar notifications never reach the base handler.
			return;
		}
		base.WndProc(ref m);
	}

	/// <summary>
	/// Without ABM_REMOVE the reserved strip at the screen top would stay blocked.
	/// </summary>
	protected override void OnFormClosed(FormClosedEventArgs e) { BalkenAus(); base.OnFormClosed(e); }

	protected override void OnHandleCreated(EventArgs e)                     // abgerundete Ecken – Windows 11
	{
		base.OnHandleCreated(e);
		int rund = 2;                                        // DWMWCP_ROUND
		Hauptfenster.DwmSetWindowAttribute(Handle, 33 /* DWMWA_WINDOW_CORNER_PREFERENCE */, ref rund, 4);
	}
}

/// <summary>Hinweis ohne Standard-MessageBox – passend zum Rest.</summary>
static class LanvedorHinweis
{
	public static bool Zeigen(IWin32Window? besitzer, string text, Color hg, string ja, string? nein = null)
	{
		Color akzent = Color.FromArgb(24, 200, 255);
		using var f = new Form
		{
			FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterParent,
			Size = new Size(520, 210), BackColor = hg, ShowInTaskbar = besitzer == null, TopMost = true,
		};
		f.Paint += (_, e) => { using var p = new Pen(akzent, 2); e.Graphics.DrawRectangle(p, 1, 1, f.Width - 3, f.Height - 3); };
		var titel = new Label { Text = "SolmeLor", ForeColor = akzent, Font = new Font("Segoe UI Semibold", 12), AutoSize = true, Location = new Point(22, 18) };
		var meldung = new Label { Text = text, ForeColor = Color.FromArgb(230, 243, 255), Font = new Font("Segoe UI", 10.5f), Location = new Point(22, 54), Size = new Size(476, 90) };
		Button Knopf(string t, bool haupt, DialogResult r) => new()
		{
			Text = t, DialogResult = r, FlatStyle = FlatStyle.Flat, AutoSize = true, Padding = new Padding(12, 4, 12, 4),
			Font = new Font("Segoe UI", 10), BackColor = haupt ? akzent : Color.FromArgb(18, 32, 58),
			ForeColor = haupt ? Color.FromArgb(4, 18, 28) : Color.FromArgb(230, 243, 255),
		};
		var gut = Knopf(ja, true, DialogResult.OK); gut.FlatAppearance.BorderColor = akzent;
		Button? zurueck = null;
		if (nein != null)
		{
			zurueck = Knopf(nein, false, DialogResult.Cancel);
			zurueck.FlatAppearance.BorderColor = Color.FromArgb(27, 45, 71);
		}
		f.Controls.AddRange([titel, meldung, gut]);
		if (zurueck != null) f.Controls.Add(zurueck);
		f.AcceptButton = gut;
		if (zurueck != null) f.CancelButton = zurueck;
		// Knöpfe erst beim Laden rechts unten ausrichten, dann steht ihre Breite fest
		f.Load += (_, _) =>
		{
			gut.Location = new Point(f.Width - 22 - gut.Width, f.Height - 22 - gut.Height);
			if (zurueck != null) zurueck.Location = new Point(gut.Left - 10 - zurueck.Width, gut.Top);
		};
		// Controls do not dispose a font they were given, so the dialog's fonts go with it.
		f.FormClosed += (_, _) => { foreach (Control c in f.Controls) c.Font.Dispose(); };
		// Only the confirm button returns true. Any other way of closing counts as no.
		return f.ShowDialog(besitzer) == DialogResult.OK;
	}
}
