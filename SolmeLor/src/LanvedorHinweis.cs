/*
 * Shows a borderless modal dialog in place of MessageBox, with a title, a message and one or two
 * buttons. It returns true only when the dialog closes with DialogResult.OK, which the first
 * button or Enter gives. Any other close gives false.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolmeLor;

/// <summary>
/// Hinweis- und Rückfrage-Feld in LANVEDOR-Tönen — Ersatz für MessageBox.Show.
/// </summary>
static class LanvedorHinweis
{
    /// Rückfrage: liefert true bei „Ja". Erscheint in der Bildschirmmitte.
    public static bool Zeigen(IWin32Window? besitzer, string text, Color hg, string ja, string? nein)
    {
        var akzent = Color.FromArgb(24, 200, 255);
        using var f = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.CenterScreen,
            Size = new Size(520, 210), BackColor = hg,
            ShowInTaskbar = besitzer == null, TopMost = true,
        };
        f.Paint += (_, e) =>
        {
            using var p = new Pen(akzent, 2);
            e.Graphics.DrawRectangle(p, 1, 1, f.Width - 3, f.Height - 3);
        };

        var titel = new Label
        {
            Text = "SolmeLor", ForeColor = akzent,
            Font = new Font("Segoe UI Semibold", 12), AutoSize = true, Location = new Point(22, 18),
        };
        var meldung = new Label
        {
            Text = text, ForeColor = Color.FromArgb(230, 243, 255),
            Font = new Font("Segoe UI", 10.5f), Location = new Point(22, 54), Size = new Size(476, 90),
        };
        // The first button is always present and closes with OK. The second is built only when
        // nein is non-null, and it closes with Cancel.
        var ok = Knopf(ja, haupt: true, DialogResult.OK);
        ok.FlatAppearance.BorderColor = akzent;
        Button? zurueck = null;
        if (nein != null)
        {
            zurueck = Knopf(nein, haupt: false, DialogResult.Cancel);
            zurueck.FlatAppearance.BorderColor = Color.FromArgb(27, 45, 71);
        }
        f.AcceptButton = ok;
        // Escape maps to a button only when a second one exists. Without it, Escape leaves the
        // dialog open.
        if (zurueck != null) f.CancelButton = zurueck;
        f.Controls.AddRange([titel, meldung, ok, .. (zurueck != null ? new Control[] { zurueck } : [])]);
        // Buttons are placed bottom-right, 22 px from the edges, once the form is loading and the
        // AutoSize widths are known. For example, with a 520-wide form and an 80-wide OK button,
        // the button's x is 520 − 22 − 80 = 418. The second button sits 10 px to its left on the
        // same row.
        f.Load += (_, _) =>
        {
            ok.Location = new Point(f.Width - 22 - ok.Width, f.Height - 22 - ok.Height);
            if (zurueck != null) zurueck.Location = new Point(ok.Left - 10 - zurueck.Width, ok.Top);
        };
        // Controls do not dispose a font they were given, so the dialog's fonts go with it.
        f.FormClosed += (_, _) => { foreach (Control c in f.Controls) c.Font.Dispose(); };
        return f.ShowDialog(besitzer) == DialogResult.OK;
    }

    /// <summary>
    /// Builds a flat, auto-sized button that closes the dialog with r. The main button gets the
    /// accent fill and dark text, the other a dark fill and light text.
    /// </summary>
    static Button Knopf(string text, bool haupt, DialogResult r) => new()
    {
        Text = text, FlatStyle = FlatStyle.Flat, AutoSize = true,
        Padding = new Padding(12, 4, 12, 4), DialogResult = r,
        Font = new Font("Segoe UI", 10f),
        BackColor = haupt ? Color.FromArgb(24, 200, 255) : Color.FromArgb(18, 32, 58),
        ForeColor = haupt ? Color.FromArgb(4, 18, 28) : Color.FromArgb(230, 243, 255),
    };
}
