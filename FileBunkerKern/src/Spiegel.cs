using System.Globalization;

namespace FileBunker.Kern;

/// <summary>
/// Spiegelt einen Ordner so in einen anderen, dass der Zielordner danach mit dem Quellordner
/// übereinstimmt. Nur neue oder geänderte Dateien werden kopiert.
/// </summary>
public static class Spiegel
{
    /// <summary>
    /// Was im Ziel liegt, aber in der Quelle nicht mehr vorhanden ist, wird je nach
    /// <see cref="SpiegelOptionen"/> in den Papierkorb des Zielordners verschoben, sofort gelöscht
    /// oder stehen gelassen.
    /// </summary>
    public static Task<SpiegelBericht> SpiegelnAsync(
        string quelle, string ziel, SpiegelOptionen optionen, IProgress<KernFortschritt>? fortschritt, CancellationToken abbruch)
        => Task.Run(() => Spiegeln(quelle, ziel, optionen, fortschritt, abbruch));

    private const string TempEndung = ".fbsync~";

    /// <summary>
    /// Papierkorb des Zielordners. Er liegt direkt im Zielordner und wird beim Einlesen des Ziels übergangen.
    /// </summary>
    public const string PapierkorbName = "_FileBunker_Papierkorb";

    /// <summary>
    /// Tolerance for file systems that store write times coarsely, e.g. two-second resolution.
    /// </summary>
    private static readonly TimeSpan Spielraum = TimeSpan.FromSeconds(2);
    private static readonly StringComparer Vergleich = StringComparer.OrdinalIgnoreCase;

    private sealed record Datei(long Laenge, DateTime Geaendert);

    /// <summary>Alles, was in einem Ordner liegt, die Ausnahmen abgezogen.</summary>
    private sealed class Bestand
    {
        public Dictionary<string, Datei> Dateien { get; } = new(Vergleich);
        public HashSet<string> Ordner { get; } = new(Vergleich);
        public List<string> NichtLesbar { get; } = [];

        /// <summary>Ob <paramref name="relativ"/> in einem Ordner liegt, der nicht eingelesen werden konnte.</summary>
        public bool Unlesbar(string relativ) => NichtLesbar.Any(
            n => n.Length == 0 || relativ.Equals(n, StringComparison.OrdinalIgnoreCase)
                || relativ.StartsWith(n + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Liest Quelle und Ziel ein, legt fehlende Ordner an, kopiert abweichende Dateien, räumt entfernte
    /// Einträge ab und leert zum Schluss den Papierkorb nach der eingestellten Aufbewahrung.
    /// </summary>
    private static SpiegelBericht Spiegeln(string quelle, string ziel, SpiegelOptionen optionen,
        IProgress<KernFortschritt>? fortschritt, CancellationToken abbruch)
    {
        if (!Directory.Exists(quelle)) throw new QuelleFehltException(quelle);
        quelle = Path.GetFullPath(quelle);
        ziel = Path.GetFullPath(ziel);

        var warnungen = new List<string>();
        var hinweise = new List<string>();

        fortschritt?.Report(new KernFortschritt(Phase.Vorbereiten, 0, 0, 0, 0, ""));

        var a = new Bestand();
        Einlesen(quelle, "", a, optionen.Ausnahmen, warnungen, istZiel: false, abbruch);
        Directory.CreateDirectory(ziel);
        var b = new Bestand();
        Einlesen(ziel, "", b, optionen.Ausnahmen, warnungen, istZiel: true, abbruch);

        // Absicherung gegen einen leeren Quellordner: kommt aus der Quelle gar nichts, darf das Ziel
        // nicht in einem Rutsch leer gefegt werden.
        var loeschen = optionen.Loeschen;
        // Only the source file count matters: a source holding only empty folders also triggers
        // this and nothing at all is copied, created or removed, and the recycle folder is not
        // purged either.
        if (a.Dateien.Count == 0 && b.Dateien.Count > 0 && loeschen != SpiegelLoeschen.Nie)
        {
            hinweise.Add($"Der Ordner {quelle} ist leer. Zur Sicherheit wurde in {ziel} nichts entfernt.");
            return new SpiegelBericht(0, 0, 0, 0, 0, 0, 0, warnungen, hinweise);
        }

        long neu = 0, geaendert = 0, unveraendert = 0, kopiert = 0, entfernt = 0, papierkorb = 0;
        long insgesamt = a.Dateien.Values.Sum(d => d.Laenge);
        // A source file is pending when the target lacks it, the length differs, or the write
        // times differ by more than the two-second tolerance; only these are copied and counted
        // for progress.
        var ausstehend = a.Dateien.Where(p => !Gleich(p.Value, b.Dateien.GetValueOrDefault(p.Key))).ToList();
        long ausstehendBytes = ausstehend.Sum(p => p.Value.Laenge);
        var heute = optionen.Jetzt();

        // Entfernen eines Eintrags im Ziel: in den Datumsordner des Papierkorbs verschieben oder löschen.
        bool Entfernen(string relativ, bool istOrdner)
        {
            var pfad = Path.Combine(ziel, relativ);
            if (istOrdner ? !Directory.Exists(pfad) : !File.Exists(pfad)) return true;
            try
            {
                if (loeschen == SpiegelLoeschen.Papierkorb)
                {
                    // relativ unverändert unter dem Datumsordner: der Pfad im Papierkorb zeigt die Lage im Ziel
                    var imKorb = Path.Combine(ziel, PapierkorbName, heute.ToString("yyyy-MM-dd"), relativ);
                    imKorb = FreierName(imKorb);
                    Directory.CreateDirectory(Path.GetDirectoryName(imKorb)!);
                    if (istOrdner) Directory.Move(pfad, imKorb);
                    else { Beschreibbar(pfad); File.Move(pfad, imKorb); }
                    papierkorb++;
                }
                else if (istOrdner)
                {
                    // Schreibgeschützte Dateien ließen das rekursive Löschen scheitern.
                    foreach (var datei in Directory.EnumerateFiles(pfad, "*", SearchOption.AllDirectories))
                        Beschreibbar(datei);
                    Directory.Delete(pfad, true);
                }
                else { Beschreibbar(pfad); File.Delete(pfad); }
                entfernt++;
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                warnungen.Add($"{pfad}: {e.Message}");
                return false;
            }
        }

        // Ordner vor den Dateien, jeweils von oben nach unten.
        foreach (var relativ in a.Ordner.OrderBy(x => x.Length))
        {
            abbruch.ThrowIfCancellationRequested();
            var inB = Path.Combine(ziel, relativ);
            if (File.Exists(inB))
            {
                if (loeschen == SpiegelLoeschen.Nie || !Entfernen(relativ, istOrdner: false))
                {
                    warnungen.Add($"{inB}: In B liegt eine Datei mit dem Namen dieses Ordners.");
                    continue;
                }
                b.Dateien.Remove(relativ);
            }
            try { Directory.CreateDirectory(inB); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { warnungen.Add($"{inB}: {e.Message}"); }
        }

        long bisher = 0, bytesBisher = 0;
        foreach (var (relativ, quell) in ausstehend)
        {
            abbruch.ThrowIfCancellationRequested();
            fortschritt?.Report(new KernFortschritt(Phase.Dateien, bisher, ausstehend.Count, bytesBisher, ausstehendBytes, relativ));

            var pfad = Path.Combine(quelle, relativ);
            var zielPfad = Path.Combine(ziel, relativ);
            // Copying goes to a temporary sibling first and is then moved over the target, so an
            // interrupted copy never leaves a half-written file under the real name; leftovers are
            // deleted the next time the target is read.
            var tempPfad = zielPfad + TempEndung;
            try
            {
                // A folder standing where a file belongs is removed whole, into the recycle folder
                // or deleted, before the file can take its place.
                if (Directory.Exists(zielPfad))
                {
                    if (loeschen == SpiegelLoeschen.Nie || !Entfernen(relativ, istOrdner: true))
                    {
                        warnungen.Add($"{zielPfad}: In B liegt ein Ordner mit dem Namen dieser Datei.");
                        continue;
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(zielPfad)!);

                File.Copy(pfad, tempPfad, overwrite: true);
                // The write time is set on the copy before the move so the next run compares equal
                // within the tolerance and skips this file.
                File.SetLastWriteTimeUtc(tempPfad, quell.Geaendert);
                // File.Move with overwrite can fail on a read-only target, so the attribute is
                // cleared first.
                if (File.Exists(zielPfad)) Beschreibbar(zielPfad);
                File.Move(tempPfad, zielPfad, overwrite: true);

                if (b.Dateien.ContainsKey(relativ)) geaendert++; else neu++;
                kopiert += quell.Laenge;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                warnungen.Add($"{pfad}: {e.Message}");
                try { File.Delete(tempPfad); } catch { }
            }

            bisher++;
            bytesBisher += quell.Laenge;
        }
        // Counts pending files that failed as well, since it is derived only from the pending
        // list.
        unveraendert = a.Dateien.Count - ausstehend.Count;

        if (loeschen != SpiegelLoeschen.Nie)
        {
            // Erst Dateien, dann leere Ordner von unten nach oben. Was unter einem in der Quelle
            // nicht lesbaren Ordner liegt, bleibt im Ziel stehen.
            var kandidaten = b.Dateien.Keys.Where(k => !a.Dateien.ContainsKey(k) && !a.Ordner.Contains(k) && !a.Unlesbar(k)).ToList();
            int fertig = 0;
            foreach (var relativ in kandidaten)
            {
                abbruch.ThrowIfCancellationRequested();
                fortschritt?.Report(new KernFortschritt(Phase.Aufraeumen, fertig++, kandidaten.Count, 0, 0, relativ));
                Entfernen(relativ, istOrdner: false);
            }
            // Longest paths first so children are emptied before their parents; only folders that
            // are already empty are deleted, so anything that failed to move keeps its parents.
            foreach (var relativ in b.Ordner.Where(k => !a.Ordner.Contains(k) && !a.Dateien.ContainsKey(k) && !a.Unlesbar(k))
                                            .OrderByDescending(x => x.Length))
            {
                var pfad = Path.Combine(ziel, relativ);
                try { if (Directory.Exists(pfad) && !Directory.EnumerateFileSystemEntries(pfad).Any()) Directory.Delete(pfad); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { warnungen.Add($"{pfad}: {e.Message}"); }
            }
        }

        // Der Papierkorb wächst mit jedem Lauf; alte Datumsordner werden hier geleert.
        PapierkorbLeeren(ziel, optionen.PapierkorbTage, heute, warnungen);

        fortschritt?.Report(new KernFortschritt(Phase.Fertig, ausstehend.Count, ausstehend.Count, ausstehendBytes,
            ausstehendBytes, ""));
        return new SpiegelBericht(neu, geaendert, entfernt, unveraendert, kopiert, a.Dateien.Count,
            insgesamt, warnungen, hinweise) { InPapierkorb = papierkorb };
    }

    /// <summary>
    /// Räumt im Zielordner den Papierkorb auf: Datumsordner (yyyy-MM-dd), die mindestens <paramref name="tage"/>
    /// Tage alt sind, werden gelöscht; Ordner mit anderem Namen bleiben liegen. Bei 0 oder weniger Tagen
    /// geschieht nichts. Ist der Papierkorb danach leer, wird er entfernt.
    /// </summary>
    public static void PapierkorbLeeren(string ziel, int tage, DateTime heute, List<string>? warnungen = null)
    {
        if (tage <= 0) return;
        var korb = Path.Combine(ziel, PapierkorbName);
        if (!Directory.Exists(korb)) return;
        foreach (var ordner in Directory.EnumerateDirectories(korb))
        {
            if (!DateTime.TryParseExact(Path.GetFileName(ordner), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var datum)) continue;
            // With tage = 7 and today 2024-01-10, a folder named 2024-01-03 is 7 days old and is
            // deleted; 2024-01-04 stays.
            if ((heute.Date - datum.Date).TotalDays < tage) continue;
            try
            {
                // Read-only files would make the recursive delete fail, so their attribute is
                // cleared first.
                foreach (var datei in Directory.EnumerateFiles(ordner, "*", SearchOption.AllDirectories))
                    Beschreibbar(datei);
                Directory.Delete(ordner, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { warnungen?.Add($"{ordner}: {e.Message}"); }
        }
        try { if (!Directory.EnumerateFileSystemEntries(korb).Any()) Directory.Delete(korb); }
        catch { }
    }

    private static bool Gleich(Datei a, Datei? b) => b != null && a.Laenge == b.Laenge
        && (a.Geaendert - b.Geaendert).Duration() <= Spielraum;

    /// <summary>
    /// Liest einen Ordner rekursiv in den Bestand ein. Mit <paramref name="istZiel"/> wird der Papierkorb
    /// im Wurzelordner übergangen und Reste abgebrochener Kopien werden gelöscht.
    /// </summary>
    private static void Einlesen(string wurzel, string relativ, Bestand bestand, Ausnahmen ausnahmen,
        List<string> warnungen, bool istZiel, CancellationToken abbruch)
    {
        abbruch.ThrowIfCancellationRequested();
        var ordner = relativ.Length == 0 ? wurzel : Path.Combine(wurzel, relativ);
        IEnumerable<FileSystemInfo> eintraege;
        try { eintraege = new DirectoryInfo(ordner).EnumerateFileSystemInfos().ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Ein in der Quelle unlesbarer Ordner bleibt im Ziel ganz stehen (Bestand.Unlesbar)
            if (!istZiel) warnungen.Add($"{ordner}: {e.Message}");
            bestand.NichtLesbar.Add(relativ);
            return;
        }

        foreach (var e in eintraege)
        {
            var name = relativ.Length == 0 ? e.Name : Path.Combine(relativ, e.Name);
            // The recycle folder is skipped only at the top level, so it is never mirrored over or
            // cleaned up as a removed entry.
            if (istZiel && relativ.Length == 0 && e.Name.Equals(PapierkorbName, StringComparison.OrdinalIgnoreCase)) continue;
            if (istZiel && e.Name.EndsWith(TempEndung, StringComparison.OrdinalIgnoreCase))
            {
                // Rest eines abgebrochenen Laufs, nie ein regulärer Datensatz
                try { File.Delete(e.FullName); } catch { }
                continue;
            }
            // Exclusions are matched with forward slashes regardless of the platform separator.
            if (ausnahmen.Ausgeschlossen(name.Replace('\\', '/'), e.Name)) continue;
            if (e is DirectoryInfo d)
            {
                // Junctions und Symlinks werden übersprungen
                if (d.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                bestand.Ordner.Add(name);
                Einlesen(wurzel, name, bestand, ausnahmen, warnungen, istZiel, abbruch);
            }
            else if (e is FileInfo f)
                bestand.Dateien[name] = new Datei(f.Length, f.LastWriteTimeUtc);
        }
    }

    /// <summary>
    /// Der freie Ersatzname: hängt an den Namen vor der Endung " (2)", " (3)", … an, bis weder eine Datei
    /// noch ein Ordner dieses Namens existiert.
    /// </summary>
    private static string FreierName(string pfad)
    {
        if (!File.Exists(pfad) && !Directory.Exists(pfad)) return pfad;
        var verzeichnis = Path.GetDirectoryName(pfad)!;
        var stamm = Path.GetFileNameWithoutExtension(pfad);
        var endung = Path.GetExtension(pfad);
        for (int nummer = 2; ; nummer++)
        {
            var kandidat = Path.Combine(verzeichnis, $"{stamm} ({nummer}){endung}");
            if (!File.Exists(kandidat) && !Directory.Exists(kandidat)) return kandidat;
        }
    }

    /// <summary>Hebt den Schreibschutz einer Datei auf, damit sie überschrieben oder gelöscht werden kann.</summary>
    private static void Beschreibbar(string pfad)
    {
        try
        {
            var attr = File.GetAttributes(pfad);
            if (attr.HasFlag(FileAttributes.ReadOnly))
                File.SetAttributes(pfad, attr & ~FileAttributes.ReadOnly);
        }
        catch { }
    }
}
