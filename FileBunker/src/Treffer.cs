using System;
using static FileBunker.WiederherstellenFenster;

namespace FileBunker;

public class Treffer
{
    /// <summary>
    /// Required, so every hit must be created with a version; plain hits map to the result of the
    /// last version.
    /// </summary>
    public required VersionZeile Version {get;init;} // einfache Treffer werden auf das ergebnis der letzten Version gemapped

    public string     Pfad {get;init;}="";
    public string     Name  {get;init;}="";
    public string     Ordner  {get;init;}="";
    public int Quelle  {get;init;}
    public DateTime   Geaendert {get;init;}
    public long       Groesse  {get;init;}
    /// <summary>
    /// Only count that stays settable after creation, so it can be filled once all matching
    /// versions are known.
    /// </summary>
    public int        Versionen {get;set;} //Anzahl der Versionen des Treffers mit den ge passten Kriterien
    public string     Info {get;set;} = "";
} 
