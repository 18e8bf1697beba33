using System.Text.Json;

namespace FileBunker.Kern;

public class KeinArchivException : Exception
{
    /// <summary>
    /// The message names the target path as given.
    /// </summary>
    public KeinArchivException(string ziel) : base($"In {ziel} liegt kein FileBunker-Archiv.")
    {
    }
}

public class QuelleFehltException : Exception
{
    /// <summary>
    /// Has no setter and no constructor shown that sets it, so it stays null.
    /// </summary>
    public string Quelle { get; }
}
