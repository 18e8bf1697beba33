/*
 * Defines two exceptions, one for a target without a FileBunker archive and one for a missing
 * source folder, each building its message from the given path.
 */
using System.Text.Json;

namespace FileBunker.Kern;

public class KeinArchivException : Exception
{
    public KeinArchivException(string ziel) : base($"In {ziel} liegt kein FileBunker-Archiv.")
    {
    }
}

public class QuelleFehltException : Exception
{
    /// <summary>Der Quellordner, der fehlt.</summary>
    public string Quelle { get; }

    /// <summary>
    /// Stores the path separately so callers can read it without parsing the message.
    /// </summary>
    public QuelleFehltException(string quelle) : base($"Der Quellordner {quelle} fehlt.") => Quelle = quelle;
}
