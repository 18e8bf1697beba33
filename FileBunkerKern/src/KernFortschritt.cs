namespace FileBunker.Kern;

/// <summary>Die Phasen, die der Kern meldet.</summary>
public enum Phase { Vorbereiten, Dateien, Pruefen, Aufraeumen, Zurueckholen, Fertig }

/// Ein einzelnes Fortschrittsereignis: Phase, Mengen, Anteil und gerade
/// behandelte Datei. Der Anteil richtet sich nach den Bytes, ohne Gesamtgröße
/// nach der Zahl der Dateien.
public record KernFortschritt(
    Phase Phase,
    long Dateien,
    long DateienGesamt,
    long Bytes,
    long BytesGesamt,
    string Datei)
{
    /// <summary>
    /// Bytes rule when a total size is known, else files; with both totals zero the share is 0.
    /// Clamped to 0..1, so 150 of 100 bytes gives 1.
    /// </summary>
    public double Anteil => BytesGesamt > 0
        ? Math.Clamp((double)Bytes / BytesGesamt, 0, 1)
        : DateienGesamt > 0
            ? Math.Clamp((double)Dateien / DateienGesamt, 0, 1)
            : 0;
}
