/*
 * Checks that a new Dienst fills the favourites with ten start stations, all with https stream
 * addresses, when no sender data exists. A backup holding an empty list counts as the user's own
 * list, so nothing is added in that case.
 */
using SolmeLor.Kern;

namespace SolmeLor.Tests;

public class ErststartTests
{
    [Fact]
    public void Erster_Start_legt_die_zehn_Startsender_an()
    {
        using var o = new Ordner();
        var d = new Dienst(o.Pfad, new Gastgeber());
        var namen = d.Sender.Wert("favorites")!.AsArray().Select(s => (string?)s!["name"]).ToArray();
        Assert.Equal(new[] { "1LIVE", "NDR 2", "Radio Hamburg", "N-JOY", "SWR3", "Bayern 3", "Antenne Bayern", "Deutschlandfunk", "radio ffn", "bigFM" }, namen);
        Assert.All(d.Sender.Wert("favorites")!.AsArray(), s => Assert.StartsWith("https://", (string?)s!["url_resolved"]));
    }

    [Fact]
    public void Wer_seine_Liste_geleert_hat_bekommt_keine_Startsender()
    {
        using var o = new Ordner();
        // Only the backup exists and it holds an empty list. It is read in place of the missing
        // sender.json.
        File.WriteAllText(o["sender.json.bak"], "{\"favorites\":[]}");
        var d = new Dienst(o.Pfad, new Gastgeber());
        Assert.Empty(d.Sender.Wert("favorites")!.AsArray());
    }
}
