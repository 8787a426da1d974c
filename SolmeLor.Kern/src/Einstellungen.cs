using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolmeLor.Kern;

/// <summary>
/// Die Einstellungen als eine einzige JSON-Datei im Datenordner, mit einer Sicherung
/// (.bak) daneben; atomar geschrieben, damit nichts halb steht.
/// </summary>
/// <remarks>
/// Vor jedem Zugriff wird geprüft, ob sich die Datei geändert hat, und sie dann neu
/// gelesen. Geschrieben wird immer in eine neue Datei, die erst fertig die alte ersetzt;
/// die alte wird dabei zur Sicherung. Ist die Datei gesperrt, wird es kurz darauf noch
/// einmal versucht.
/// </remarks>
public sealed class Einstellungen
{
  private readonly string datei;
  private readonly string sicherung;
  private readonly object sperre = new();
  private JsonObject daten = new();
  private DateTime stand = DateTime.MaxValue;  // no read yet: the first access reads, also a lone .bak
  // Stand false: Datei und Sicherung waren unlesbar. Dann nicht überschreiben, sonst
  // gingen die Einstellungen verloren.
  private bool gelesen = true;

  public Einstellungen(string ordner, string name = "einstellungen.json")
  {
    datei = Path.Combine(ordner, name);
    sicherung = datei + ".bak";
    lock (sperre)
      Neuladen();
  }

  /// <summary>
  /// Eine Datei lesen, mit Wiederholungen, weil Windows sie kurz gesperrt hält. Liefert null
  /// bei unlesbarem Inhalt und wiederholt bei gesperrt.
  /// </summary>
  private static JsonObject? Lesen(string pfad, int versuche)
  {
    for (int n = 0; n < versuche; n++)
    {
      try
      {
        string text = File.ReadAllText(pfad);
        // An empty file counts as unreadable, not as empty settings.
        if (string.IsNullOrWhiteSpace(text)) return null;
        return JsonNode.Parse(text) as JsonObject;
      }
      catch (Exception f) when (f is IOException or UnauthorizedAccessException)
      { Thread.Sleep(100); }  // gesperrt, gleich nochmal
      catch (JsonException)
      { return null; }          // halb geschrieben oder gar kein JSON
    }
    return null;
  }

  private void Neuladen()
  {
    try
    {
      DateTime geaendert = File.Exists(datei) ? File.GetLastWriteTimeUtc(datei) : DateTime.MinValue;
      // Skips the read if the file's write time has not changed since the last good read.
      if (geaendert == stand && gelesen) return;
      if (geaendert == DateTime.MinValue)
      {
        // Die Datei fehlt; liegt noch eine Sicherung da, die verwenden.
        if (File.Exists(sicherung))
          if (Lesen(sicherung, 30) is JsonObject m) daten = m;
          else { gelesen = false; return; }  // Sicherung unlesbar: nicht überschreiben
        stand = geaendert;
        gelesen = true;
        return;
      }
      // After a failed read only 5 tries are made, so repeated calls do not each wait up to five
      // seconds.
      if (Lesen(datei, gelesen ? 50 : 5) is JsonObject n)
      {
        daten = n;
        stand = geaendert;
        gelesen = true;
        return;
      }
      // Gesperrt oder verdorben; dann die Sicherung holen.
      if (File.Exists(sicherung))
        if (Lesen(sicherung, 30) is JsonObject o)
        {
          daten = o;
          stand = geaendert;
          gelesen = true;
          return;
        }
      // gelesen false makes Setzen refuse to write, so a locked or damaged file is never
      // overwritten by an empty set.
      gelesen = false;  // nichts lesbar; beim Speichern nicht anrühren
    }
    catch { gelesen = false; }
  }

  public JsonObject Alle()
  {
    lock (sperre)
    {
      Neuladen();
      return (JsonObject)daten.DeepClone();
    }
  }

  public JsonNode? Wert(string s)
  {
    lock (sperre)
    {
      Neuladen();
      return daten[s]?.DeepClone();
    }
  }

  public bool Schalter(string s, bool vorgabe)
  {
    lock (sperre)
    {
      Neuladen();
      return daten[s] is JsonValue j && j.TryGetValue<bool>(out bool b) ? b : vorgabe;
    }
  }

  public string Text(string s, string vorgabe)
  {
    lock (sperre)
    {
      Neuladen();
      return daten[s] is JsonValue j && j.TryGetValue<string>(out string? t) ? t : vorgabe;
    }
  }

  public void Setzen(string s, JsonNode? wert)
  {
    lock (sperre)
    {
      Neuladen();
      if (!gelesen)
        throw new IOException("Die Einstellungsdatei ist gerade gesperrt. Bitte gleich noch einmal versuchen.");
      // Re-parsing makes a fresh node, since a node that already has a parent cannot be added to
      // another.
      daten[s] = wert is null ? null : JsonNode.Parse(wert.ToJsonString());
      // The process id in the temporary name keeps two running processes from writing the same
      // file.
      string neu = $"{datei}.{Environment.ProcessId}.neu";
      File.WriteAllText(neu, daten.ToJsonString(new() { WriteIndented = true }));
      // Up to 61 tries with 50 ms pauses, about three seconds, while the file is locked.
      for (int n = 0; ; n++)
        try
        {
          // Die neue Datei ist fertig geschrieben; erst jetzt ersetzt sie die alte. Die alte
          // wird dabei zur Sicherung.
          if (File.Exists(datei))
            File.Replace(neu, datei, sicherung, ignoreMetadataErrors: true);
          else
            File.Move(neu, datei, overwrite: true);
          break;
        }
        catch (Exception f) when ((f is IOException or UnauthorizedAccessException) && n < 60)
        { // gesperrt, gleich nochmal
          Thread.Sleep(50);
        }
        catch
        {
          // On a final failure the temporary file is deleted and the error passed on.
          try { File.Delete(neu); } catch { }  // keine Leichen zurücklassen
          throw;
        }
      // Storing the new write time keeps the next access from reading back our own write.
      try { stand = File.GetLastWriteTimeUtc(datei); } catch { }
    }
  }
}
