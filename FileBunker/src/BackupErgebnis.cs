using FileBunker.Jobs;

namespace FileBunker;

/// <summary>Ein Fortschritts-Schritt: Phase + Anteil + aktuelle Datei.</summary>
public record Fortschritt(string Phase, double Prozent, long Dateien, long Bytes, string AktuelleDatei);

/// <summary>Ergebnis eines Sicherungslaufs (fuer Manuell-Ausfuehren und Headless).</summary>
public record BackupErgebnis(JobStatus Status, string Meldung, long Dateien, long Bytes,
    IReadOnlyList<string> Warnungen, IReadOnlyList<string> Fehler, long NeueBytes = 0);
