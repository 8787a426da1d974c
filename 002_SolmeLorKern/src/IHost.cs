namespace SolmeLor.Kern;

/// <summary>
/// Was die Kernlogik von der Oberfläche braucht.
/// </summary>
public interface IHost
{
    void Oeffnen(string ziel);
    string OrdnerWaehlen(string titel, string vorschlag);
    string[] DateienWaehlen(string titel, string filter, bool mehrere);
    string SpeichernWaehlen(string titel, string name, string filter);
    string Exe { get; }
}
