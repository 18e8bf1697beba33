namespace FileBunker;

/// <summary>Die Auswahl im Willkommensfenster.</summary>
public enum WillkommenWahl
{
    /// <summary>
    /// Spaeter is value zero, so an unset choice reads as Spaeter.
    /// </summary>
    Spaeter,
    NeuerJob,
    EinstellungenLaden
}
