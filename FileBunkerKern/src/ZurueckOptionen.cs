#pragma warning disable CS8625 // Literale null darf nicht in einen Typ eingetragen werden, der kein zulässiger null-Wert ist.
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileBunker.Kern;

/// <summary>Was das Zurückbringen bewirkt: einen Ordner befüllen, eine Quelle wiederherstellen, eine Version benennen, aus dem Papierkorb holen.</summary>
public class ZurueckOptionen
{
    /// <summary>Ziel außerhalb der ursprünglichen Pfade.</summary>
    public string? ZielOrdner { get; set; }

    /// <summary>Wie mit Dateien verfahren wird, die am Ziel schon liegen.</summary>
    public Vorhandene Vorhandene { get; set; }

    /// <summary>
    /// Called per entry with the source index and the relative path. When null, no filtering is
    /// applied.
    /// </summary>
    public Func<int,string,bool>? Auswahl { get; set; }
    public string? Zusatz { get; set; } = "wiederhergestellt";
}

/// <summary>Schon vorhandene Dateien: daneben mit Zusatz im Namen, ersetzen oder überspringen.</summary>
public enum Vorhandene { OptionmitAnhang, Ersetzen, Ueberspringen }
