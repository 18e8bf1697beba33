/*
 * Keeps an encrypted, deduplicating backup archive on an IZiel target and is only reachable
 * through OeffnenAsync, which reads or writes the header, builds the key and then loads every
 * package index. A backup reads source files in 1 MiB blocks and names each block by a key-derived
 * Kennung. Blocks not yet present are encrypted and appended to an in-memory package, which is
 * flushed as a .fbp file plus an encrypted .fbi index. Each run ends with a .fbv version listing
 * every file's blocks. _karte (Kennung to package location) and _pakete are built on open, updated
 * on every flush and package deletion, and read by backup, checking, cleanup and restore. Restore
 * fetches single blocks, decrypts them, checks their Kennung and writes through a temporary file.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;

namespace FileBunker.Kern;

public sealed partial class Archiv
{
    /// <summary>
    /// 50 MiB = 52,428,800 bytes. A package is flushed once its buffered length reaches this value,
    /// so it can exceed it by up to one encrypted block.
    /// </summary>
    public const long StandardPaketGroesse = 50L * 1024 * 1024;
    /// <summary>
    /// Also sets the cleanup threshold: packages smaller than a quarter of this (12.5 MiB by
    /// default) count as small.
    /// </summary>
    public long PaketGroesse { get; set; } = StandardPaketGroesse;

    /// <summary>
    /// Packages and their indexes live here, e.g. "daten/p-" plus 16 hex digits, with ".fbp" and
    /// ".fbi".
    /// </summary>
    private const string DatenOrdner = "daten";
    private const string VersionenOrdner = "versionen";

    private readonly IZiel _ziel;
    private readonly Schluessel _schluessel;
    /// <summary>
    /// When null, metadata is always read from the target and nothing is cached locally.
    /// </summary>
    private readonly string? _cache;

    /// <summary>Archivkennung → Ort im Paket.</summary>
    private readonly Dictionary<string, BlockOrt> _karte = [];
    /// <summary>Paketname → sein Verzeichnis.</summary>
    private readonly Dictionary<string, PaketIndex> _pakete = [];
    /// <summary>
    /// Messages from the last index load. PruefenAsync reports them together with its own findings.
    /// </summary>
    private readonly List<string> _probleme = [];

    /// <summary>
    /// The package being assembled in memory; null while no block is waiting to be flushed.
    /// </summary>
    private MemoryStream? _offen;
    private PaketIndex _offenIndex = new();
    /// <summary>
    /// Kennungen already written into _offen, so Vorhanden treats them as stored before the package
    /// reaches the target.
    /// </summary>
    private readonly HashSet<string> _offenKennungen = [];

    /// <summary>
    /// Private, so every instance comes from OeffnenAsync with its indexes already loaded.
    /// </summary>
    private Archiv(IZiel ziel, Schluessel schluessel, string? cache)
    {
        _ziel = ziel;
        _schluessel = schluessel;
        _cache = cache;
    }

    public IZiel Ziel => _ziel;
    public IReadOnlyList<string> Probleme => _probleme;

    public static Task<bool> VorhandenAsync(IZiel ziel, CancellationToken abbruch = default)
        => ziel.ExistiertAsync(Archivkopf.Dateiname, abbruch);

    /// <summary>
    /// Öffnet ein Archiv oder legt es (ohne Rückfrage) neu an. Ob angelegt werden soll,
    /// fragt die Anwendung vorher ab.
    /// </summary>
    public static async Task<Archiv> OeffnenAsync(IZiel ziel, string passwort, string? cacheOrdner = null,
                                                  bool anlegen = false, CancellationToken abbruch = default)
    {
        Schluessel schluessel;
        // The presence of the header file decides between opening an existing archive and creating
        // a new one.
        if (await ziel.ExistiertAsync(Archivkopf.Dateiname, abbruch))
        {
            // An existing header feeds the password into Schluessel.Oeffnen.
            var kopf = Archivkopf.AusBytes(await ziel.LesenAsync(Archivkopf.Dateiname, abbruch));
            schluessel = Schluessel.Oeffnen(passwort, kopf);
        }
        else if (anlegen)
        {
            (schluessel, var neu) = Schluessel.Neu(passwort);
            // A new archive writes its header before anything else, so a later open finds it.
            await ziel.SchreibenAsync(Archivkopf.Dateiname, neu.AlsBytes(), abbruch);
        }
        else
        {
            // No header and anlegen false: nothing is created.
            throw new KeinArchivException(ziel.Beschreibung);
        }

        var archiv = new Archiv(ziel, schluessel, cacheOrdner);
        // Must run before any backup or restore, because Vorhanden, VersionPruefenAsync and
        // restore all look blocks up in _karte.
        await archiv.IndexeLadenAsync(abbruch);
        return archiv;
    }

    /// <summary>
    /// Liest die Paketindizes — je Paket eine Datei, lokal aus dem Zwischenspeicher, sonst
    /// vom Ziel. Jeder wird einzeln geprüft; eine fehlerhafte Indexdatei verwirft
    /// nur dieses Paket, nicht den ganzen Index.
    /// </summary>
    private async Task IndexeLadenAsync(CancellationToken abbruch)
    {
        // Clearing first makes a repeated load rebuild the state from scratch instead of merging.
        _karte.Clear();
        _pakete.Clear();
        _probleme.Clear();

        var daten = await _ziel.AuflistenAsync(DatenOrdner, abbruch);
        var versionen = await _ziel.AuflistenAsync(VersionenOrdner, abbruch);
        // Takes both listings, so cached copies of deleted indexes and versions disappear.
        CacheBereinigen(daten.Concat(versionen));

        // Only the package files' sizes are needed, to compare with each index's recorded Groesse.
        var paketGroessen = daten.Where(e => e.Name.EndsWith(".fbp"))
                                 .ToDictionary(e => e.Name, e => e.Groesse);

        // Sorted by name so that, for a Kennung present in several packages, TryAdd keeps the
        // first package in this order.
        foreach (var eintrag in daten.Where(e => e.Name.EndsWith(".fbi"))
                                     .OrderBy(e => e.Name))
        {
            // "daten/p-ab.fbi"[..^4] drops ".fbi" and gives "daten/p-ab.fbp".
            var paket = eintrag.Name[..^4] + ".fbp";
            PaketIndex index;
            try
            {
                var inhalt = await MetaLesenAsync(eintrag, abbruch);
                // Only BeschaedigtException is turned into a problem. The package is then skipped
                // and its blocks stay absent from _karte, so later backups store them again.
                index = Formate.Auspacken<PaketIndex>(_schluessel, inhalt, eintrag.Name);
            }
            catch (BeschaedigtException ausnahme)
            {
                _probleme.Add(ausnahme.Message);
                continue;
            }

            // An index without its package is dropped the same way.
            if (!paketGroessen.TryGetValue(paket, out var groesse))
            {
                _probleme.Add($"Paket fehlt: {paket}");
                continue;
            }
            // A size mismatch between listing and index, such as a partly uploaded package,
            // discards the whole package.
            if (groesse != index.Groesse)
            {
                _probleme.Add($"Paket hat falsche Grösse: {paket}");
                continue;
            }

            _pakete[paket] = index;
            foreach (var block in index.Bloecke)
                _karte.TryAdd(block.Kennung, new BlockOrt(paket, block.Position, block.Laenge));
        }
    }

    // ------------------------------------------------------------ Index-Zwischenspeicher

    private string? CachePfad(string name)
        => _cache is null ? null : Path.Combine(_cache, name.Replace('/', '_'));

    private async Task<byte[]> MetaLesenAsync(ZielEintrag eintrag, CancellationToken abbruch)
    {
        var pfad = CachePfad(eintrag.Name);
        // A cached copy counts as current only when its length equals the size the target lists.
        // Contents are not compared.
        if (pfad is not null && File.Exists(pfad) && new FileInfo(pfad).Length == eintrag.Groesse)
            return await File.ReadAllBytesAsync(pfad, abbruch);

        var daten = await _ziel.LesenAsync(eintrag.Name, abbruch);
        // On a miss the fetched bytes are cached for the next load.
        await CacheSchreibenAsync(eintrag.Name, daten, abbruch);
        return daten;
    }

    private async Task MetaSchreibenAsync(string name, byte[] daten, CancellationToken abbruch)
    {
        // The target is written first; a failed cache write is swallowed in CacheSchreibenAsync
        // and does not undo it.
        await _ziel.SchreibenAsync(name, daten, abbruch);
        await CacheSchreibenAsync(name, daten, abbruch);
    }

    private async Task MetaLoeschenAsync(string name, CancellationToken abbruch)
    {
        // Deletion on the target comes first. Removing the cached copy is best effort.
        await _ziel.LoeschenAsync(name, abbruch);
        var pfad = CachePfad(name);
        if (pfad is not null)
        {
            try { File.Delete(pfad); }
            catch { /* nicht fatal */ }
        }
    }

    private async Task CacheSchreibenAsync(string name, byte[] daten, CancellationToken abbruch)
    {
        var pfad = CachePfad(name);
        if (pfad is null) return;
        try
        {
            // The cache folder may not exist yet on first use.
            Directory.CreateDirectory(_cache!);
            await File.WriteAllBytesAsync(pfad, daten, abbruch);
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            // Der Zwischenspeicher ist nur ein Komfort — seine Lücken füllt das Ziel.
        }
    }

    /// <summary>Gelöschte Sicherungen räumen den Zwischenspeicher mit auf.</summary>
    private void CacheBereinigen(IEnumerable<ZielEintrag> imZiel)
    {
        if (_cache is null || !Directory.Exists(_cache)) return;
        // Uses the same '/'-to-'_' mapping as CachePfad, so cached names line up with target
        // names.
        var erlaubt = imZiel.Select(e => e.Name.Replace('/', '_')).ToHashSet();
        foreach (var datei in Directory.EnumerateFiles(_cache))
            if (!erlaubt.Contains(Path.GetFileName(datei)))
            {
                try { File.Delete(datei); }
                catch { /* nicht fatal */ }
            }
    }

    // ------------------------------------------------------------ Versionen

    public async Task<IReadOnlyList<ZielEintrag>> VersionenAsync(CancellationToken abbruch = default)
        => (await _ziel.AuflistenAsync(VersionenOrdner, abbruch))
            .Where(e => e.Name.EndsWith(".fbv"))
            .OrderBy(e => e.Name, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// The Name set after unpacking comes from the file name, not from the stored content.
    /// </summary>
    public async Task<SicherungsVersion> VersionLadenAsync(ZielEintrag eintrag, CancellationToken abbruch = default)
    {
        var inhalt = await MetaLesenAsync(eintrag, abbruch);
        var version = Formate.Auspacken<SicherungsVersion>(_schluessel, inhalt, eintrag.Name);
        // SichernAsync packs the version before setting Name, so a loaded version always gets it
        // from here.
        version.Name = eintrag.Name;
        return version;
    }

    public async Task<SicherungsVersion?> LetzteVersionAsync(CancellationToken abbruch = default)
    {
        var versionen = await VersionenAsync(abbruch);
        // VersionenAsync sorts names ordinally, and the names embed a fixed-width UTC timestamp,
        // so the last entry is the newest version.
        return versionen.Count == 0 ? null : await VersionLadenAsync(versionen[^1], abbruch);
    }

    // ------------------------------------------------------------ Sicherung

    /// <summary>
    /// Einfache Überladung: nur die letzten N Versionen behalten.
    /// </summary>
    public Task<BackupBericht> SichernAsync(
        IReadOnlyList<string> quellen, int behalten,
        IProgress<KernFortschritt>? fortschritt, CancellationToken abbruch = default,
        Ausnahmen? ausnahmen = null)
        => SichernAsync(quellen, new SicherungsOptionen
                        {
                            Aufbewahrung = Aufbewahrung.NachAnzahl(behalten),
                            Ausnahmen = ausnahmen ?? Ausnahmen.Keine,
                        },
                        fortschritt, abbruch);

    /// <summary>
    /// Legt eine neue Version an: unveränderte Dateien übernehmen ihre Blöcke aus der letzten
    /// Version, alle anderen werden in Blöcken gelesen und nur neue Blöcke abgelegt. Danach wird
    /// die Version geprüft und, wenn sie vollständig ist, nach der Aufbewahrung aufgeräumt.
    /// </summary>
    public async Task<BackupBericht> SichernAsync(
        IReadOnlyList<string> quellen, SicherungsOptionen optionen,
        IProgress<KernFortschritt>? fortschritt, CancellationToken abbruch = default)
    {
        // One timestamp serves as both the version's Zeit and its file name.
        var jetzt = DateTime.UtcNow;
        var version = new SicherungsVersion { Programm = "FileBunker", Zeit = jetzt };
        var warnungen = new List<string>();
        var gefunden = new List<(int Quelle, FileInfo Info, string Pfad)>();

        fortschritt?.Report(new KernFortschritt(Phase.Vorbereiten, 0, 0, 0, 0, ""));
        foreach (var q in quellen)
        {
            var quelle = Normalisieren(q);
            // A missing source throws before any block is stored, although earlier sources have
            // already been scanned.
            if (!Directory.Exists(quelle)) throw new QuelleFehltException(q);
            version.Quellen.Add(quelle);
            // The source's index in version.Quellen becomes the Quelle number stored with each
            // file and folder.
            Durchsuchen(version.Quellen.Count - 1, new DirectoryInfo(quelle), "", version, gefunden, warnungen,
                        optionen.Ausnahmen, fortschritt, abbruch);
        }

        // Die letzte Version je Quellordner und Pfad: was gleich groß und gleich alt ist, wird nicht gelesen.
        var letzte = await LetzteVersionAsync(abbruch);
        // Steht derselbe Ordner zweimal in den Quellen, zählt sein erster Eintrag.
        var bisher = letzte?.Dateien.DistinctBy(d => (letzte.Quellen[d.Quelle], d.Pfad))
                                    .ToDictionary(d => (letzte.Quellen[d.Quelle], d.Pfad)) ?? [];

        // gesamt uses sizes from the scan. bytes grows by what is actually read, or by the
        // recorded size for unchanged files.
        long gesamt = gefunden.Sum(g => g.Info.Length), bytes = 0, neueBytes = 0, unveraendert = 0, schatten = 0;
        var fertig = 0;
        var takt = Stopwatch.StartNew();
        // One buffer is reused for every read. Each block is a span over it, processed before the
        // next read.
        var puffer = new byte[BlockGroesse];

        foreach (var (quelle, info, pfad) in gefunden)
        {
            abbruch.ThrowIfCancellationRequested();
            // Reports the first file, and after that at most one report every 200 ms.
            if (fertig == 0 || takt.ElapsedMilliseconds > 200)
            {
                fortschritt?.Report(new KernFortschritt(Phase.Dateien, fertig, gefunden.Count, bytes, gesamt, info.FullName));
                takt.Restart();
            }
            fertig++;
            var eintrag = new DateiEintrag { Quelle = quelle, Pfad = pfad, Groesse = info.Length, Geaendert = info.LastWriteTimeUtc.Ticks };

            // A file is only taken over when size and modification ticks match and every old block
            // is still present. A block removed by cleanup forces a full re-read.
            if (bisher.TryGetValue((version.Quellen[quelle], pfad), out var alt) && alt.Groesse == eintrag.Groesse
                && alt.Geaendert == eintrag.Geaendert && alt.Bloecke.All(Vorhanden))
            {
                eintrag.Bloecke.AddRange(alt.Bloecke);
                version.Dateien.Add(eintrag);
                unveraendert++;
                bytes += eintrag.Groesse;
                continue;
            }

            var ablegen = false;
            try
            {
                Stream? strom;
                // Sharing ReadWrite and Delete lets files that other programs keep open still be
                // read.
                try { strom = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, FileOptions.Asynchronous); }
                catch (IOException ausnahme) when (IstGesperrt(ausnahme))
                {
                    // On a lock the optional callback may supply another stream. Without one, the
                    // original IOException is rethrown and becomes a warning.
                    strom = optionen.GesperrteOeffnen is null ? null : await optionen.GesperrteOeffnen(info.FullName, abbruch);
                    if (strom is null) throw;
                    schatten++;
                }

                await using (strom)
                {
                    long gelesen = 0;
                    int n;
                    // With minimum = buffer length and no end-of-stream exception, every read
                    // fills the buffer except the last. A 2.5 MiB file gives blocks of 1 MiB, 1
                    // MiB and 0.5 MiB; an empty file gives no blocks.
                    while ((n = await strom.ReadAtLeastAsync(puffer, puffer.Length, false, abbruch)) > 0)
                    {
                        var block = puffer.AsSpan(0, n);
                        // The Kennung comes from the plaintext and the key, so identical blocks
                        // anywhere share one Kennung and are stored once.
                        var kennung = _schluessel.BlockKennung(block);
                        if (!Vorhanden(kennung))
                        {
                            // ablegen is true only while writing to the target, so a failure there
                            // skips the warning filter below and ends the whole run.
                            ablegen = true;
                            await BlockAblegenAsync(kennung, Verschluesselung.Einpacken(_schluessel.Daten, block), abbruch);
                            ablegen = false;
                            neueBytes += n;
                        }
                        eintrag.Bloecke.Add(kennung);
                        gelesen += n;
                    }
                    // The size actually read replaces the scanned size, in case the file changed
                    // in between.
                    eintrag.Groesse = gelesen;
                }
                version.Dateien.Add(eintrag);
                bytes += eintrag.Groesse;
            }
            catch (OperationCanceledException) { throw; }
            // Nur Öffnen und Lesen der Quelldatei ist eine Warnung; scheitert das Schreiben ins Ziel, endet der Lauf.
            catch (Exception ausnahme) when (!ablegen)
            {
                // A file that fails here is left out of this version. Blocks already buffered for
                // it stay in the open package.
                warnungen.Add($"{version.OriginalPfad(eintrag)}: {ausnahme.Message}");
            }
        }

        // Remaining blocks are flushed before the version is written, so the version only names
        // blocks that have packages.
        await PaketAbschliessenAsync(abbruch);
        // Only warnings gathered so far are stored in the version. Cleanup warnings reach the
        // report alone.
        version.Warnungen.AddRange(warnungen);
        // Yields "versionen/v-yyyyMMddTHHmmssfffZ.fbv"; the fixed-width invariant format makes
        // ordinal order match time order.
        var name = $"{VersionenOrdner}/v-{jetzt.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture)}.fbv";
        await MetaSchreibenAsync(name, Formate.Einpacken(_schluessel, version), abbruch);
        version.Name = name;

        fortschritt?.Report(new KernFortschritt(Phase.Pruefen, fertig, gefunden.Count, bytes, gesamt, ""));
        // Cleanup only runs when the new version checks out completely, so a faulty run never
        // causes older versions to be deleted.
        var fehler = await VersionPruefenAsync(version, abbruch);
        if (fehler.Count == 0)
        {
            fortschritt?.Report(new KernFortschritt(Phase.Aufraeumen, fertig, gefunden.Count, bytes, gesamt, ""));
            warnungen.AddRange(await AufraeumenAsync(optionen.Aufbewahrung, abbruch));
        }

        // The final report shows all bytes as done, including files that failed.
        fortschritt?.Report(new KernFortschritt(Phase.Fertig, fertig, gefunden.Count, gesamt, gesamt, ""));
        return new BackupBericht(name, version.Dateien.Count, bytes, neueBytes, unveraendert, warnungen, fehler)
        { AusSchattenkopie = schatten };
    }

    /// <summary>Höchstens so groß wird ein Block; größere Dateien werden geteilt.</summary>
    private const int BlockGroesse = 1 << 20;

    private static bool IstGesperrt(IOException e)
    {
        if (OperatingSystem.IsWindows())
        {
            // The low 16 bits of the HResult hold the Windows error code.
            var code = e.HResult & 0xFFFF;
            return code is 32 or 33;          // SHARING_VIOLATION / LOCK_VIOLATION
        }
        return e.HResult is 11 or 35;              // EAGAIN / EDEADLK
    }

    private static string Normalisieren(string ordner)
    {
        // "C:\Daten\" becomes "C:\Daten". A bare root such as "C:\" or "/" is returned untrimmed,
        // because trimming would change its meaning.
        var voll = Path.GetFullPath(ordner);
        if (voll.Length <= Path.GetPathRoot(voll)!.Length)
            return voll;
        return voll.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>Sammelt die Dateien einer Quelle; Ordner kommen gleich in die Version.</summary>
    private static void Durchsuchen(
        int quelle, DirectoryInfo wurzel, string wurzelPfad, SicherungsVersion version,
        List<(int Quelle, FileInfo Info, string Pfad)> gefunden, List<string> warnungen,
        Ausnahmen ausnahmen, IProgress<KernFortschritt>? fortschritt, CancellationToken abbruch)
    {
        // An explicit stack walks the tree depth first without recursion.
        var offen = new Stack<(DirectoryInfo Ordner, string Pfad)>();
        offen.Push((wurzel, wurzelPfad));
        var takt = Stopwatch.StartNew();

        while (offen.Count > 0)
        {
            abbruch.ThrowIfCancellationRequested();
            var (ordner, ordnerPfad) = offen.Pop();

            List<FileSystemInfo> eintraege;
            // ToList forces the enumeration here, so errors surface inside this catch. An
            // unreadable folder becomes a warning and its whole subtree is skipped.
            try { eintraege = ordner.EnumerateFileSystemInfos().ToList(); }
            catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException or SecurityException)
            {
                warnungen.Add($"{ordner.FullName}: {ausnahme.Message}");
                continue;
            }

            // Files of one folder are added in case-insensitive name order. Subfolders are pushed
            // in that order and therefore popped in reverse.
            foreach (var eintrag in eintraege.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Relative paths always use '/', whatever the platform; entries directly under the
                // root have no leading slash.
                var pfad = ordnerPfad.Length == 0 ? eintrag.Name : ordnerPfad + "/" + eintrag.Name;
                // Folders are tested too, so an excluded folder is never descended into.
                if (ausnahmen.Ausgeschlossen(pfad, eintrag.Name)) continue;

                if (eintrag is DirectoryInfo unterordner)
                {
                    // Verknüpfte Ordner werden nicht verfolgt.
                    if (unterordner.LinkTarget is null)
                    {
                        // Folders are recorded so that restore can recreate empty ones.
                        version.Ordner.Add(new OrdnerEintrag { Quelle = quelle, Pfad = pfad });
                        offen.Push((unterordner, pfad));
                    }
                }
                else if (eintrag is FileInfo datei)
                {
                    gefunden.Add((quelle, datei, pfad));
                }
            }

            if (takt.ElapsedMilliseconds > 200)
            {
                fortschritt?.Report(new KernFortschritt(Phase.Vorbereiten, gefunden.Count, 0, 0, 0, ordner.FullName));
                takt.Restart();
            }
        }
    }

    /// <summary>
    /// A block counts as stored once it is in a flushed package or waiting in the open one.
    /// </summary>
    private bool Vorhanden(string kennung)
        => _karte.ContainsKey(kennung) || _offenKennungen.Contains(kennung);

    private async Task BlockAblegenAsync(string kennung, byte[] verschluesselt, CancellationToken abbruch)
    {
        // Every package starts with the 4-byte marker, so its first block sits at Position 4.
        if (_offen is null)
        {
            _offen = new MemoryStream();
            _offen.Write(PaketKennzeichen);
            _offenIndex = new PaketIndex();
            _offenKennungen.Clear();
        }
        // Position is read before the write, so it is the block's offset inside the package.
        _offenIndex.Bloecke.Add(new IndexBlock
        {
            Kennung = kennung,
            Position = _offen.Position,
            Laenge = verschluesselt.Length,
        });
        _offenKennungen.Add(kennung);
        _offen.Write(verschluesselt);

        // Flushes as soon as the buffer reaches the limit, so the next block starts a new package.
        if (_offen.Length >= PaketGroesse)
            await PaketAbschliessenAsync(abbruch);
    }

    /// <summary>
    /// Schreibt das offene Paket und sichert dann seinen Index — in dieser Reihenfolge: ein
    /// Paket ohne Index wird beim nächsten Aufräumen gelöscht, ein Index ohne Paket nicht.
    /// </summary>
    private async Task PaketAbschliessenAsync(CancellationToken abbruch)
    {
        // A package with no blocks is never written.
        if (_offen is null || _offenIndex.Bloecke.Count == 0) return;

        // 8 random bytes give a 16-hex-digit name, which makes clashes with existing packages
        // unlikely.
        var name = DatenOrdner + "/p-" + Convert.ToHexStringLower(
                       RandomNumberGenerator.GetBytes(8));
        var paket = name + ".fbp";
        var daten = _offen.ToArray();

        // Groesse covers the marker and all blocks. It is what IndexeLadenAsync and
        // VersionPruefenAsync compare against the listing.
        _offenIndex.Groesse = daten.Length;
        await _ziel.SchreibenAsync(paket, daten, abbruch);
        await MetaSchreibenAsync(name + ".fbi",
            Formate.Einpacken(_schluessel, _offenIndex), abbruch);

        _pakete[paket] = _offenIndex;
        foreach (var block in _offenIndex.Bloecke)
            _karte[block.Kennung] = new BlockOrt(paket, block.Position, block.Laenge);

        // Resetting marks that no package is open; the next BlockAblegenAsync starts a fresh one.
        _offen = null;
        _offenIndex = new PaketIndex();
        _offenKennungen.Clear();
    }

    // ------------------------------------------------------------ Prüfung

    private async Task<List<string>> VersionPruefenAsync(SicherungsVersion version, CancellationToken abbruch)
    {
        var fehler = new List<string>();
        // A fresh listing of the target, so the check sees what was really uploaded rather than
        // the in-memory state.
        var vorhanden = (await _ziel.AuflistenAsync(DatenOrdner, abbruch))
                        .ToDictionary(e => e.Name, e => e.Groesse);
        var gebraucht = new HashSet<string>();

        foreach (var datei in version.Dateien)
            foreach (var kennung in datei.Bloecke)
            {
                // Each block's package is collected once; an unknown Kennung is an error for that
                // file.
                if (_karte.TryGetValue(kennung, out var ort))
                    gebraucht.Add(ort.Paket);
                else
                    fehler.Add($"Block fehlt für {version.OriginalPfad(datei)}");
            }

        foreach (var paket in gebraucht)
        {
            // A needed package must be listed with exactly the size its index records.
            if (!vorhanden.TryGetValue(paket, out var groesse))
                fehler.Add($"Paket fehlt im Ziel: {paket}");
            else if (groesse != _pakete[paket].Groesse)
                fehler.Add($"Paket unvollständig im Ziel: {paket}");
        }

        // Duplicates are removed and at most 50 messages are kept.
        return fehler.Distinct().Take(50).ToList();
    }

    /// <summary>
    /// Prüft das ganze Archiv: jedes Paket gelesen und jeder Block entschlüsselt samt seiner
    /// Prüfsumme, dazu jede Versionsdatei. Probleme beim Laden der Indizes zählen mit.
    /// </summary>
    public async Task<PruefBericht> PruefenAsync(IProgress<KernFortschritt>? fortschritt = null, CancellationToken abbruch = default)
    {
        // Starts from the index-load problems, so damaged indexes show up in the report.
        var fehler = new List<string>(_probleme);
        int pakete = 0, bloecke = 0;
        long gesamt = _pakete.Values.Sum(p => p.Groesse), bytes = 0;

        foreach (var (name, index) in _pakete)
        {
            fortschritt?.Report(new KernFortschritt(Phase.Pruefen, pakete, _pakete.Count, bytes, gesamt, name));

            byte[] daten;
            // The whole package is read into memory once and then sliced per block.
            try { daten = await _ziel.LesenAsync(name, abbruch); }
            catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
            {
                fehler.Add($"{name}: {ausnahme.Message}");
                continue;
            }

            foreach (var block in index.Bloecke)
            {
                try
                {
                    // An index position or length outside the data makes AsSpan throw
                    // ArgumentOutOfRangeException, which is caught below as damage.
                    var entschluesselt = Verschluesselung.Auspacken(
                        _schluessel.Daten, daten.AsSpan((int)block.Position, block.Laenge));
                    if (_schluessel.BlockKennung(entschluesselt) != block.Kennung)
                        fehler.Add($"{name}: Block passt nicht zu seiner Kennung.");
                }
                catch (Exception ausnahme) when (ausnahme is BeschaedigtException or ArgumentOutOfRangeException)
                {
                    fehler.Add($"{name}: Block an Position {block.Position} ist beschädigt.");
                }
                bloecke++;
            }
            pakete++;
            bytes += index.Groesse;
        }

        // Every version file is decrypted as well; one that fails is reported by its exception
        // message.
        foreach (var eintrag in await VersionenAsync(abbruch))
        {
            try { await VersionLadenAsync(eintrag, abbruch); }
            catch (BeschaedigtException ausnahme) { fehler.Add(ausnahme.Message); }
        }

        return new PruefBericht(pakete, bloecke, fehler);
    }

    public Task<List<string>> AufraeumenAsync(int behalten, CancellationToken abbruch = default)
        => AufraeumenAsync(Aufbewahrung.NachAnzahl(behalten), abbruch);

    /// <summary>
    /// Löscht die Versionen, die die Regel nicht behält, entfernt unbenutzte Pakete,
    /// packt halb leere oder viele kleine Pakete um und löscht Pakete ohne Index.
    /// </summary>
    public async Task<List<string>> AufraeumenAsync(Aufbewahrung regel, CancellationToken abbruch = default)
    {
        var warnungen = new List<string>();
        var alle = await VersionenAsync(abbruch);

        // Versions whose name yields no time never enter mitZeit and so are never deleted here.
        var mitZeit = alle.Select(v => (Eintrag: v, Zeit: Aufbewahrung.ZeitAusName(v.Name)))
                          .Where(x => x.Zeit is not null).ToList();
        // Behalten returns positions within mitZeit, not names.
        var bleiben = regel.Behalten(mitZeit.Select(x => x.Zeit!.Value).ToList());
        var geloescht = new HashSet<string>();

        for (int i = 0; i < mitZeit.Count; i++)
            if (!bleiben.Contains(i))
            {
                await MetaLoeschenAsync(mitZeit[i].Eintrag.Name, abbruch);
                geloescht.Add(mitZeit[i].Eintrag.Name);
            }

        var gebraucht = new HashSet<string>();
        // Blocks are gathered from every remaining version, including those without a parsable
        // time.
        foreach (var eintrag in alle.Where(v => !geloescht.Contains(v.Name)))
        {
            try
            {
                var version = await VersionLadenAsync(eintrag, abbruch);
                foreach (var datei in version.Dateien)
                    gebraucht.UnionWith(datei.Bloecke);
            }
            catch (BeschaedigtException ausnahme)
            {
                warnungen.Add(ausnahme.Message);
                // If any remaining version is unreadable its blocks are unknown, so the method
                // returns before touching any package.
                return warnungen;
            }
        }

        var entfernen = new List<string>();
        var neuPacken = new List<string>();
        var kleine = new List<string>();
        foreach (var (paket, index) in _pakete)
        {
            // A block is live only if some version needs it and _karte points to this package.
            // Copies of the same Kennung elsewhere count as dead.
            var bloecke = index.Bloecke.Where(b => gebraucht.Contains(b.Kennung) && _karte[b.Kennung].Paket == paket).ToList();
            if (bloecke.Count == 0)
                entfernen.Add(paket);
            else if (bloecke.Sum(b => (long)b.Laenge) < index.Groesse / 2)
                neuPacken.Add(paket);              // halb leer: umpacken
            else if (index.Groesse < PaketGroesse / 4)
                kleine.Add(paket);
        }
        if (kleine.Count >= 10) neuPacken.AddRange(kleine);

        foreach (var paket in entfernen)
            await PaketLoeschenAsync(paket, abbruch);

        if (neuPacken.Count > 0)
        {
            foreach (var paket in neuPacken)
            {
                var inhalt = await _ziel.LesenAsync(paket, abbruch);
                // Live blocks are copied still encrypted into the open package. Blocks already
                // copied from an earlier package in this loop are skipped.
                foreach (var block in _pakete[paket].Bloecke)
                    if (gebraucht.Contains(block.Kennung) && _karte[block.Kennung].Paket == paket
                        && !_offenKennungen.Contains(block.Kennung))
                        await BlockAblegenAsync(block.Kennung, inhalt.AsSpan((int)block.Position, block.Laenge).ToArray(), abbruch);
            }
            // The new package is flushed first, which repoints _karte, and only then are the old
            // packages deleted.
            await PaketAbschliessenAsync(abbruch);
            foreach (var paket in neuPacken)
                await PaketLoeschenAsync(paket, abbruch);
        }

        // Pakete ohne Index stammen aus abgebrochenen Läufen.
        foreach (var eintrag in await _ziel.AuflistenAsync(DatenOrdner, abbruch))
            if (eintrag.Name.EndsWith(".fbp") && !_pakete.ContainsKey(eintrag.Name)
                && !await _ziel.ExistiertAsync(
                    eintrag.Name[..^4] + ".fbi", abbruch))
                await _ziel.LoeschenAsync(eintrag.Name, abbruch);

        return warnungen;
    }

    private async Task PaketLoeschenAsync(string paket, CancellationToken abbruch)
    {
        // Index before package: if the run stops in between, the leftover package has no index and
        // a later cleanup removes it.
        await MetaLoeschenAsync(paket[..^4] + ".fbi", abbruch);
        await _ziel.LoeschenAsync(paket, abbruch);
        // Only mappings that still point to this package are removed, so blocks moved by repacking
        // stay mapped.
        foreach (var block in _pakete[paket].Bloecke)
            if (_karte.TryGetValue(block.Kennung, out var ort) && ort.Paket == paket)
                _karte.Remove(block.Kennung);
        _pakete.Remove(paket);
    }

    // ------------------------------------------------------------ Wiederherstellung

    /// <summary>
    /// Jede Quelle unter ihrem Ordnernamen; bei gleichen Namen mit Nummer.
    /// </summary>
    public static IReadOnlyList<string> Wurzelnamen(IReadOnlyList<string> quellen)
    {
        var namen = new List<string>();
        foreach (var q in quellen)
        {
            // "C:\Daten\" yields "Daten". A drive root like "C:\" yields "C", and a root with no
            // usable name falls back to "Quelle".
            var basis = Path.GetFileName(q.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(basis)) basis = q.TrimEnd(':', '\\', '/').Replace(":", "");
            if (string.IsNullOrEmpty(basis)) basis = "Quelle";
            var name = basis;
            // Case-insensitive: a second "Daten" becomes "Daten (2)", a third "Daten (3)".
            for (var i = 2; namen.Contains(name, StringComparer.OrdinalIgnoreCase); i++)
                name = $"{basis} ({i})";
            namen.Add(name);
        }
        return namen;
    }

    /// <summary>Einfache Wiederherstellung: alles aus einer gewählten Teilmenge.</summary>
    public Task<ZurueckBericht> ZurueckholenAsync(
        SicherungsVersion version, string zielOrdner, Func<DateiEintrag, bool>? auswahl,
        IProgress<KernFortschritt>? fortschritt, CancellationToken abbruch = default)
    {
        // This overload always replaces existing files that differ.
        var optionen = new ZurueckOptionen { ZielOrdner = zielOrdner, Vorhandene = Vorhandene.Ersetzen };
        if (auswahl is not null)
        {
            // The predicate runs once per file and becomes a set of (Quelle, Pfad). Folders match
            // it only when their path equals a chosen file's path, so otherwise they arise only as
            // parents of restored files.
            var gewaehlt = version.Dateien.Where(auswahl).Select(d => (d.Quelle, d.Pfad)).ToHashSet();
            optionen.Auswahl = (q, p) => gewaehlt.Contains((q, p));
        }
        return ZurueckholenAsync(version, optionen, fortschritt, abbruch);
    }

    public async Task<ZurueckBericht> ZurueckholenAsync(
        SicherungsVersion version, ZurueckOptionen optionen,
        IProgress<KernFortschritt>? fortschritt, CancellationToken abbruch = default)
    {
        var fehler = new List<string>();

        // Example: ZielOrdner "D:\R", root name "Daten", pfad "a/b.txt" gives D:\R\Daten\a\b.txt.
        // Without ZielOrdner the original source path is used.
        string Ziel(int q, string pfad, IReadOnlyList<string> wurzeln)
        {
            // Ohne Ziel: am Original; mit Ziel: je Quelle unter ihrem Namen.
            var basis = optionen.ZielOrdner is null ? version.Quellen[q] : Path.Combine(optionen.ZielOrdner, wurzeln[q]);
            return pfad.Length == 0 ? basis : Path.Combine(basis, pfad.Replace('/', Path.DirectorySeparatorChar));
        }

        var wurzeln = Wurzelnamen(version.Quellen);

        // Ordner zuerst, damit auch leere Ordner entstehen.
        foreach (var ordner in version.Ordner.Where(o => optionen.Auswahl?.Invoke(o.Quelle, o.Pfad) ?? true))
            try { Directory.CreateDirectory(Ziel(ordner.Quelle, ordner.Pfad, wurzeln)); }
            catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
            { fehler.Add($"{Ziel(ordner.Quelle, ordner.Pfad, wurzeln)}: {ausnahme.Message}"); }

        // A null Auswahl selects every file.
        var dateien = version.Dateien
                        .Where(d => optionen.Auswahl?.Invoke(d.Quelle, d.Pfad) ?? true).ToList();
        var gesamt = dateien.Sum(d => d.Groesse);
        long bytes = 0, fertig = 0, uebersprungen = 0;
        var takt = Stopwatch.StartNew();

        foreach (var datei in dateien)
        {
            abbruch.ThrowIfCancellationRequested();
            var ziel = Ziel(datei.Quelle, datei.Pfad, wurzeln);
            if (takt.ElapsedMilliseconds > 200)
            {
                fortschritt?.Report(new KernFortschritt(Phase.Zurueckholen, fertig + uebersprungen, dateien.Count, bytes, gesamt, ziel));
                takt.Restart();
            }
            // Counted before the skip checks, so skipped files still add to the progress bytes.
            bytes += datei.Groesse;

            if (File.Exists(ziel))
            {
                var vorhanden = new FileInfo(ziel);
                // A file with matching size and modification ticks is skipped in every Vorhandene
                // mode.
                if (vorhanden.Length == datei.Groesse && vorhanden.LastWriteTimeUtc.Ticks == datei.Geaendert)
                { uebersprungen++; continue; }
                if (optionen.Vorhandene == Vorhandene.Ueberspringen) { uebersprungen++; continue; }
                // OptionmitAnhang keeps the existing file and writes beside it under a free name.
                if (optionen.Vorhandene == Vorhandene.OptionmitAnhang)
                    ziel = FreierName(ziel, optionen.Zusatz);
            }

            // The temporary file sits next to the target, so an existing file is replaced only
            // after every block has been written and verified.
            var temp = ziel + ".filebunker-tmp";
            try
            {
                // The parent is created even when the folder step failed or the folder was not
                // selected.
                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                await using var strom = new FileStream(temp, FileMode.Create, FileAccess.Write,
                                                       FileShare.None, 1 << 20, FileOptions.Asynchronous);
                foreach (var kennung in datei.Bloecke)
                {
                    if (!_karte.TryGetValue(kennung, out var ort))
                        throw new BeschaedigtException("Ein Block fehlt im Archiv.");
                    // Only this block's byte range is fetched, not the whole package.
                    var block = await _ziel.LesenTeilAsync(ort.Paket, ort.Position, ort.Laenge, abbruch);
                    var entschluesselt = Verschluesselung.Auspacken(_schluessel.Daten, block);
                    // A decrypted block whose Kennung differs fails the file as damaged.
                    if (_schluessel.BlockKennung(entschluesselt) != kennung)
                        throw new BeschaedigtException("Ein Block passt nicht zu seiner Kennung.");
                    await strom.WriteAsync(entschluesselt, abbruch);
                }
                // The stream must be closed before the move. The later disposal by await using
                // then does nothing further.
                await strom.DisposeAsync();

                File.Move(temp, ziel, true);
                // Änderungszeit übernehmen, sonst gilt die Datei beim Vergleich als geändert.
                File.SetLastWriteTimeUtc(ziel, new DateTime(datei.Geaendert, DateTimeKind.Utc));
                fertig++;
            }
            catch (OperationCanceledException) { try { File.Delete(temp); } catch { } throw; }
            catch (Exception ausnahme)
            {
                // Any other failure affects only this file; the loop continues with the next one.
                fehler.Add($"{ziel}: {ausnahme.Message}");
                try { File.Delete(temp); } catch { }
            }
        }

        fortschritt?.Report(new KernFortschritt(Phase.Fertig, fertig + uebersprungen, dateien.Count, gesamt, gesamt, ""));
        return new ZurueckBericht(fertig, bytes, fehler, uebersprungen);
    }

    private static string FreierName(string pfad, string zusatz)
    {
        var ordner = Path.GetDirectoryName(pfad)!;
        var basis = Path.GetFileNameWithoutExtension(pfad);
        var endung = Path.GetExtension(pfad);
        // "a.txt" with Zusatz "alt" becomes "a (alt).txt"; if taken, "a (alt 2).txt", then "a (alt
        // 3).txt".
        var ziel = Path.Combine(ordner, $"{basis} ({zusatz}){endung}");
        for (var i = 2; File.Exists(ziel); i++)
            ziel = Path.Combine(ordner, $"{basis} ({zusatz} {i}){endung}");
        return ziel;
    }

    /// <summary>
    /// Four bytes written at the start of each package, ahead of the first block.
    /// </summary>
    private static readonly byte[] PaketKennzeichen = "FBP1"u8.ToArray();

    private record BlockOrt(string Paket, long Position, int Laenge);
}
