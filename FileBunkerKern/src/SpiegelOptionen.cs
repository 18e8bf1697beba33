#pragma warning disable CS8625 // Null-Literal für Argumente, Felder und Rückgabewerte.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace FileBunker.Kern;

/// <summary>Was die Spiegelung bewirkt: Stand herstellen, Zeitstrahl-Papierkorb ziehen.</summary>
public class SpiegelOptionen
{
    /// <summary>Was mit Dateien geschieht, die in der Quelle nicht mehr vorhanden sind.</summary>
    public SpiegelLoeschen Loeschen{get;set;}
    public Ausnahmen Ausnahmen{get;set;}=Ausnahmen.Keine;
    /// <summary>Wie viele Tage Gelöschtes im Papierkorb bleibt.</summary>
    public int PapierkorbTage{get;set;}=30;
    /// <summary>Für die Tests.</summary>
    public Func<DateTime> Jetzt{get;set;}=()=>DateTime.Now;
}

/// <summary>In der Quelle Entferntes: in den Papierkorb des Ziels (empfohlen), löschen oder stehen lassen.</summary>
public enum SpiegelLoeschen { Papierkorb, Loeschen, Nie }

/// <summary>Das Ergebnis einer Spiegelung.</summary>
public record SpiegelBericht(long Neu, long Geaendert, long Entfernt, long Unveraendert,
    long KopierteBytes, long Dateien, long Bytes,
    IReadOnlyList<string> Warnungen, IReadOnlyList<string> Fehler)
{
    /// <summary>
    /// Set separately via init, so the positional constructor stays unchanged.
    /// </summary>
    public long InPapierkorb { get; init; }
}
