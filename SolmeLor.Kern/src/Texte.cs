/*
 * Holds the release notes in German and English as raw string constants and, on macOS, rewrites
 * them into the Mac program's notes every time they are read. The rewrite is a fixed chain of text
 * edits. It drops the 0.1.7 fixes and resets the header, folds the 0.1.6 and then the 0.1.5
 * additions into the 0.1.4 section, moves the 0.1.2 lines into 0.1.1, and relabels 0.1.3 as 0.1.2
 * while inserting Mac-only 0.1.3 sections. Finally it swaps Windows wording for Mac wording. Each
 * step finds sections by heading text and the blank line that ends them, so the steps depend on
 * exact wording and on the order they run in.
 */
using System;
using System.Text.RegularExpressions;

namespace SolmeLor.Kern;

/// <summary>
/// Gemeinsame Texte, die das Windows-Programm und das Mac-Programm brauchen.
///
/// Auf dem Mac (<see cref="OperatingSystem.IsMacOS"/>) liefern
/// <see cref="WasIstNeu"/> und <see cref="WhatsNew"/> die Windows-Texte, angepasst an das
/// Mac-Programm.
/// </summary>
public static class Texte
{
    /// <summary>
    /// German notes. Each section is a heading line, its bullet lines, then one blank line, and the
    /// Mac rewrite relies on that shape: a section with a blank line inside its bullets would be
    /// cut at that line. Headings and several bullet sentences are matched word for word by the Mac
    /// helpers below, so rewording them here can silently stop a Mac edit from applying.
    /// </summary>
    public const string WasIstNeuWindows = """
Version: 0.1.8
Datum: 29.11.2026

NEU IN 0.1.8
- Jeder Sender bekommt sein eigenes Logo, auch selbst eingetragene Sender, Sender aus Playlisten und Sender in Ordnern. SolmeLor sucht das Logo selbst (Senderdatenbank radio-browser.info und Webseite des Senders) und legt es im Logo-Ordner ab.

BEHOBEN IN 0.1.8
- Lizenz: Ist der Lizenzserver kurz nicht erreichbar oder ausgelastet, bleibt die Lizenz gültig. SolmeLor prüft später still noch einmal und zeigt nie fälschlich "abgelaufen".

BEHOBEN IN 0.1.7
- Balken-Player: Beim Hochziehen an den oberen Bildschirmrand wurde der Mini-Player über den ganzen Bildschirm groß. Jetzt wird er wie gedacht eine schmale Leiste oben und bleibt es auch.

NEU IN 0.1.6
- Playlisten laden: Eine m3u-, m3u8- oder pls-Datei mit vielen Sendern lädst du über Datei, "Playlist laden" oder links über "Importieren". Alle Sender kommen auf einmal in die Favoriten, in einen Ordner mit dem Namen der Datei. Sender, die schon da sind, kommen nicht doppelt.
- Playlist-Datei einfach ins Fenster ziehen: m3u, m3u8, pls und SolmeLor-Sicherungen lassen sich per Ziehen und Ablegen laden.
- Im Fenster "Eigener Sender" gibt es den Knopf "Playlist-Datei …". Eine Datei mit nur einem Sender füllt dort Name und Stream-Link von selbst.

NEU IN 0.1.5
- Ausgabegerät wählen: Lautsprecher, Kopfhörer, Bluetooth, HDMI oder USB. In den Einstellungen unter "Ausgabegerät" und im Mini- und Leisten-Player über das Lautsprecher-Symbol oben rechts. SolmeLor merkt sich das Gerät, spielt beim Abziehen über das Standardgerät weiter und schaltet von selbst zurück, sobald es wieder da ist.
- Neue Hilfe-Themen zu Ausgabegerät und Einführungs-Rundgang.

NEU IN 0.1.4
- Einführungs-Rundgang: zeigt beim Start in wenigen Schritten das Menü, die Senderdatenbank mit über 40.000 Sendern, Favoriten, Sender-Ordner, Sender-Logos sowie eigene Sender und Playlists. Jederzeit abbrechbar, mit "Nicht mehr anzeigen". Wieder starten über Hilfe oder Einstellungen, Einführung.

BEHOBEN IN 0.1.4
- Der Leisten-Player oben war zu schmal, die Knöpfe wurden unten abgeschnitten. Die Leiste ist jetzt höher, Logo und Knöpfe sind größer und sitzen mittig.

NEU IN 0.1.3
- Der Knopf für die Senderliste im Mini-Player ist jetzt ein richtiges Symbol oben rechts, links neben "Großes Fenster".
- Der Abspielknopf ist jetzt so hoch wie Zurück und Weiter und bekommt beim Drüberfahren einen hellen Rand.

BEHOBEN IN 0.1.3
- Der Rahmen in der Knopffarbe des Designs liegt jetzt ringsum am Fensterrand: im Hauptfenster, im Mini-Player und im Balken. Vorher lag er nur um den Player-Kasten, und im Mini-Player fehlte er rechts und unten.
- Der Ladering ums Senderlogo war nie zu sehen. Jetzt läuft er beim Laden und Nachladen im großen Fenster, im Mini-Player und im Balken.

NEU IN 0.1.2
- Den Mini-Player kannst du jetzt überall anfassen und verschieben, nicht nur an der Namenszeile. Nur Knöpfe und Lautstärkeregler bleiben Knöpfe.
- Mini-Player und Balken zeigen die Empfangsdaten (Bitrate, Codec, Land, Genre) und den Ladering ums Logo, wenn ein Sender lädt oder nachlädt.

BEHOBEN IN 0.1.2
- Der Balken oben war zu niedrig, unten wurde etwas abgeschnitten. Er ist jetzt etwas höher.
- Ein einfacher Klick auf den Balken löste ihn schon ab. Jetzt erst, wenn du ihn nach unten ziehst.

NEU IN 0.1.1
- Beim ersten Start sind schon 10 bekannte deutsche Sender als Favoriten angelegt (1LIVE, NDR 2, Radio Hamburg, N-JOY, SWR3, Bayern 3, Antenne Bayern, Deutschlandfunk, radio ffn, bigFM), damit du gleich loshören kannst.
- Mini-Player als Balken: an den oberen Bildschirmrand ziehen, dann liegt er als schmale Leiste oben und hält sich den Platz frei wie die Taskleiste. Nach unten ziehen löst ihn wieder.

BEHOBEN IN 0.1.1
- Der Name im Mini-Player stand auf einer blauen Fläche.

NEU IN 0.1.0
- SolmeLor gibt es jetzt als eigenes Windows-Programm, ohne Nextcloud. Alles, was die Nextcloud-App kann, ist dabei.
- Favoriten mit eigener Reihenfolge, Sender-Ordner, eigene Sender mit Stream-Link und Logo. Der Link darf auch eine Wiedergabeliste sein (.m3u, .m3u8, .pls, .asx, .xspf).
- Suche nach Sendername oder Genre und "Externe Radiosender": die beliebtesten deutschen Sender live von radio-browser.info, mit "Mehr laden".
- Player mit Logo, laufendem Titel, Vor/Zurück durch die Favoriten, Ton aus und Lautstärke. Hängt sich nach Abbrüchen von selbst wieder an.
- Sender-Infos (Genre, Bitrate, Codec, Land, Sprache, Verbindung) und "Meist gespielt" mit Zähler.
- Equalizer mit 10 Bändern, Vorverstärkung, 11 Vorgaben und eigenen Vorgaben.
- Mini-Player: kleines Fenster, das über allem liegt, mit aufklappbarer Senderliste.
- Logos aus einem eigenen Logo-Ordner oder als Bild vom PC.
- Sichern und Laden der Favoriten, auch die Sicherungsdatei aus der Nextcloud-App.
- Mediatasten der Tastatur und die Windows-Wiedergabeanzeige zeigen Sender und Titel.
- 12 Designs, Deutsch und Englisch, Hilfe im Programm, 14 Tage kostenlos testen.
""";

    /// <summary>
    /// English counterpart with the same section layout. The Mac helpers tell it apart from the
    /// German text by its "Date:" line, and match its "NEW IN" and "FIXED IN" headings and several
    /// sentences word for word.
    /// </summary>
    public const string WhatsNewWindows = """
Version: 0.1.8
Date: 29 Nov 2026

NEW IN 0.1.8
- Every station gets its own logo, including stations you added yourself, stations from playlists and stations in folders. SolmeLor looks the logo up by itself (radio-browser.info station database and the station's website) and stores it in the logo folder.

FIXED IN 0.1.8
- Licence: if the licence server is briefly unreachable or busy, the licence stays valid. SolmeLor checks again quietly later and never wrongly shows "expired".

FIXED IN 0.1.7
- Bar player: dragging the mini player to the top edge of the screen made it fill the whole screen. It now becomes a narrow bar at the top, as intended, and stays that way.

NEW IN 0.1.6
- Load playlists: load an m3u, m3u8 or pls file with many stations via File, "Load playlist" or "Import" on the left. All stations go into your favourites at once, in a folder named after the file. Stations you already have are not added twice.
- Simply drag a playlist file into the window: m3u, m3u8, pls and SolmeLor backups can be loaded by drag and drop.
- The "Own station" window has a "Playlist file …" button. A file with just one station fills in the name and stream link by itself.

NEW IN 0.1.5
- Choose the output device: speakers, headphones, Bluetooth, HDMI or USB. In Settings under "Output device" and in the mini and bar player via the speaker icon at the top right. SolmeLor remembers the device, keeps playing on the default device when it is unplugged and switches back by itself as soon as it is back.
- New help topics on output device and introduction tour.

NEW IN 0.1.4
- Introduction tour: at startup it shows in a few steps the menu, the station database with more than 40,000 stations, favourites, station folders, station logos and your own stations and playlists. Can be ended at any time, with "Don't show again". Start it again via Help or Settings, Introduction.

FIXED IN 0.1.4
- The bar player at the top was too narrow and its buttons were cut off at the bottom. The bar is now taller, logo and buttons are larger and centred.

NEW IN 0.1.3
- The station list button in the mini player is now a proper icon at the top right, left of "Large window".
- The play button is now as tall as Previous and Next and gets a bright frame on mouse-over.

FIXED IN 0.1.3
- The frame in the design's button colour now runs all around the window edge: main window, mini player and bar. Before, it only surrounded the player box, and the mini player lacked it on the right and at the bottom.
- The loading ring around the station logo never showed. It now runs while loading and buffering in the main window, mini player and bar.

NEW IN 0.1.2
- You can now grab and move the mini player anywhere, not just by the name line. Only buttons and the volume slider stay buttons.
- Mini player and bar show the stream details (bitrate, codec, country, genre) and the loading ring around the logo while a station loads or buffers.

FIXED IN 0.1.2
- The bar at the top was too low and cut off at the bottom. It is now a little taller.
- A single click on the bar already undocked it. Now only dragging it down does.

NEW IN 0.1.1
- On first start, 10 well-known German stations are already set up as favourites (1LIVE, NDR 2, Radio Hamburg, N-JOY, SWR3, Bayern 3, Antenne Bayern, Deutschlandfunk, radio ffn, bigFM), so you can start listening right away.
- Mini player as a bar: drag it to the top edge of the screen and it becomes a slim bar at the top that keeps its space free like the taskbar. Drag it down to undock.

FIXED IN 0.1.1
- The name in the mini player sat on a blue background.

NEW IN 0.1.0
- SolmeLor is now a program of its own for Windows, without Nextcloud. Everything the Nextcloud app can do is included.
- Favourites in your own order, station folders, your own stations with stream link and logo. The link may also be a playlist (.m3u, .m3u8, .pls, .asx, .xspf).
- Search by station name or genre and "External radio stations": the most popular German stations live from radio-browser.info, with "Load more".
- Player with logo, current title, previous/next through your favourites, mute and volume. Reconnects by itself after dropouts.
- Station info (genre, bitrate, codec, country, language, connection) and "Most played" with counter.
- Equalizer with 10 bands, preamp, 11 presets and presets of your own.
- Mini player: a small window on top of everything, with a station list that folds out.
- Logos from a logo folder of your own or as a picture from your PC.
- Save and load your favourites, including the backup file from the Nextcloud app.
- Media keys on the keyboard and the Windows media overlay show station and title.
- 12 designs, German and English, built-in help, 14 days free trial.
""";

    /// <summary>
    /// On macOS the chain in Mac runs on every read, in this order: MacOhne017, MacFalten for
    /// 0.1.6, MacFalten for 0.1.5, MacVersion, MacWoerter. MacOhne017 turns the header into
    /// "Version: 0.1.6", which the 0.1.6 fold then turns into "Version: 0.1.4". Each fold inserts
    /// at the top of the 0.1.4 list, so the 0.1.5 lines end up above the 0.1.6 lines.
    /// </summary>
    public static string WasIstNeu => OperatingSystem.IsMacOS() ? Mac(WasIstNeuWindows) : WasIstNeuWindows;
    /// <summary>
    /// Traced on the current text, the Mac result has the header "Version: 0.1.4" and sections in
    /// this order: 0.1.8 new and fixed; 0.1.4 new (bar button, 0.1.5 lines, 0.1.6 lines, original
    /// line) and fixed; the Mac-only 0.1.3 pair; the former 0.1.3 pair relabelled 0.1.2; 0.1.1 new
    /// and fixed with the old 0.1.2 lines appended; and 0.1.0.
    /// </summary>
    public static string WhatsNew => OperatingSystem.IsMacOS() ? Mac(WhatsNewWindows) : WhatsNewWindows;

    /// <summary>
    /// Passt die gemeinsamen Windows-Texte an das Mac-Programm an.
    /// </summary>
    private static string Mac(string s) => MacWoerter(MacVersion(MacFalten(MacFalten(MacOhne017(s), "0.1.6"), "0.1.5")));

    /// <summary>
    /// Entfernt den Abschnitt "BEHOBEN IN 0.1.7" bzw. "FIXED IN 0.1.7" und setzt Version und Datum
    /// für das Mac-Programm zurück.
    /// </summary>
    private static string MacOhne017(string s) => Regex.Replace(s, "(?:BEHOBEN IN|FIXED IN) 0\\.1\\.7\\n.*?\\n\\n", "", RegexOptions.Singleline)
        .Replace("Version: 0.1.7", "Version: 0.1.6")
        .Replace("Version: 0.1.8", "Version: 0.1.6")
        .Replace("Datum: 29.11.2026", "Datum: 21.11.2026")
        .Replace("Date: 29 Nov 2026", "Date: 21 Nov 2026");

    /// <summary>
    /// Löscht den <c>NEU IN &lt;v&gt;</c>- oder <c>NEW IN &lt;v&gt;</c>-Abschnitt und setzt seine Zeilen
    /// oben in den Abschnitt von 0.1.4 ein.
    /// </summary>
    private static string MacFalten(string s, string v)
    {
        // The lazy match with Singleline lets group 1 take the bullet lines up to the first blank
        // line. The match includes that blank line, so removing it leaves the neighbouring
        // sections separated by exactly one blank line. Regex.Escape keeps the dots in v literal.
        var m = Regex.Match(s, "(?:NEU IN|NEW IN) " + Regex.Escape(v) + "\\n(.*?)\\n\\n", RegexOptions.Singleline);
        // Without that section the text is returned unchanged, so a missing version is a no-op.
        if (!m.Success) return s;
        // The header is only rewritten if it currently names v. For the 0.1.6 fold it does,
        // because MacOhne017 set it; for the 0.1.5 fold it no longer does.
        var ohne = s.Remove(m.Index, m.Length).Replace("Version: " + v, "Version: 0.1.4");
        // The first "IN 0.1.4" is the new-section heading, since it comes before the fixed one.
        // Searching from there for "0.1.4\n" and adding its length of 6 lands on the first
        // character of that section's first bullet. A 0.1.4 heading must be present: with none,
        // IndexOf gives -1 and the outer call throws ArgumentOutOfRangeException.
        var punkt = ohne.IndexOf("0.1.4\n", ohne.IndexOf("IN 0.1.4", StringComparison.Ordinal), StringComparison.Ordinal) + 6;
        // Group 1 has no trailing newline, so one is added to keep the moved bullets and the
        // existing first bullet on separate lines.
        return ohne.Insert(punkt, m.Groups[1].Value + "\n");
    }

    /// <summary>
    /// Verschiebt die Zeilen von 0.1.2 nach 0.1.1, benennt 0.1.3 in 0.1.2 um, ergänzt 0.1.4 um den
    /// Leisten-Knopf und setzt die Mac-eigenen Abschnitte von 0.1.3 ein.
    /// </summary>
    private static string MacVersion(string s)
    {
        // Matches the new and fixed 0.1.2 sections as one adjacent pair, capturing their bullets
        // in groups 1 and 2. It only matches if the fixed section directly follows the new one.
        var a = Regex.Match(s,
            "(?:NEU IN|NEW IN) 0\\.1\\.2\\n(.*?)\\n\\n(?:BEHOBEN IN|FIXED IN) 0\\.1\\.2\\n(.*?)\\n\\n",
            RegexOptions.Singleline);
        // If the pair is not found, none of the later steps run, including the bar button line and
        // the Mac-only 0.1.3 sections.
        if (!a.Success) return s;

        // Removing the pair together with its trailing blank line joins the 0.1.3 sections
        // directly to the 0.1.1 sections.
        var neu = s.Remove(a.Index, a.Length);
        // Group 1 stops before the blank line that ends the 0.1.1 new section, so the 0.1.2
        // bullets become its last lines and the blank line is written back after them.
        neu = Regex.Replace(neu, "((?:NEU IN|NEW IN) 0\\.1\\.1\\n.*?)\\n\\n",
            x => x.Groups[1].Value + "\n" + a.Groups[1].Value + "\n\n", RegexOptions.Singleline);
        // Same for the fixed section, which takes the 0.1.2 fixes. Both patterns need a blank line
        // after the 0.1.1 section, which the following 0.1.1 fixed and 0.1.0 sections provide.
        neu = Regex.Replace(neu, "((?:BEHOBEN IN|FIXED IN) 0\\.1\\.1\\n.*?)\\n\\n",
            x => x.Groups[1].Value + "\n" + a.Groups[2].Value + "\n\n", RegexOptions.Singleline);
        // Relabels every "0.1.3" in the text, which by now means only the two 0.1.3 headings,
        // because the header already reads 0.1.4. It must come after the removal above, or two
        // pairs of sections would be labelled 0.1.2.
        neu = neu.Replace("0.1.3", "0.1.2");

        // The language is chosen by the German date line, since both texts share the same version
        // header.
        var deutsch = neu.Contains("\nDatum:");
        // Puts the bar button bullet at the top of the 0.1.4 new section, above the lines the two
        // folds inserted there.
        neu = deutsch
            ? neu.Replace("NEU IN 0.1.4\n", "NEU IN 0.1.4\n- Neuer Knopf \"Leiste\" oben rechts, links neben \"50%\": schaltet direkt in den Leisten-Player oben am Bildschirmrand.\n")
            : neu.Replace("NEW IN 0.1.4\n", "NEW IN 0.1.4\n- New \"Bar\" button at the top right, left of \"50%\": switches straight to the bar player at the top of the screen.\n");
        // Index of the blank line before the relabelled former 0.1.3 heading, the only 0.1.2 new
        // heading after the rename. The Mac sections go there, right after the fixed 0.1.4
        // section.
        var ende = Regex.Match(neu, "\\n\\n(?:NEU IN|NEW IN) 0\\.1\\.2\\n").Index;
        // Mac-only German replacement for 0.1.3: a new section and a fixed section separated by
        // one blank line.
        const string dDe = "NEU IN 0.1.3\n- Neuer Knopf \"50%\" oben rechts: bringt das Fenster auf etwa halbe Bildschirmgröße, nochmal klicken macht es wieder groß.\n\nBEHOBEN IN 0.1.3\n- Der Mini-Player war auf dem Mac leer: Name, Knöpfe und Lautstärke fehlten, weil die Aufteilung des Hauptfensters auch im Mini-Player griff.";
        // English text of the same two sections.
        const string dEn = "NEW IN 0.1.3\n- New \"50%\" button at the top right: shrinks the window to about half the screen, click again to make it large.\n\nFIXED IN 0.1.3\n- The mini player on the Mac was empty: name, buttons and volume were missing because the main window's layout also applied to the mini player.";
        // Joins the text up to the insertion point, one blank line, the Mac sections, then the
        // rest. The rest starts with the blank line before the relabelled heading, so every
        // section stays separated by exactly one blank line.
        return neu[..ende] + "\n\n" + (deutsch ? dDe : dEn).TrimEnd('\n') + neu[ende..];
    }

    /// <summary>Ersetzt die Windows-Begriffe durch die des Mac und ergänzt eine Mac-eigene Korrektur.</summary>
    private static string MacWoerter(string s) => s
        .Replace("SolmeLor merkt sich das Gerät, spielt beim Abziehen über das Standardgerät weiter und schaltet von selbst zurück, sobald es wieder da ist.", "Auf dem Mac stellt SolmeLor dabei das Ausgabegerät des ganzen Mac um.")
        .Replace("SolmeLor remembers the device, keeps playing on the default device when it is unplugged and switches back by itself as soon as it is back.", "On the Mac, SolmeLor switches the output device of the whole Mac.")
        .Replace("eigenes Windows-Programm", "eigenes Programm für macOS")
        .Replace("a program of its own for Windows", "a program of its own for macOS")
        .Replace("die Windows-Wiedergabeanzeige", "die Wiedergabeanzeige von macOS")
        .Replace("the Windows media overlay", "the macOS Now Playing display")
        .Replace("und hält sich den Platz frei wie die Taskleiste", "direkt unter der Menüleiste")
        .Replace("that keeps its space free like the taskbar", "right under the menu bar")
        .Replace("Bild vom PC", "Bild vom Mac")
        .Replace("picture from your PC", "picture from your Mac")
        .Replace("- Der Name im Mini-Player stand auf einer blauen Fläche.", "- Der Name im Mini-Player stand auf einer blauen Fläche.\n- Die Kästen im Hauptfenster rutschten zusammen.")
        .Replace("- The name in the mini player sat on a blue background.", "- The name in the mini player sat on a blue background.\n- The boxes in the main window collapsed.");
}
