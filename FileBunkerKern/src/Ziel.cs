namespace FileBunker.Kern;

/// <summary>
/// Ein Ort, an dem ein Archiv liegt. Namen sind relativ zu seiner Wurzel und trennen mit „/“,
/// etwa „daten/p-….fbp“.
/// </summary>
public interface IZiel
{
    /// <summary>Für Meldungen: wo das Ziel liegt.</summary>
    string Beschreibung { get; }
    Task<bool> ExistiertAsync(string name, CancellationToken abbruch);
    Task<byte[]> LesenAsync(string name, CancellationToken abbruch);
    Task<byte[]> LesenTeilAsync(string name, long position, int laenge, CancellationToken abbruch);
    Task SchreibenAsync(string name, byte[] daten, CancellationToken abbruch);
    /// <summary>Eine fehlende Datei zu löschen ist kein Fehler.</summary>
    Task LoeschenAsync(string name, CancellationToken abbruch);
    /// <summary>Die Dateien eines Ordners, ihre Namen samt Ordner; ein fehlender Ordner ist leer.</summary>
    Task<IReadOnlyList<ZielEintrag>> AuflistenAsync(string ordner, CancellationToken abbruch);
}

/// <summary>Eine Datei im Ziel: Name mit Ordner und Größe in Bytes.</summary>
public record ZielEintrag(string Name, long Groesse);

/// <summary>Ein lokaler Ordner, ein USB-Laufwerk oder eine Netzwerkfreigabe als Ziel.</summary>
public sealed class LokalesZiel : IZiel
{
    private readonly string _ordner;

    public LokalesZiel(string ordner) => _ordner = ordner;

    public string Beschreibung => _ordner;

    private string Pfad(string name) => Path.Combine(_ordner, name.Replace('/', Path.DirectorySeparatorChar));

    public Task<bool> ExistiertAsync(string name, CancellationToken abbruch)
        => Task.FromResult(File.Exists(Pfad(name)));

    public Task<byte[]> LesenAsync(string name, CancellationToken abbruch)
        => File.ReadAllBytesAsync(Pfad(name), abbruch);

    public async Task<byte[]> LesenTeilAsync(string name, long position, int laenge, CancellationToken abbruch)
    {
        await using var strom = new FileStream(Pfad(name), FileMode.Open, FileAccess.Read, FileShare.Read,
                                               4096, FileOptions.Asynchronous);
        strom.Position = position;
        var daten = new byte[laenge];
        await strom.ReadExactlyAsync(daten, abbruch);
        return daten;
    }

    public async Task SchreibenAsync(string name, byte[] daten, CancellationToken abbruch)
    {
        // Erst eine temporäre Datei, dann darüber verschieben: nie eine halb geschriebene Datei unter dem Namen.
        var pfad = Pfad(name);
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        var temp = pfad + ".tmp";
        await File.WriteAllBytesAsync(temp, daten, abbruch);
        File.Move(temp, pfad, true);
    }

    public Task LoeschenAsync(string name, CancellationToken abbruch)
    {
        File.Delete(Pfad(name));
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ZielEintrag>> AuflistenAsync(string ordner, CancellationToken abbruch)
    {
        var pfad = Pfad(ordner);
        IReadOnlyList<ZielEintrag> eintraege = !Directory.Exists(pfad) ? []
            : new DirectoryInfo(pfad).EnumerateFiles()
                .Where(d => !d.Name.EndsWith(".tmp"))
                .Select(d => new ZielEintrag(ordner + "/" + d.Name, d.Length)).ToList();
        return Task.FromResult(eintraege);
    }
}
