/*
 * Describes one backup as JSON with short property keys. Folder and file entries point to their
 * source root by index into Quellen and hold a path relative to it with "/" separators. Each file
 * lists its block identifiers in order. Name is kept only in memory.
 */
#pragma warning disable CS1573, CS1591
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace FileBunker.Kern;

/// <summary>Die gesammelte Beschreibung einer Sicherung.</summary>
public class SicherungsVersion
{
    [JsonPropertyName("format")]     public int Format{get;set;}=1;
    [JsonPropertyName("programm")]   public string Programm{get;set;}="";
    [JsonPropertyName("zeit")]       public DateTime Zeit{get;set;}
    /// <summary><c>q</c> ist der Index aus <c>Quellen</c>.</summary>
    [JsonPropertyName("quellen")]    public List<string> Quellen{get;set;}=new();
    [JsonPropertyName("ordner")]     public List<OrdnerEintrag> Ordner{get;set;}=new();
    [JsonPropertyName("dateien")]    public List<DateiEintrag> Dateien{get;set;}=new();
    [JsonPropertyName("warnungen")]  public List<string> Warnungen{get;set;}=new();
    /// <summary>Wird nicht gespeichert.</summary>
    [JsonIgnore] public string Name{get;set;}="";

    /// <summary>
    /// Computed again on each access as the sum of all file sizes.
    /// </summary>
    [JsonIgnore] public long Bytes=>Dateien.Sum(d=>d.Groesse);

    /// <summary>
    /// Joins the source root with the relative path and converts "/" to the platform separator; for
    /// example, root "C:\Daten" and "a/b.txt" give "C:\Daten\a\b.txt". An index outside Quellen
    /// throws.
    /// </summary>
    public string OriginalPfad(DateiEintrag d)=>Path.Combine(Quellen[d.Quelle],d.Pfad.Replace('/',Path.DirectorySeparatorChar));
}

public class OrdnerEintrag
{
    [JsonPropertyName("q")] public int Quelle{get;set;}
    [JsonPropertyName("r")] public string Pfad{get;set;}="";
}

public class DateiEintrag
{
    /// <summary>
    /// Index into SicherungsVersion.Quellen.
    /// </summary>
    [JsonPropertyName("q")] public int Quelle{get;set;}
    [JsonPropertyName("r")] public string Pfad{get;set;}="";
    [JsonPropertyName("g")] public long Groesse{get;set;}
    [JsonPropertyName("t")] public long Geaendert{get;set;}
    /// <summary>Die Speicherkennungen der Blöcke in Reihenfolge.</summary>
    [JsonPropertyName("b")] public List<string> Bloecke{get;set;}=new();
}
