using System.Text.RegularExpressions;

namespace SolmeLor.Kern;

public static class Texte
{
    public const string WasIstNeuWindows = """
        Version: 0.1.3
        Datum: 16.11.2026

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

    public const string WhatsNewWindows = """
        Version: 0.1.3
        Date: 16 Nov 2026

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
    /// Resolved on every read: on macOS the Windows text is passed through Mac, on other systems it
    /// is returned unchanged.
    /// </summary>
    public static string WasIstNeu => OperatingSystem.IsMacOS() ? Mac(WasIstNeuWindows) : WasIstNeuWindows;

    public static string WhatsNew => OperatingSystem.IsMacOS() ? Mac(WhatsNewWindows) : WhatsNewWindows;

    /// <summary>
    /// Order matters: the version merge runs first, then the word swaps. Both work on the merged
    /// text, so the phrase replacements still find text that was moved in from the 0.1.2 section.
    /// </summary>
    private static string Mac(string s)
    {
        return MacWoerter(MacVersion(s));
    }

    private static string MacVersion(string s)
    {
        // Captures the bodies of the 0.1.2 NEW and FIXED sections. The lazy groups stop at the
        // first blank line, so a section body must not contain an empty line. The pattern expects
        // "\n" line breaks. If the literal were saved with "\r\n", it would not match and the text
        // would pass through unmerged.
        var m = Regex.Match(s,
            @"(?:NEU IN|NEW IN) 0\.1\.2\n(.*?)\n\n(?:BEHOBEN IN|FIXED IN) 0\.1\.2\n(.*?)\n\n",
            RegexOptions.Singleline);
        // If there is no 0.1.2 block, the text is returned as is, and the 0.1.3 heading is then
        // left unrenamed as well.
        if (!m.Success) return s;
        // Removes the whole 0.1.2 block, then appends its NEW lines to the end of the NEW IN 0.1.1
        // list, just before that list's blank line. This works for both languages because each
        // pattern accepts the German and the English heading.
        var o = Regex.Replace(s.Remove(m.Index, m.Length),
            @"((?:NEU IN|NEW IN) 0\.1\.1\n.*?)\n\n",
            x => x.Groups[1].Value + "\n" + m.Groups[1].Value + "\n\n", RegexOptions.Singleline);
        // Same merge for the FIXED lines, so the 0.1.2 fixes end up under the 0.1.1 fixes.
        o = Regex.Replace(o,
            @"((?:BEHOBEN IN|FIXED IN) 0\.1\.1\n.*?)\n\n",
            x => x.Groups[1].Value + "\n" + m.Groups[2].Value + "\n\n", RegexOptions.Singleline);
        // Plain text replace, so every "0.1.3" becomes "0.1.2", including the "Version:" line. The
        // result is, for example, "Version: 0.1.2" with headings 0.1.2, 0.1.1 and 0.1.0.
        return o.Replace("0.1.3", "0.1.2");
    }

    /// <summary>
    /// Exact phrase swaps. A phrase that has been reworded in the notes above no longer matches,
    /// and its Windows wording then silently stays in the macOS text.
    /// </summary>
    private static string MacWoerter(string s)
    {
        // The last two swaps append an extra macOS-only fix line after the blue-background fix.
        // They depend on that sentence staying word for word.
        return s
            .Replace("eigenes Windows-Programm", "eigenes Programm für macOS")
            .Replace("a program of its own for Windows", "a program of its own for macOS")
            .Replace("die Windows-Wiedergabeanzeige", "die Wiedergabeanzeige von macOS")
            .Replace("the Windows media overlay", "the macOS Now Playing display")
            .Replace("und hält sich den Platz frei wie die Taskleiste", "direkt unter der Menüleiste")
            .Replace("that keeps its space free like the taskbar", "right under the menu bar")
            .Replace("Bild vom PC", "Bild vom Mac").Replace("picture from your PC", "picture from your Mac")
            .Replace("- Der Name im Mini-Player stand auf einer blauen Fläche.",
                     "- Der Name im Mini-Player stand auf einer blauen Fläche.\n- Die Kästen im Hauptfenster rutschten zusammen.")
            .Replace("- The name in the mini player sat on a blue background.",
                     "- The name in the mini player sat on a blue background.\n- The boxes in the main window collapsed.");
    }
}
