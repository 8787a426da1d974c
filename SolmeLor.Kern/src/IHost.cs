namespace SolmeLor.Kern;

/// <summary>
/// Was die Kernlogik von der Oberfläche braucht.
/// </summary>
public interface IHost
{
    void Oeffnen(string ziel);
    /// <summary>
    /// A null result from the pickers below is meant as the user cancelling the dialog.
    /// </summary>
    string? OrdnerWaehlen(string titel, string vorschlag);
    /// <summary>
    /// The mehrere flag asks for multiple selection. A null result means nothing was chosen.
    /// </summary>
    string[]? DateienWaehlen(string titel, string filter, bool mehrere);
    string? SpeichernWaehlen(string titel, string name, string filter);
    /// <summary>
    /// Path of the running program, as supplied by the platform host.
    /// </summary>
    string Exe { get; }
}
