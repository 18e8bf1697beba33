using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileBunker.Kern;

/// <summary>
/// Das Inhaltsverzeichnis eines Blockpakets: Lage, Länge und Kennung jedes Blocks.
/// </summary>
public class PaketIndex
{
    /// <summary>
    /// "g" is the package size in bytes. The short JSON keys keep the index small.
    /// </summary>
    [JsonPropertyName("g")] public long Groesse{get;set;}
    [JsonPropertyName("b")] public List<IndexBlock> Bloecke{get;set;}=new();
}

public class IndexBlock
{
    /// <summary>
    /// "o" is the byte offset of the block in the package and "l" its length.
    /// </summary>
    [JsonPropertyName("o")] public long Position{get;set;}
    [JsonPropertyName("l")] public int Laenge{get;set;}
    [JsonPropertyName("k")] public string Kennung{get;set;}="";
}
