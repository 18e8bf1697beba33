/*
 * Tests folder mirroring from a source folder a to a target folder b in a temporary folder. Each
 * run uses a fixed clock and one deletion rule. The theory checks new, changed and removed counts,
 * where deleted files end up, and that the trash folder is emptied after 30 days. Two facts cover
 * an empty source and a missing one.
 */
using FileBunker.Kern;

namespace FileBunker.Tests;

/// <summary>Die Ordnerspiegelung mit jeder Löschregel.</summary>
public class SpiegelTests : IDisposable
{
    private readonly string _wurzel = Directory.CreateTempSubdirectory("fb-spiegel-").FullName;
    private string A => Path.Combine(_wurzel, "a");
    private string B => Path.Combine(_wurzel, "b");

    public void Dispose() => Directory.Delete(_wurzel, true);

    private static void Schreiben(string pfad, string inhalt)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        File.WriteAllText(pfad, inhalt);
    }

    /// <summary>
    /// Without a day given, the clock returns one fixed day, so the trash subfolder named after the
    /// day is known in advance.
    /// </summary>
    private Task<SpiegelBericht> Spiegeln(SpiegelLoeschen regel, DateTime? heute = null)
        => Spiegel.SpiegelnAsync(A, B, new SpiegelOptionen { Loeschen = regel, Jetzt = () => heute ?? new DateTime(2026, 12, 1) }, null, default);

    [Theory]
    [InlineData(SpiegelLoeschen.Papierkorb)]
    [InlineData(SpiegelLoeschen.Loeschen)]
    [InlineData(SpiegelLoeschen.Nie)]
    public async Task Spiegeln_nach_Loeschregel(SpiegelLoeschen regel)
    {
        Schreiben(Path.Combine(A, "bleibt.txt"), "1");
        Schreiben(Path.Combine(A, "ordner", "weg.txt"), "2");
        // Two new files: bleibt.txt and ordner/weg.txt.
        var erster = await Spiegeln(regel);
        Assert.Equal(2, erster.Neu);
        Assert.Equal("2", File.ReadAllText(Path.Combine(B, "ordner", "weg.txt")));

        File.Delete(Path.Combine(A, "ordner", "weg.txt"));
        Directory.Delete(Path.Combine(A, "ordner"));
        Schreiben(Path.Combine(A, "bleibt.txt"), "neu");
        var zweiter = await Spiegeln(regel);
        Assert.Equal(1, zweiter.Geaendert);
        Assert.Equal("neu", File.ReadAllText(Path.Combine(B, "bleibt.txt")));
        var imKorb = Path.Combine(B, Spiegel.PapierkorbName, "2026-12-01", "ordner", "weg.txt");
        // Only Nie keeps the removed file in place. Papierkorb moves it into the dated trash
        // folder, and Loeschen deletes it outright.
        Assert.Equal(regel == SpiegelLoeschen.Nie, File.Exists(Path.Combine(B, "ordner", "weg.txt")));
        Assert.Equal(regel == SpiegelLoeschen.Papierkorb, File.Exists(imKorb));
        Assert.Equal(regel == SpiegelLoeschen.Nie ? 0 : 1, zweiter.Entfernt);

        // Nach 30 Tagen wird der Papierkorb geleert.
        await Spiegeln(regel, new DateTime(2026, 12, 31));
        // For Nie and Loeschen no trash folder was ever created, so the check holds for them as
        // well.
        Assert.False(Directory.Exists(Path.Combine(B, Spiegel.PapierkorbName)));
    }

    [Fact]
    public async Task Leere_Quelle_raeumt_das_Ziel_nicht_ab()
    {
        Schreiben(Path.Combine(A, "x.txt"), "x");
        await Spiegeln(SpiegelLoeschen.Loeschen);
        File.Delete(Path.Combine(A, "x.txt"));
        // An emptied source is reported as one error, and the target keeps x.txt.
        var bericht = await Spiegeln(SpiegelLoeschen.Loeschen);
        Assert.True(File.Exists(Path.Combine(B, "x.txt")));
        Assert.Single(bericht.Fehler);
    }

    [Fact]
    public async Task Fehlende_Quelle()
    {
        // Folder a was never created here, and the exception names that path.
        var ausnahme = await Assert.ThrowsAsync<QuelleFehltException>(() => Spiegeln(SpiegelLoeschen.Papierkorb));
        Assert.Equal(A, ausnahme.Quelle);
    }
}
