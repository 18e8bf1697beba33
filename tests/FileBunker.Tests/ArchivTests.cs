/*
 * Runs the archive end to end against real temporary folders. Each test builds source folders
 * under a fresh temp root and opens an Archiv on a LokalesZiel in the root's "ziel" folder, with a
 * cache folder beside it. It then runs backups and checks the reports, the versions, the restored
 * files and the files left on the target. Faults are injected either by editing package files on
 * disk directly or by wrapping the target in a WeiterleitendesZiel subclass that overrides single
 * calls. Dispose deletes the whole root, so no test sees another test's target.
 */
using FileBunker.Kern;

namespace FileBunker.Tests;

/// <summary>Das Archiv über einem lokalen Ordner, wie das Programm es benutzt.</summary>
public class ArchivTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own root and
    /// therefore its own target and cache.
    /// </summary>
    private readonly string _wurzel = Directory.CreateTempSubdirectory("fb-kern-").FullName;

    /// <summary>
    /// The recursive delete removes the target, the cache and all source and restore folders in one
    /// step.
    /// </summary>
    public void Dispose() => Directory.Delete(_wurzel, true);

    /// <summary>
    /// CreateDirectory also succeeds when the folder already exists, and it returns the full path
    /// for later Path.Combine calls.
    /// </summary>
    private string Ordner(string name) => Directory.CreateDirectory(Path.Combine(_wurzel, name)).FullName;

    /// <summary>
    /// The modification time is moved back by whole days plus 123 ms. The odd millisecond part
    /// means the exact comparison of restored times below only passes if sub-second precision
    /// survives. The default of one day lets a later write with tageAlt 0 produce a newer time than
    /// the first.
    /// </summary>
    private static void Schreiben(string pfad, string inhalt, int tageAlt = 1)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        File.WriteAllText(pfad, inhalt);
        File.SetLastWriteTimeUtc(pfad, DateTime.UtcNow.AddDays(-tageAlt).AddMilliseconds(-123));
    }

    /// <summary>
    /// Every call creates a fresh LokalesZiel and Archiv over the same folders, so a reopened
    /// archive sees only what was written to disk.
    /// </summary>
    private Task<Archiv> Oeffnen(string passwort = "geheim", bool anlegen = true)
        => Archiv.OeffnenAsync(new LokalesZiel(Path.Combine(_wurzel, "ziel")), passwort, Path.Combine(_wurzel, "cache"), anlegen);

    [Fact]
    public async Task Sichern_Aendern_Zurueckholen()
    {
        var a = Ordner("a"); var b = Ordner("b");
        // The size is 3 MiB plus 17, an odd number, so it is no multiple of any power-of-two block
        // size and any such split ends with a partial piece. Random(1) yields the same bytes on
        // every run.
        var gross = new byte[3 * 1024 * 1024 + 17];
        new Random(1).NextBytes(gross);
        File.WriteAllBytes(Path.Combine(a, "gross.bin"), gross);
        Schreiben(Path.Combine(a, "unter", "bleibt.txt"), "bleibt");
        Schreiben(Path.Combine(b, "aendern.txt"), "alt");
        Schreiben(Path.Combine(b, "weg.txt"), "weg");
        // The empty folder is not a file, so the first run counts four files: gross.bin,
        // bleibt.txt, aendern.txt and weg.txt.
        Directory.CreateDirectory(Path.Combine(b, "leer"));

        var archiv = await Oeffnen();
        var erster = await archiv.SichernAsync([a, b], new SicherungsOptionen(), null);
        Assert.Equal(4, erster.Dateien);
        Assert.Equal(0, erster.Unveraendert);
        Assert.Empty(erster.Fehler);

        // With tageAlt 0 the file gets a newer modification time and a different length than
        // before, so the backup sees it as changed.
        Schreiben(Path.Combine(b, "aendern.txt"), "neu und länger", 0);
        File.Delete(Path.Combine(b, "weg.txt"));
        Schreiben(Path.Combine(a, "dazu.txt"), "dazu");

        archiv = await Oeffnen();
        var zweiter = await archiv.SichernAsync([a, b], new SicherungsOptionen(), null);
        // The second run sees gross.bin, bleibt.txt, aendern.txt and dazu.txt. Only the two
        // untouched files count as unchanged, and weg.txt no longer exists.
        Assert.Equal(2, zweiter.Unveraendert);
        // New bytes are 15 for "neu und länger" (14 characters, with ä taking two bytes in UTF-8)
        // plus 4 for "dazu", giving 19.
        Assert.Equal(System.Text.Encoding.UTF8.GetByteCount("neu und länger") + "dazu".Length, zweiter.NeueBytes);
        // A third run with nothing changed stores no new bytes but still adds a version, which is
        // why three versions are expected.
        Assert.Equal(0, (await archiv.SichernAsync([a, b], new SicherungsOptionen(), null)).NeueBytes);

        var versionen = await archiv.VersionenAsync();
        Assert.Equal(3, versionen.Count);
        // The content checks below show that versionen[0] is the first run, so the list is ordered
        // oldest first.
        var alt = await archiv.VersionLadenAsync(versionen[0]);
        var wohin = Ordner("zurueck");
        var bericht = await archiv.ZurueckholenAsync(alt, wohin, null, null);
        Assert.Empty(bericht.Fehler);
        Assert.Equal(gross, File.ReadAllBytes(Path.Combine(wohin, "a", "gross.bin")));
        Assert.Equal("alt", File.ReadAllText(Path.Combine(wohin, "b", "aendern.txt")));
        Assert.Equal("weg", File.ReadAllText(Path.Combine(wohin, "b", "weg.txt")));
        Assert.True(Directory.Exists(Path.Combine(wohin, "b", "leer")));
        Assert.False(File.Exists(Path.Combine(wohin, "a", "dazu.txt")));
        // Exact equality here includes the 123 ms fraction set by Schreiben.
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(a, "unter", "bleibt.txt")),
                     File.GetLastWriteTimeUtc(Path.Combine(wohin, "a", "unter", "bleibt.txt")));

        // Neben vorhandenen Dateien: überspringen oder mit Zusatz daneben.
        var neueste = await archiv.VersionLadenAsync(versionen[^1]);
        // Three files of the newest version already exist in wohin from the first restore:
        // gross.bin, bleibt.txt and aendern.txt. They are skipped and keep the old content. Only
        // dazu.txt is written.
        var ueber = await archiv.ZurueckholenAsync(neueste, new ZurueckOptionen { ZielOrdner = wohin, Vorhandene = Vorhandene.Ueberspringen }, null);
        Assert.Equal("alt", File.ReadAllText(Path.Combine(wohin, "b", "aendern.txt")));
        Assert.Equal(3, ueber.Uebersprungen);
        // With OptionmitAnhang the existing file stays untouched, and the version's content is
        // written next to it with " (wiederhergestellt)" inserted before the extension.
        await archiv.ZurueckholenAsync(neueste, new ZurueckOptionen { ZielOrdner = wohin, Vorhandene = Vorhandene.OptionmitAnhang }, null);
        Assert.Equal("alt", File.ReadAllText(Path.Combine(wohin, "b", "aendern.txt")));
        Assert.Equal("neu und länger", File.ReadAllText(Path.Combine(wohin, "b", "aendern (wiederhergestellt).txt")));
    }

    [Fact]
    public async Task Gesperrte_Datei_ueber_GesperrteOeffnen_sonst_Warnung()
    {
        var a = Ordner("a");
        Schreiben(Path.Combine(a, "offen.txt"), "gesperrt");
        // FileShare.None holds the file locked until the test ends, so the backup cannot open it
        // the normal way.
        using var sperre = new FileStream(Path.Combine(a, "offen.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        var archiv = await Oeffnen();
        var ohne = await archiv.SichernAsync([a], new SicherungsOptionen(), null);
        // The locked file is left out. A warning starting with its full path and ": " appears in
        // the report and, as the next check shows, also in the stored version.
        Assert.Equal(0, ohne.Dateien);
        Assert.Contains(ohne.Warnungen, w => w.StartsWith(Path.Combine(a, "offen.txt") + ": "));
        Assert.Single((await archiv.LetzteVersionAsync())!.Warnungen);

        // The delegate receives the path of the file that could not be opened and returns a stream
        // to read instead. The run then counts the file under AusSchattenkopie and reports no
        // warning.
        var optionen = new SicherungsOptionen
        {
            GesperrteOeffnen = (pfad, _) => Task.FromResult<Stream>(new MemoryStream("aus der Kopie"u8.ToArray())),
        };
        var mit = await archiv.SichernAsync([a], optionen, null);
        Assert.Equal(1, mit.AusSchattenkopie);
        Assert.Empty(mit.Warnungen);
        var wohin = Ordner("zurueck");
        await archiv.ZurueckholenAsync((await archiv.LetzteVersionAsync())!, wohin, null, null);
        // The restored content equals the delegate's stream, so the stream's bytes were stored in
        // place of the locked file.
        Assert.Equal("aus der Kopie", File.ReadAllText(Path.Combine(wohin, "a", "offen.txt")));
    }

    [Fact]
    public async Task Falsches_Passwort_kein_Archiv_und_fehlende_Quelle()
    {
        var archiv = await Oeffnen();
        var fehlt = Path.Combine(_wurzel, "gibtsnicht");
        // A missing source folder throws QuelleFehltException, which names the folder, instead of
        // producing a report.
        var ausnahme = await Assert.ThrowsAsync<QuelleFehltException>(() => archiv.SichernAsync([fehlt], new SicherungsOptionen(), null));
        Assert.Equal(fehlt, ausnahme.Quelle);
        // Reopening the existing target with a different password throws.
        await Assert.ThrowsAsync<FalschesPasswortException>(() => Oeffnen("falsch"));
        // This call passes no anlegen argument, unlike Oeffnen above, and on a folder without an
        // archive it throws KeinArchivException.
        await Assert.ThrowsAsync<KeinArchivException>(() => Archiv.OeffnenAsync(new LokalesZiel(Ordner("leer")), "geheim"));
    }

    /// <summary>Ein Ziel, auf dem das erste Paket keinen Platz mehr findet; danach ist wieder Platz.</summary>
    private sealed class VollesZiel(IZiel innen) : WeiterleitendesZiel(innen)
    {
        /// <summary>
        /// This starts as true, so only the first .fbp write fails. Every later write is passed
        /// through.
        /// </summary>
        private bool _voll = true;
        public override Task SchreibenAsync(string name, byte[] daten, CancellationToken abbruch)
        {
            // Only names ending in .fbp are affected; writes of any other name go straight to the
            // inner target.
            if (!name.EndsWith(".fbp") || !_voll) return base.SchreibenAsync(name, daten, abbruch);
            _voll = false;
            throw new IOException("Kein Platz mehr auf dem Ziel");
        }
    }

    [Fact]
    public async Task Schreibfehler_im_Ziel_beendet_den_Lauf_ohne_Version()
    {
        var a = Ordner("a");
        Schreiben(Path.Combine(a, "d1.bin"), "erster");
        Schreiben(Path.Combine(a, "d2.bin"), "zweiter");
        // No cache folder is passed, so every read goes to the target.
        var archiv = await Archiv.OeffnenAsync(new VollesZiel(new LokalesZiel(Path.Combine(_wurzel, "ziel"))), "geheim", null, true);
        // Schon der erste Block füllt ein Paket, es wird also mitten im Lauf geschrieben.
        archiv.PaketGroesse = 1;
        // The IOException from the target reaches the caller as an IOException, and no version is
        // left on the target.
        await Assert.ThrowsAsync<IOException>(() => archiv.SichernAsync([a], new SicherungsOptionen(), null));
        Assert.Empty(await archiv.VersionenAsync());
    }

    [Fact]
    public async Task Fehlendes_Paket_der_neuen_Version_ist_Fehler_und_raeumt_nicht_auf()
    {
        var a = Ordner("a");
        Schreiben(Path.Combine(a, "bleibt.txt"), "bleibt");
        var archiv = await Oeffnen();
        // NachAnzahl(1) would keep only one version. The three versions counted at the end show
        // that runs with errors do not clean up.
        var regel = new SicherungsOptionen { Aufbewahrung = Aufbewahrung.NachAnzahl(1) };
        await archiv.SichernAsync([a], regel, null);

        var pakete = Directory.GetFiles(Path.Combine(_wurzel, "ziel", "daten"), "*.fbp");
        // The package file is truncated to its first 10 bytes. The next run still counts the file
        // as unchanged, but it reports an error starting with "Paket unvollständig".
        File.WriteAllBytes(pakete[0], File.ReadAllBytes(pakete[0])[..10]);
        var unvollstaendig = await archiv.SichernAsync([a], regel, null);
        Assert.Equal(1, unvollstaendig.Unveraendert);
        Assert.Contains(unvollstaendig.Fehler, f => f.StartsWith("Paket unvollständig"));

        // With the package gone altogether, the error starts with "Paket fehlt" instead.
        File.Delete(pakete[0]);
        var fehlt = await archiv.SichernAsync([a], regel, null);
        Assert.Contains(fehlt.Fehler, f => f.StartsWith("Paket fehlt"));
        Assert.Equal(3, (await archiv.VersionenAsync()).Count);
    }

    [Fact]
    public async Task Pruefen_findet_beschaedigtes_Paket()
    {
        var a = Ordner("a");
        // A single file of 5000 bytes; Single() below shows that it ends up in exactly one
        // package.
        Schreiben(Path.Combine(a, "x.txt"), new string('x', 5000));
        var archiv = await Oeffnen();
        await archiv.SichernAsync([a], new SicherungsOptionen(), null);
        Assert.Empty((await archiv.PruefenAsync()).Fehler);

        var paket = Directory.GetFiles(Path.Combine(_wurzel, "ziel", "daten"), "*.fbp").Single();
        var daten = File.ReadAllBytes(paket);
        // XOR with 0xFF inverts every bit of the fifth byte from the end, so that byte surely
        // differs from before.
        daten[^5] ^= 0xFF;
        File.WriteAllBytes(paket, daten);
        // The check runs on a freshly opened archive and reports exactly one error containing
        // "beschädigt".
        var bericht = await (await Oeffnen()).PruefenAsync();
        Assert.Single(bericht.Fehler);
        Assert.Contains("beschädigt", bericht.Fehler[0]);
    }

    [Fact]
    public async Task Aufbewahrung_loescht_alte_Versionen_und_unbenutzte_Pakete()
    {
        var a = Ordner("a");
        var archiv = await Oeffnen();
        // Four runs, each with different content and each keeping only two versions.
        for (var i = 0; i < 4; i++)
        {
            Schreiben(Path.Combine(a, "x.txt"), $"Stand {i}");
            await archiv.SichernAsync([a], new SicherungsOptionen { Aufbewahrung = Aufbewahrung.NachAnzahl(2) }, null);
        }
        var versionen = await archiv.VersionenAsync();
        // Only two versions survive, and the two remaining .fbp files show that packages used only
        // by deleted versions were removed.
        Assert.Equal(2, versionen.Count);
        // Die Pakete der gelöschten Versionen sind fort.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(_wurzel, "ziel", "daten"), "*.fbp").Length);
        var wohin = Ordner("zurueck");
        await archiv.ZurueckholenAsync(await archiv.VersionLadenAsync(versionen[0]), wohin, null, null);
        // The older surviving version holds "Stand 2", so the kept versions are the third and
        // fourth runs.
        Assert.Equal("Stand 2", File.ReadAllText(Path.Combine(wohin, "a", "x.txt")));

        // Gestaffelt: je Tag die neueste, hier für die letzten zwei Tage.
        var ordner = Path.Combine(_wurzel, "ziel", "versionen");
        // Removing every version file leaves the packages on the target without any version that
        // refers to them.
        foreach (var datei in Directory.GetFiles(ordner)) File.Delete(datei);
        // These are timestamps in the format the archive reads back from v-<zeit>.fbv names. The
        // first two fall on the same day, and the last two on separate later days that are not
        // adjacent.
        var zeiten = new[] { "20261201T080000000Z", "20261201T200000000Z", "20261203T080000000Z", "20261205T080000000Z" };
        archiv = await Oeffnen();
        foreach (var zeit in zeiten)
        {
            Schreiben(Path.Combine(a, "x.txt"), zeit);
            // NachAnzahl(0) leaves the new version in place, as the rename right after it needs
            // that file.
            var bericht = await archiv.SichernAsync([a], new SicherungsOptionen { Aufbewahrung = Aufbewahrung.NachAnzahl(0) }, null);
            // bericht.Version is the version's name relative to the target root. Renaming the file
            // gives the version the chosen timestamp.
            File.Move(Path.Combine(_wurzel, "ziel", bericht.Version), Path.Combine(ordner, $"v-{zeit}.fbv"));
        }
        archiv = await Oeffnen();
        // Both kept versions come from the last two days that have a version, even though those
        // days are not adjacent. The two versions of the earliest day are dropped.
        await archiv.AufraeumenAsync(Aufbewahrung.Staffel(tage: 2, wochen: 0, monate: 0, alleTage: 0));
        Assert.Equal(["v-20261203T080000000Z.fbv", "v-20261205T080000000Z.fbv"],
                     Directory.GetFiles(ordner).Select(Path.GetFileName).Order());
        // Two packages remain, matching the content of the two kept versions.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(_wurzel, "ziel", "daten"), "*.fbp").Length);
    }

    [Fact]
    public async Task Ausnahmen_bleiben_draussen()
    {
        var a = Ordner("a");
        Schreiben(Path.Combine(a, "gut.txt"), "gut");
        Schreiben(Path.Combine(a, "schlecht.tmp"), "x");
        Schreiben(Path.Combine(a, "build", "obj.txt"), "x");
        Schreiben(Path.Combine(a, "doku", "build", "liegt.txt"), "x");
        var archiv = await Oeffnen();
        // Only gut.txt is expected below. So "*.tmp" drops schlecht.tmp, and "/build/" drops the
        // build folder both at the top and nested under doku, together with its files.
        await archiv.SichernAsync([a], new SicherungsOptionen { Ausnahmen = new Ausnahmen(["*.tmp", "/build/"]) }, null);
        var version = await archiv.LetzteVersionAsync();
        // Stored paths are relative to the source folder, as in "gut.txt" rather than "a/gut.txt".
        Assert.Equal(["gut.txt"], version!.Dateien.Select(d => d.Pfad));
        Assert.DoesNotContain(version.Ordner, o => o.Pfad.Contains("build"));
    }
}

/// <summary>Ein Ziel, das alles an ein anderes weitergibt; Tests ändern daran einzelne Zugriffe.</summary>
public class WeiterleitendesZiel(IZiel innen) : IZiel
{
    public string Beschreibung => innen.Beschreibung;
    public Task<bool> ExistiertAsync(string name, CancellationToken abbruch) => innen.ExistiertAsync(name, abbruch);
    /// <summary>
    /// Only LesenAsync and SchreibenAsync are virtual, so subclasses can change reads and writes
    /// but not the other calls.
    /// </summary>
    public virtual Task<byte[]> LesenAsync(string name, CancellationToken abbruch) => innen.LesenAsync(name, abbruch);
    public Task<byte[]> LesenTeilAsync(string name, long position, int laenge, CancellationToken abbruch)
        => innen.LesenTeilAsync(name, position, laenge, abbruch);
    public virtual Task SchreibenAsync(string name, byte[] daten, CancellationToken abbruch) => innen.SchreibenAsync(name, daten, abbruch);
    public Task LoeschenAsync(string name, CancellationToken abbruch) => innen.LoeschenAsync(name, abbruch);
    public Task<IReadOnlyList<ZielEintrag>> AuflistenAsync(string ordner, CancellationToken abbruch) => innen.AuflistenAsync(ordner, abbruch);
}
