/*
 * Checks that Programm.Fehlerprotokoll writes fehler.log into the folder named by SOLMELOR_DATEN,
 * keeps only the newest 300 lines and puts each entry on exactly one line.
 */
using SolmeLor.Kern;

namespace SolmeLor.Tests;

public class ProgrammTests
{
    [Fact]
    public void Fehlerprotokoll_behaelt_die_neuesten_300_Zeilen_je_Eintrag_eine()
    {
        using var o = new Ordner();
        Environment.SetEnvironmentVariable("SOLMELOR_DATEN", o.Pfad);
        try
        {
            // There are 303 entries in all. Eintrag 0 to 2 are dropped, so the first line kept is
            // Eintrag 3. CR and LF in the last entry each become a space.
            for (var i = 0; i < 302; i++) Programm.Fehlerprotokoll("Eintrag " + i);
            Programm.Fehlerprotokoll("zwei\r\nZeilen");
            var zeilen = File.ReadAllLines(o["fehler.log"]);
            Assert.Equal(300, zeilen.Length);
            Assert.EndsWith("Eintrag 3", zeilen[0]);
            Assert.EndsWith("zwei  Zeilen", zeilen[^1]);
        }
        finally { Environment.SetEnvironmentVariable("SOLMELOR_DATEN", null); }
    }
}
