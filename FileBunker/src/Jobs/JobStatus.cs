namespace FileBunker.Jobs;

/// <summary>Der Zustand seit dem letzten Lauf.</summary>
public enum JobStatus
{
    /// <summary>Noch nie gelaufen</summary>
    NochNie,
    /// <summary>Letzter Lauf sauber</summary>
    Ok,
    /// <summary>Warnungen im letzten Lauf</summary>
    Warnung,
    /// <summary>Letzter Lauf schlug fehl</summary>
    Fehler,
    /// <summary>Letzter Lauf abgebrochen</summary>
    Abgebrochen
}
