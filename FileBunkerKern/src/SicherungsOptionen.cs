using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileBunker.Kern;

/// Optionen für Sicherungsserien.
public class SicherungsOptionen
{
    /// <summary>
    /// Default retention keeps by count, 30; each new options object gets it unless replaced.
    /// </summary>
    public Aufbewahrung Aufbewahrung { get; set; } = Aufbewahrung.NachAnzahl(30);
    /// <summary>
    /// By default nothing is excluded.
    /// </summary>
    public Ausnahmen Ausnahmen { get; set; } = Ausnahmen.Keine;

    /// Öffnet eine gesperrte Quelldatei zum Lesen.
    /// Null, wenn dafür kein Verfahren zur Verfügung steht.
    public Func<string, CancellationToken, Task<Stream>>? GesperrteOeffnen { get; set; }
}
