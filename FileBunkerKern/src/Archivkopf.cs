/*
 * Holds the unencrypted archive header, which is written as indented UTF-8 JSON. AlsBytes writes
 * it and AusBytes reads it back, rejecting headers from other programs or from newer formats.
 * Schluessel.Neu fills in the salt, the iteration count and the wrapped main key, and
 * Schluessel.Oeffnen reads them back to derive the keys again.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileBunker.Kern;

/// <summary>
/// Der Kopf eines Archivs – unverschlüsselt.
/// </summary>
public class Archivkopf
{
    private static readonly JsonSerializerOptions Optionen=new JsonSerializerOptions{WriteIndented=true};

    public const string Dateiname="filebunker.json";
    public const int AktuellesFormat=1;

    public string Programm{get;set;}="FileBunker";
    public int Format{get;set;}=AktuellesFormat;
    /// <summary>
    /// Set at construction; when a header is read back, the stored value replaces it if present.
    /// </summary>
    public DateTime Erstellt{get;set;}=DateTime.UtcNow;
    /// <summary>Salz für den Schlüssel aus dem Passwort (Base64).</summary>
    public string Salz{get;set;}="";
    /// <summary>PBKDF2-Iterationen.</summary>
    public int Iterationen{get;set;}
    /// <summary>Zufallsschlüssel, verschlüsselt mit dem passwortabgeleiteten Schlüssel (Base64).</summary>
    public string Hauptschluessel{get;set;}="";

    public byte[] AlsBytes() => JsonSerializer.SerializeToUtf8Bytes(this,Optionen);

    public static Archivkopf AusBytes(byte[] daten)
    {
        // A JSON document holding only the literal null gives null here and is reported as
        // damaged.
        var a=JsonSerializer.Deserialize<Archivkopf>(daten)??throw new BeschaedigtException("Archivkopf ist leer.");
        if(a.Programm!="FileBunker")throw new BeschaedigtException("Kein FileBunker-Archiv.");
        // Older and equal formats pass; for example, Format 2 is refused while AktuellesFormat is
        // 1.
        if(a.Format>AktuellesFormat)throw new BeschaedigtException($"Archivformat {a.Format} ist neuer als diese FileBunker-Version.");
        return a;
    }
}
