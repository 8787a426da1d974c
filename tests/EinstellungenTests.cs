/*
 * Checks how Einstellungen keeps settings in einstellungen.json in the given folder. Each write
 * keeps the previous file as einstellungen.json.bak and leaves no .neu file behind. A damaged file
 * is read from the backup. When neither copy can be read, writes are refused. Separate instances
 * over one folder see each other's writes, so values are read again from disk.
 */
using System.Text.Json.Nodes;
using SolmeLor.Kern;

namespace SolmeLor.Tests;

public class EinstellungenTests
{
    [Fact]
    public void Schreiben_behaelt_die_alte_Datei_als_bak_und_laesst_kein_neu_liegen()
    {
        using var o = new Ordner();
        var e = new Einstellungen(o.Pfad);
        // There are two writes, so that the backup holds the first value.
        e.Setzen("a", 1);
        e.Setzen("a", 2);
        Assert.Equal(2, (int?)JsonNode.Parse(File.ReadAllText(o["einstellungen.json"]))!["a"]);
        Assert.Equal(1, (int?)JsonNode.Parse(File.ReadAllText(o["einstellungen.json.bak"]))!["a"]);
        Assert.Empty(Directory.GetFiles(o.Pfad, "*.neu"));
    }

    [Fact]
    public void Verdorbene_Datei_wird_aus_der_Sicherung_gelesen()
    {
        using var o = new Ordner();
        File.WriteAllText(o["einstellungen.json"], "{\"a\":");
        File.WriteAllText(o["einstellungen.json.bak"], "{\"a\":\"gut\"}");
        // The truncated object does not parse, so the value comes from the backup.
        Assert.Equal("gut", new Einstellungen(o.Pfad).Text("a", ""));
    }

    [Fact]
    public void Sind_Datei_und_Sicherung_unlesbar_verweigert_Setzen_und_ueberschreibt_nichts()
    {
        using var o = new Ordner();
        File.WriteAllText(o["einstellungen.json"], "kaputt");
        File.WriteAllText(o["einstellungen.json.bak"], "");
        var e = new Einstellungen(o.Pfad);
        // With no readable copy, a write would replace the stored settings with only this value,
        // so Setzen throws and both files stay untouched.
        Assert.Throws<IOException>(() => e.Setzen("a", 1));
        Assert.Equal("kaputt", File.ReadAllText(o["einstellungen.json"]));
        Assert.Equal("", File.ReadAllText(o["einstellungen.json.bak"]));
        // The file missing and only an unreadable backup left: the same.
        File.Delete(o["einstellungen.json"]);
        e = new Einstellungen(o.Pfad);
        Assert.Throws<IOException>(() => e.Setzen("a", 1));
        Assert.False(File.Exists(o["einstellungen.json"]));
    }

    [Fact]
    public void Was_ein_anderer_Prozess_schreibt_wird_neu_gelesen()
    {
        using var o = new Ordner();
        var hier = new Einstellungen(o.Pfad);
        Assert.False(hier.Schalter("x", false));
        // A second instance writes, and the first one, created earlier, must see the change.
        new Einstellungen(o.Pfad).Setzen("x", true);
        Assert.True(hier.Schalter("x", false));
    }
}
