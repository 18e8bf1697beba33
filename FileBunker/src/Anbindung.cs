using FileBunker.Jobs;
using FileBunker.Kern;

namespace FileBunker;

/// <summary>Brücke zwischen Oberfläche und Kern: Archiv öffnen, sichern, spiegeln und die Ergebnisse
/// als verständliche Meldungen zurückgeben.</summary>
public static class Anbindung
{
    /// <summary>Öffnet das Archiv eines Jobs — mit seinem Passwort und seinem Cache-Ordner.
    /// Ohne <paramref name="anlegen"/> wird das Ziel vorher nachgesucht, falls es gewandert ist.</summary>
    public static Task<Archiv> OeffnenAsync(BackupJob job, JobSpeicher speicher, bool anlegen,
        CancellationToken abbruch)
    {
        // Creating a new archive skips the search, since the target is then taken as given.
        if (!anlegen) ZielSuche.Nachfuehren(job);
        return Archiv.OeffnenAsync(new LokalesZiel(job.Ziel), Passwortschutz.Lesen(job.PasswortGeschuetzt),
            speicher.CacheOrdner(job), anlegen, abbruch);
    }

    /// <summary>„Jetzt sichern“ — öffnet das Archiv des Jobs (anlegen falls noch keins da ist) und legt
    /// seinen Inhalt dazu. Fortschritt kommt umgerechnet rein; Abbruch bleibt Abbruch, alle anderen
    /// Fehler kommen als verständliches Ergebnis zurück statt als Absturz.</summary>
    public static async Task<BackupErgebnis> BackupAsync(BackupJob job, JobSpeicher speicher,
        IProgress<Fortschritt>? fortschritt, CancellationToken abbruch)
    {
        // Progress<T> posts each report to the context captured here, so this must be created on
        // the caller's thread, before Task.Run, for the UI to receive progress safely.
        var melder = fortschritt is null ? null : new Progress<KernFortschritt>(f => fortschritt.Report(Umrechnen(f)));
        try
        {
            // Ist das Ziel ein Wechseldatenträger mit wechselndem Buchstaben, wird es gefunden.
            if (!ZielSuche.Nachfuehren(job) || !ZielSuche.LaufwerkDa(job.Ziel))
                return Fehler(Sprache.T("fehler_ziel_weg"));

            // CancellationToken.None keeps the task itself from being cancelled before it starts;
            // cancellation reaches the core through abbruch and surfaces as
            // OperationCanceledException, which the catch below turns into an Abgebrochen result.
            return await Task.Run(async () =>
            {
                Directory.CreateDirectory(job.Ziel);
                var archiv = await OeffnenAsync(job, speicher, anlegen: true, abbruch);

                // Ist die Schattenkopie (Volume Shadow Copy) eingerichtet, werden gesperrte Dateien
                // über eine Kopie des Datenträgers gelesen.
                var schatten = SchattenkopieMoeglich() ? new Schattenkopie.Sitzung() : null;
                try
                {
                    var optionen = new SicherungsOptionen
                    {
                        Aufbewahrung = job.Regel(),
                        Ausnahmen = new Ausnahmen(job.Ausnahmen),
                        GesperrteOeffnen = schatten is null ? null : schatten.OeffnenAsync,
                    };
                    var bericht = await archiv.SichernAsync(job.Quellen, optionen, melder, abbruch);
                    // Only reached after a successful SichernAsync, so a cancelled or failed run
                    // does not record the target's current location.
                    ZielSuche.Merken(job);

                    var warnungen = bericht.Warnungen.ToList();
                    // Shadow copy problems count as warnings, so they alone can move the status
                    // from Ok to Warnung.
                    if (schatten is not null) warnungen.AddRange(schatten.Probleme);
                    var status = bericht.Fehler.Count > 0 ? JobStatus.Fehler
                         : warnungen.Count > 0 ? JobStatus.Warnung : JobStatus.Ok;
                    var meldung = status switch
                    {
                        JobStatus.Ok => Sprache.T("ergebnis_ok", bericht.Dateien, Groesse(bericht.Bytes)),
                        JobStatus.Warnung => Sprache.T("ergebnis_warnung", warnungen.Count),
                        _ => bericht.Fehler[0],
                    };
                    // The shadow copy note is appended to the Ok or Warnung text only; an error
                    // message stays as the core's first error.
                    if (bericht.AusSchattenkopie > 0 && status != JobStatus.Fehler)
                        meldung += Sprache.T("ergebnis_schatten", bericht.AusSchattenkopie);

                    // Ohne Schattenkopie bleiben gesperrte Dateien als Warnung stehen — darunter der
                    // Hinweis, dass sie sich einrichten lässt.
                    if (schatten is null && Schattenkopie.Einrichtung.Moeglich
                        && warnungen.Any(IstGesperrtMeldung))
                        warnungen.Add(Sprache.T("schatten_tipp"));

                    return new BackupErgebnis(status, meldung, bericht.Dateien, bericht.Bytes, warnungen,
                        bericht.Fehler, bericht.NeueBytes);
                }
                finally
                {
                    // Disposed in finally so the shadow copy session ends on success, error and
                    // cancellation alike.
                    if (schatten is not null) await schatten.DisposeAsync();
                }
            }, CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            return new BackupErgebnis(JobStatus.Abgebrochen, Sprache.T("ergebnis_abgebrochen"), 0, 0,
                Array.Empty<string>(), Array.Empty<string>());
        }
        catch (FalschesPasswortException)
        {
            return Fehler(Sprache.T("fehler_passwort_falsch"));
        }
        catch (QuelleFehltException ex)
        {
            return Fehler(Sprache.T("fehler_quelle_fehlt", ex.Quelle));
        }
        catch (Exception ex)
        {
            // Some core failures under cancellation arrive as other exception types; once
            // cancellation was requested they count as an abort, not as an error.
            if (abbruch.IsCancellationRequested)
                return new BackupErgebnis(JobStatus.Abgebrochen, Sprache.T("ergebnis_abgebrochen"), 0, 0,
                    Array.Empty<string>(), Array.Empty<string>());
            // The summary message stays short; the full exception text goes into the error list as
            // details.
            return Fehler(ex.Message, ex.ToString());
        }
    }

    // === Spiegeln — der zweite Job, hinter derselben Brücke wie das Archiv ===================

    /// <summary>Ist das Ziel eines Spiegel-Jobs da? Ein Buchstabe genügt hier nicht — eine fremde Platte
    /// mit demselben Buchstaben würde sonst als Ziel durchgehen.</summary>
    public static bool SyncZielDa(string ziel)
    {
        // A UNC path has no drive letter to check; its root, e.g. \\server\share, must exist
        // instead.
        if (ziel.StartsWith(@"\\"))
        {
            var wurzel = Path.GetPathRoot(ziel);
            return !string.IsNullOrEmpty(wurzel) && Directory.Exists(wurzel);
        }
        return ZielSuche.LaufwerkDa(ziel);
    }

    /// <summary>„Jetzt sichern“ für einen Spiegel-Job — gleicht das Ziel an die Quelle an. Fortschritt
    /// kommt umgerechnet rein; Abbruch bleibt Abbruch, alles andere wird ein verständliches Ergebnis.</summary>
    public static async Task<BackupErgebnis> SyncAsync(BackupJob job,
        IProgress<Fortschritt>? fortschritt, CancellationToken abbruch)
    {
        var melder = fortschritt is null ? null : new Progress<KernFortschritt>(f => fortschritt.Report(Umrechnen(f, sync: true)));
        try
        {
            // Only the first source is mirrored; an empty list is reported as an error rather than
            // indexing past the end.
            if (job.Quellen.Count == 0) return Fehler(Sprache.T("fehler_sync_quelle"));
            if (!SyncZielDa(job.Ziel)) return Fehler(Sprache.T("fehler_sync_ziel_weg"));

            var optionen = new SpiegelOptionen
            {
                Ausnahmen = new Ausnahmen(job.Ausnahmen),
                Loeschen = job.SyncLoeschen,
                PapierkorbTage = job.PapierkorbTage,
            };
            var bericht = await Spiegel.SpiegelnAsync(job.Quellen[0], job.Ziel, optionen, melder, abbruch);

            var status = bericht.Fehler.Count > 0 ? JobStatus.Fehler
                         : bericht.Warnungen.Count > 0 ? JobStatus.Warnung : JobStatus.Ok;
            var zahlen = SyncZusammenfassung(bericht);
            var meldung = status switch
            {
                JobStatus.Ok => zahlen,
                JobStatus.Warnung => Sprache.T("ergebnis_warnung", bericht.Warnungen.Count) + " · " + zahlen,
                _ => bericht.Fehler[0],
            };
            // Files counted as copied are new plus changed; copied bytes serve both as total and
            // as new bytes.
            return new BackupErgebnis(status, meldung,
                bericht.Neu + bericht.Geaendert, bericht.KopierteBytes, bericht.Warnungen, bericht.Fehler,
                bericht.KopierteBytes);
        }
        catch (OperationCanceledException)
        {
            return new BackupErgebnis(JobStatus.Abgebrochen, Sprache.T("ergebnis_abgebrochen"), 0, 0,
                Array.Empty<string>(), Array.Empty<string>());
        }
        catch (QuelleFehltException ex)
        {
            return Fehler(Sprache.T("fehler_quelle_fehlt", ex.Quelle));
        }
        catch (Exception ex)
        {
            if (abbruch.IsCancellationRequested)
                return new BackupErgebnis(JobStatus.Abgebrochen, Sprache.T("ergebnis_abgebrochen"), 0, 0,
                    Array.Empty<string>(), Array.Empty<string>());
            return Fehler(ex.Message, ex.ToString());
        }
    }

    /// <summary>Neue, geänderte, in den Papierkorb gelegte und entfernte Dateien, durch Kommas getrennt —
    /// leere Posten fallen weg, ganz am Ende stehen die Daten, die kopiert wurden.</summary>
    public static string SyncZusammenfassung(SpiegelBericht r)
    {
        // Nichts zu tun — die Anzahl der Dateien genügt.
        if (r.Neu + r.Geaendert + r.Entfernt == 0)
            return Sprache.T("sync_ergebnis_gleich", r.Dateien);

        var teile = new List<string>();
        if (r.Neu > 0) teile.Add(Sprache.T("sync_teil_neu", r.Neu));
        if (r.Geaendert > 0) teile.Add(Sprache.T("sync_teil_geaendert", r.Geaendert));
        if (r.InPapierkorb > 0) teile.Add(Sprache.T("sync_teil_papierkorb", r.InPapierkorb));
        // Entfernt includes the files moved to the recycle bin, so only the difference counts as
        // finally removed; e.g. 5 removed with 2 in the bin shows 2 in the bin and 3 removed.
        if (r.Entfernt - r.InPapierkorb > 0) teile.Add(Sprache.T("sync_teil_entfernt", r.Entfernt - r.InPapierkorb));

        var uebrig = string.Join(", ", teile);
        // The copied amount is appended without a separator, so the translated text must carry its
        // own leading punctuation.
        return r.KopierteBytes <= 0 ? uebrig : uebrig + Sprache.T("sync_teil_kopiert", Groesse(r.KopierteBytes));
    }

    /// <summary>Liegt im Text eine Datei, die gerade von einem anderen Programm benutzt wird?</summary>
    private static bool IstGesperrtMeldung(string w) =>
        // Deutsch und Englisch — fragt das Betriebssystem auf Englisch, steht in der Meldung schlicht
        // „being used by another process“.
        w.Contains("being used by another process", StringComparison.OrdinalIgnoreCase)
        || w.Contains("von einem anderen Prozess verwendet", StringComparison.OrdinalIgnoreCase);

    /// <summary>Verständlicher Text zu einem Fehler — bekannte Fehlerarten bekommen eine eigene Meldung,
    /// alle anderen ihre eigene Nachricht.</summary>
    public static string FehlerText(Exception e) => e switch
    {
        FalschesPasswortException => Sprache.T("fehler_passwort_falsch"),
        KeinArchivException => Sprache.T("fehler_kein_archiv"),
        DirectoryNotFoundException or DriveNotFoundException => Sprache.T("fehler_ziel_weg"),
        BeschaedigtException b => Sprache.T("fehler_beschaedigt", b.Message),
        _ => e.Message,
    };

    /// <summary>
    /// Without details the error list holds the message itself, so it is never empty for an error
    /// result.
    /// </summary>
    private static BackupErgebnis Fehler(string meldung, string? details = null) =>
        new(JobStatus.Fehler, meldung, 0, 0, Array.Empty<string>(), new[] { details ?? meldung }, NeueBytes: 0);

    private static Fortschritt Umrechnen(KernFortschritt f, bool sync = false) =>
        new(sync ? SyncPhaseText(f.Phase) : PhaseText(f.Phase), f.Anteil, f.Dateien, f.Bytes, f.Datei);

    // Beim Spiegeln heißt die Dateiphase für den Anwender „Kopieren“, das Aufräumen „Entfernen“.
    private static string SyncPhaseText(Phase phase) => phase switch
    {
        Phase.Dateien => Sprache.T("phase_kopieren"),
        Phase.Aufraeumen => Sprache.T("phase_entfernen"),
        _ => PhaseText(phase),
    };

    /// <summary>Größe in Bytes, lesbar: unter 1024 ganze Bytes, sonst in Schritten von 1024 mit einer
    /// Nachkommastelle.</summary>
    public static string Groesse(long bytes)
    {
        // TB is the last unit; larger values stay in TB with a value above 1024.
        string[] einheiten = ["B", "KB", "MB", "GB", "TB"];
        double wert = bytes;
        var i = 0;
        // Example: 1536 bytes becomes 1.5 KB; 1023 stays "1023 B". Negative values never enter the
        // loop and print as bytes.
        while (wert >= 1024 && i < einheiten.Length - 1)
        {
            wert /= 1024;
            i++;
        }
        // Below 1024 the original long is printed, so no ".0" appears on plain bytes.
        return i == 0 ? $"{bytes} B" : $"{wert:0.0} {einheiten[i]}";
    }

    private static string PhaseText(Phase phase) => phase switch
    {
        Phase.Dateien => Sprache.T("phase_dateien"),
        Phase.Pruefen => Sprache.T("phase_pruefen"),
        Phase.Aufraeumen => Sprache.T("phase_aufraeumen"),
        Phase.Fertig => Sprache.T("phase_fertig"),
        _ => Sprache.T("phase_vorbereiten"),
    };

    /// <summary>Darf beim Sichern eine Schattenkopie benutzt werden? Standard: wenn sie eingerichtet ist.</summary>
    public static Func<bool> SchattenkopieMoeglich { get; set; } = () => Schattenkopie.Einrichtung.IstEingerichtet;
}
