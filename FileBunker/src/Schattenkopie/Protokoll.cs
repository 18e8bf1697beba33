namespace FileBunker.Schattenkopie;

/// <summary>
/// Gemeinsamer Vertrag zwischen FileBunker und dem Schattenkopie-Dienst.
/// </summary>
public static class Protokoll
{
    /// <summary>Dienstname im Dienststeuerungs-Verwalter ("Dienste").</summary>
    public const string DienstName = "FileBunkerSchattenkopie";

    /// <summary>Anzeigename im Dienstverwalter.</summary>
    public const string AnzeigeName = "FileBunker Schattenkopie";

    /// <summary>Der Name der Pipe, auf der der Dienst zuhoert.</summary>
    public const string PipeName = "FileBunker.Schattenkopie";

    /// <summary>Die Protokollversion.</summary>
    public const int Version = 1;
}
