namespace FileBunker.Kern;

/// Bericht einer Sicherungsserie: NeueBytes zählt nur neu abgelegte Daten;
/// Unveraendert zählt unveränderte Dateien.
/// AusSchattenkopie nennt die Zahl der Dateien, die über eine Schattenkopie
/// gelesen wurden.
public record BackupBericht(
    string Version,
    long Dateien,
    long Bytes,
    long NeueBytes,
    long Unveraendert,
    IReadOnlyList<string> Warnungen,
    IReadOnlyList<string> Fehler)
{
    /// <summary>
    /// Set by init, not the constructor, so it stays 0 unless a caller sets it.
    /// </summary>
    public long AusSchattenkopie { get; init; }
}

/// <summary>
/// Uebersprungen defaults to 0, so callers that skip nothing can omit it.
/// </summary>
public record ZurueckBericht(
    long Dateien,
    long Bytes,
    IReadOnlyList<string> Fehler,
    long Uebersprungen = 0);

/// <summary>
/// Pakete and Bloecke are int, unlike the long counts of the other reports.
/// </summary>
public record PruefBericht(int Pakete, int Bloecke, IReadOnlyList<string> Fehler);
