/*
 * Lists the stored backup and mirror jobs, runs at most one of them at a time, shows its progress
 * and result on a card, and records every finished run in the history. Manual buttons and the
 * timer-driven scheduler both start runs through Ausfuehren, which refuses to start while _laufend
 * is set. Laufen sets and clears _laufend, _abbruch and _laufText, and ListeAufbauen,
 * KnoepfeSetzen and ZustandMelden read them to redraw the rows, enable buttons and report the tray
 * text. The scheduler keeps, per job id, whether the target was present in the previous round, so
 * it can notice a newly attached drive. Closing only hides the window; Beenden sets _beenden,
 * stops the timer, awaits the current run and then calls BeendenAktion.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FileBunker.Jobs;
using FileBunker.Kern;

namespace FileBunker;

/// <summary>
/// Das Hauptfenster: die Jobs mit Zustand und Plan, die Karte des laufenden oder letzten Laufs und
/// der Planer, der fällige Jobs von selbst startet. Geschlossen wird es nur versteckt; beendet wird
/// über <see cref="Beenden"/>.
/// </summary>
public partial class HauptFenster : Window
{
    /// <summary>Abstand der Planer-Runden; für Tests verkürzbar.</summary>
    public static TimeSpan PlanerAbstand { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Passed on to MailFenster and UmzugFenster, and saved with Sichern after every change made
    /// here; after an import its Design and Sprache are read again.
    /// </summary>
    private readonly Einstellungen _einstellungen;
    /// <summary>
    /// Holds the job list, is loaded once in the constructor, and is passed along to Anbindung and
    /// Verlauf for each run, restore, check and history lookup.
    /// </summary>
    private readonly JobSpeicher _speicher = new();

    /// <summary>Der Job, der gerade läuft (höchstens einer), sein Abbruch und sein Lauf.</summary>
    private BackupJob? _laufend;
    /// <summary>
    /// Exists only while a run is in progress; Laufen creates it, and its finally block disposes it
    /// and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _abbruch;
    /// <summary>
    /// Task of the last started run; it starts as a completed task, so Beenden can await it even
    /// when no run was ever started.
    /// </summary>
    private Task _lauf = Task.CompletedTask;
    /// <summary>
    /// Short progress text for the running job's row; FortschrittZeigen compares new text against
    /// it, so the list is rebuilt only when this text changes.
    /// </summary>
    private string? _laufText;
    /// <summary>Der Job, dessen letzter Lauf Probleme hatte, für den Hinweis am Symbol.</summary>
    private string? _problem;

    private DispatcherTimer? _planer;
    /// <summary>
    /// Guards PlanerRunde against overlapping rounds: the timer keeps ticking while an awaited
    /// round is still running a job, and those ticks return at once while this is true.
    /// </summary>
    private bool _imTakt;
    /// <summary>Ob das Ziel eines Jobs in der letzten Planer-Runde da war (für „beim Einstecken“).</summary>
    private readonly Dictionary<string, bool> _zielWarDa = [];
    /// <summary>
    /// Newest version found by an update check, or null; while it is null the update button stays
    /// hidden and its text is not set.
    /// </summary>
    private VersionInfo? _update;
    /// <summary>
    /// Set only by Beenden; after that Verstecken lets the window really close and the scheduler
    /// starts no further jobs.
    /// </summary>
    private bool _beenden;

    /// <summary>Das eigentliche Beenden, gesetzt von der App.</summary>
    public Action? BeendenAktion { get; set; }

    /// <summary>Der Zustand in Worten, für den Hinweis am Symbol im Infobereich.</summary>
    public event Action<string>? ZustandGeaendert;

    public HauptFenster() : this(new Einstellungen()) { }

    public HauptFenster(Einstellungen einstellungen)
    {
        // InitializeComponent has to run first, because every named control used below is created
        // by it.
        InitializeComponent();
        _einstellungen = einstellungen;
        // The jobs are loaded before TexteSetzen runs at the end, because that call already builds
        // the list from the store.
        _speicher.Laden();

        NeuerJobKnopf.Click += async (_, _) => await NeuerJob();
        JetztKnopf.Click += async (_, _) => { if (Gewaehlt is { } job) await Ausfuehren(job, automatisch: false); };
        // Cancel only signals the token; the run ends once Anbindung reacts to it, and Laufen then
        // shows the result as usual.
        AbbrechenKnopf.Click += (_, _) => _abbruch?.Cancel();
        ZuKnopf.Click += (_, _) => Karte.IsVisible = false;
        UpdateKnopf.Click += (_, _) => { if (_update is not null) WebseiteOeffnen(_update.Url); };
        JobListe.SelectionChanged += (_, _) => KnoepfeSetzen();
        // Each MitJob handler reads the selected job when it is clicked, not when it is wired, and
        // does nothing if no row is selected.
        MitJob(BearbeitenKnopf, Bearbeiten);
        MitJob(WiederherstellenKnopf, Wiederherstellen);
        MitJob(VerlaufEintrag, VerlaufZeigen);
        MitJob(PruefenEintrag, Pruefen);
        MitJob(LoeschenEintrag, Loeschen);
        MenueEinrichten();
        // Closing is cancelled and the window only hidden unless Beenden has already set _beenden.
        Closing += (_, e) => Verstecken(e);

        // A language change redraws every text, and through TexteSetzen also the list and the tray
        // text; the direct call sets the first texts.
        Sprache.Geaendert += TexteSetzen;
        TexteSetzen();
    }

    /// <summary>
    /// Null when nothing is selected or the selected item is not a JobZeile.
    /// </summary>
    private BackupJob? Gewaehlt => (JobListe.SelectedItem as JobZeile)?.Job;

    private void TexteSetzen()
    {
        ClaimText.Text = Sprache.T("claim");
        MenueKnopf.Content = Sprache.T("menue");
        JobsTitel.Text = Sprache.T("jobs_titel_alle");
        NeuerJobKnopf.Content = Sprache.T("neuer_job");
        LeerTitel.Text = Sprache.T("keine_jobs");
        LeerText.Text = Sprache.T("keine_jobs_text");
        AbbrechenKnopf.Content = Sprache.T("abbrechen");
        if (_update is not null) UpdateKnopf.Content = Sprache.T("update_knopf", _update.Version);
        BearbeitenKnopf.Content = Sprache.T("bearbeiten");
        WiederherstellenKnopf.Content = Sprache.T("wiederherstellen");
        MehrKnopf.Content = Sprache.T("mehr") + " ▾";
        VerlaufEintrag.Header = Sprache.T("verlauf_menue");
        PruefenEintrag.Header = Sprache.T("pruefen_menue");
        LoeschenEintrag.Header = Sprache.T("loeschen");
        MenueTexteSetzen();
        ListeAufbauen();
        ZustandMelden();
    }

    /// <summary>Baut die Liste neu auf; der gewählte Job bleibt gewählt.</summary>
    private void ListeAufbauen()
    {
        // Rows are rebuilt from scratch, each loading its job's history, so the previous selection
        // is saved first and found again by comparing the job object.
        var gewaehlt = Gewaehlt;
        // Taken once so that every row is built against the same moment.
        var jetzt = DateTime.Now;
        var zeilen = _speicher.Jobs
            .Select(j => new JobZeile(j, j == _laufend ? _laufText : null, jetzt, Verlauf.Laden(_speicher, j)))
            .ToList();
        JobListe.ItemsSource = zeilen;
        // If the previous job is gone, for example after deleting it, the first row is selected;
        // with no jobs the selection becomes null.
        JobListe.SelectedItem = zeilen.FirstOrDefault(z => z.Job == gewaehlt) ?? zeilen.FirstOrDefault();
        LeerBereich.IsVisible = zeilen.Count == 0;
        KnoepfeSetzen();
    }

    private void KnoepfeSetzen()
    {
        var job = Gewaehlt;
        Aktionen.IsVisible = job is not null;
        if (job is null) return;
        JetztKnopf.Content = Sprache.T(job.IstSync ? "jetzt_spiegeln" : "jetzt_sichern");
        // Disabled while any job runs, matching the one-run rule in Ausfuehren.
        JetztKnopf.IsEnabled = _laufend is null;
        // Was den laufenden Job anfasst, wartet, bis er fertig ist.
        BearbeitenKnopf.IsEnabled = WiederherstellenKnopf.IsEnabled = PruefenEintrag.IsEnabled
            = LoeschenEintrag.IsEnabled = job != _laufend;
        // Restoring and checking are hidden for mirror jobs, so only backup jobs offer them.
        WiederherstellenKnopf.IsVisible = PruefenEintrag.IsVisible = !job.IstSync;
    }

    /// <summary>Ein Knopf oder Menüpunkt, der mit dem gewählten Job arbeitet.</summary>
    private void MitJob(Button knopf, Func<BackupJob, Task> aktion)
        => knopf.Click += async (_, _) => { if (Gewaehlt is { } job) await aktion(job); };

    private void MitJob(MenuItem eintrag, Func<BackupJob, Task> aktion)
        => eintrag.Click += async (_, _) => { if (Gewaehlt is { } job) await aktion(job); };

    private void GrafikGeladen(object? sender, RoutedEventArgs e)
        => ToolTip.SetTip((Control)sender!, Sprache.T("grafik_klick"));

    private async void GrafikGeklickt(object? sender, TappedEventArgs e)
    {
        // The chart's DataContext is its row's JobZeile, so the history opened is that row's job,
        // which need not be the selected one.
        if ((sender as Control)?.DataContext is JobZeile zeile) await VerlaufZeigen(zeile.Job);
    }

    private async Task NeuerJob()
    {
        var assistent = new JobAssistent(null, artWaehlen: true);
        // The wizard returns null when cancelled; then nothing is added.
        if (await assistent.ShowDialog<BackupJob?>(this) is not { } job) return;
        _speicher.Jobs.Add(job);
        _speicher.Sichern();
        ListeAufbauen();
        // Selected after ListeAufbauen, because the rebuild would keep the previously selected job
        // instead of the new one.
        JobListe.SelectedItem = JobListe.Items.OfType<JobZeile>().FirstOrDefault(z => z.Job == job);
        // Only when the wizard asked for it, a manual first run starts at once; it is skipped if
        // another run is active.
        if (assistent.JetztSichern) await Ausfuehren(job, automatisch: false);
    }

    private async Task Bearbeiten(BackupJob job)
    {
        var assistent = new JobAssistent(job);
        // The returned job is not used; a non-null result only confirms the dialog, after which
        // the same list is saved and the rows rebuilt.
        if (await assistent.ShowDialog<BackupJob?>(this) is null) return;
        _speicher.Sichern();
        ListeAufbauen();
        if (assistent.JetztSichern) await Ausfuehren(job, automatisch: false);
    }

    private async Task Loeschen(BackupJob job)
    {
        if (!await FrageFenster.Fragen(this, Sprache.T("loeschen_frage_titel"), Sprache.T("loeschen_frage", job.Name),
                Sprache.T("ja_loeschen")))
            return;
        _speicher.Entfernen(job);
        ListeAufbauen();
    }

    private Task Wiederherstellen(BackupJob job)
    {
        // The window opens the job's existing archive through this factory, passing its own
        // cancellation token; anlegen: false is passed on to OeffnenAsync.
        var fenster = new WiederherstellenFenster(job.Name, job.Ziel,
            async abbruch => await Anbindung.OeffnenAsync(job, _speicher, anlegen: false, abbruch))
        {
            Erledigt = eintrag => { Verlauf.Hinzufuegen(_speicher, job, eintrag); ListeAufbauen(); },
        };
        return fenster.ShowDialog(this);
    }

    private Task VerlaufZeigen(BackupJob job) => new VerlaufFenster(job, Verlauf.Laden(_speicher, job)).ShowDialog(this);

    /// <summary>
    /// Same archive opener as for restoring; the positional false is the anlegen argument.
    /// </summary>
    private Task Pruefen(BackupJob job)
        => new PruefenFenster(job.Name, job.Ziel, abbruch => Anbindung.OeffnenAsync(job, _speicher, false, abbruch)).ShowDialog(this);

    // ------------------------------------------------------------ Das Menü

    private void MenueEinrichten()
    {
        NeuerJobEintrag.Click += async (_, _) => await NeuerJob();
        BackupOeffnenEintrag.Click += async (_, _) => await BackupOeffnen();
        MailEintrag.Click += async (_, _) =>
        {
            // Mail settings are replaced and saved only when the dialog returns settings, not when
            // it is cancelled.
            if (await new MailFenster(_einstellungen.Mail).ShowDialog<MailEinstellungen?>(this) is not { } mail) return;
            _einstellungen.Mail = mail;
            _einstellungen.Sichern();
        };
        ExportEintrag.Click += async (_, _) => await Umziehen(export: true);
        ImportEintrag.Click += async (_, _) => await Umziehen(export: false);
        SchattenEintrag.Click += async (_, _) => await new SchattenkopieFenster().ShowDialog(this);
        UpdatesEintrag.Click += async (_, _) => await UpdatesSuchen();
        UpdatesAutoEintrag.Click += (_, _) =>
        {
            _einstellungen.UpdatesPruefen = !_einstellungen.UpdatesPruefen;
            _einstellungen.Sichern();
            // Refreshes the check mark from the toggled value.
            MenueTexteSetzen();
        };
        // The check mark is read back from Autostart.IstAn after setting it.
        AutostartEintrag.Click += (_, _) => { Autostart.Setzen(!Autostart.IstAn); MenueTexteSetzen(); };
        DesignEintrag.Click += (_, _) =>
        {
            // The new design is chosen from the one currently applied in Farben, not from the
            // stored value, and the menu header then offers the opposite one.
            _einstellungen.Design = Farben.IstDunkel ? "hell" : "dunkel";
            _einstellungen.Sichern();
            Farben.Anwenden(_einstellungen.Design);
            MenueTexteSetzen();
        };
        DeutschEintrag.Click += (_, _) => SpracheWaehlen("de");
        EnglischEintrag.Click += (_, _) => SpracheWaehlen("en");
        UnterstuetzenEintrag.Click += (_, _) => WebseiteOeffnen(AppInfo.UnterstuetzenUrl);
        UeberEintrag.Click += async (_, _) => await new UeberFenster().ShowDialog(this);
        BeendenEintrag.Click += async (_, _) => await Beenden();
    }

    private void MenueTexteSetzen()
    {
        NeuerJobEintrag.Header = Sprache.T("neuer_job");
        BackupOeffnenEintrag.Header = Sprache.T("backup_oeffnen_menue");
        MailEintrag.Header = Sprache.T("menue_mail");
        ExportEintrag.Header = Sprache.T("menue_export");
        ImportEintrag.Header = Sprache.T("menue_import");
        SchattenEintrag.Header = Sprache.T("menue_schatten");
        UpdatesEintrag.Header = Sprache.T("menue_updates");
        UpdatesAutoEintrag.Header = Sprache.T("menue_updates_auto");
        UpdatesAutoEintrag.IsChecked = _einstellungen.UpdatesPruefen;
        AutostartEintrag.Header = Sprache.T("menue_autostart");
        AutostartEintrag.IsVisible = Autostart.Moeglich;
        AutostartEintrag.IsChecked = Autostart.IstAn;
        DesignEintrag.Header = Sprache.T(Farben.IstDunkel ? "design_hell" : "design_dunkel");
        SpracheEintrag.Header = Sprache.T("sprache_menue");
        UnterstuetzenEintrag.Header = Sprache.T("unterstuetzen_menue");
        UeberEintrag.Header = Sprache.T("ueber_menue");
        BeendenEintrag.Header = Sprache.T("menue_beenden");
    }

    private void SpracheWaehlen(string sprache)
    {
        _einstellungen.Sprache = sprache;
        _einstellungen.Sichern();
        Sprache.Setzen(sprache);
    }

    /// <summary>Ein Backup ohne Job hier öffnen und daraus wiederherstellen (ohne Verlauf).</summary>
    private async Task BackupOeffnen()
    {
        if (await new ArchivOeffnenFenster().ShowDialog<Archiv?>(this) is not { } archiv) return;
        var ordner = archiv.Ziel.Beschreibung;
        // The name is the last folder of the target description: "D:\Backups\Foto\" is trimmed to
        // "D:\Backups\Foto", which gives "Foto".
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(ordner));
        // The archive is already open, so the opener ignores the token and returns it; no Erledigt
        // is set, so restores from here leave no history entry.
        await new WiederherstellenFenster(name, ordner, _ => Task.FromResult<Archiv?>(archiv)).ShowDialog(this);
    }

    private async Task UpdatesSuchen()
    {
        try
        {
            if (await Updates.PruefenAsync() is { } info)
            {
                // The update button is set before asking, so it stays visible even if the download
                // is declined.
                UpdateZeigen(info);
                if (await FrageFenster.Fragen(this, AppInfo.Name, Sprache.T("update_neu", info.Version, AppInfo.Version),
                        Sprache.T("update_herunterladen")))
                    WebseiteOeffnen(info.Url);
            }
            else await FrageFenster.Hinweisen(this, AppInfo.Name, Sprache.T("update_aktuell", AppInfo.Version));
        }
        catch (Exception e)
        {
            // Unlike the daily check in UpdatesPruefen, a manual check reports every failure.
            await FrageFenster.Hinweisen(this, AppInfo.Name, Sprache.T("update_fehler", e.Message));
        }
    }

    // ------------------------------------------------------------ Läufe

    /// <summary>Führt einen Job aus — ein Lauf zur Zeit — und hält das Ergebnis fest.</summary>
    private Task Ausfuehren(BackupJob job, bool automatisch)
    {
        // While another run is active this returns a completed task without running, so an
        // awaiting caller simply moves on.
        if (_laufend is not null) return Task.CompletedTask;
        // Laufen sets _laufend before its first await, so a second call right after this already
        // finds the job running.
        _lauf = Laufen(job, automatisch);
        return _lauf;
    }

    private async Task Laufen(BackupJob job, bool automatisch)
    {
        _laufend = job;
        _abbruch = new CancellationTokenSource();
        // Placeholder row and card text until the first progress report arrives.
        _laufText = Sprache.T("phase_vorbereiten");
        var start = DateTime.Now;
        var uhr = Stopwatch.StartNew();
        KarteLaeuft(job);
        ListeAufbauen();
        ZustandMelden();

        // Progress is created here on the UI thread, so its callbacks are posted back to that
        // thread.
        var fortschritt = new Progress<Fortschritt>(f => FortschrittZeigen(job, f));
        BackupErgebnis ergebnis;
        try
        {
            // If Anbindung throws, the finally block still clears the run state, and the exception
            // reaches the caller with no result, card or history written.
            ergebnis = job.IstSync
                ? await Anbindung.SyncAsync(job, fortschritt, _abbruch.Token)
                : await Anbindung.BackupAsync(job, _speicher, fortschritt, _abbruch.Token);
        }
        finally
        {
            _laufend = null;
            _abbruch.Dispose();
            _abbruch = null;
        }

        // Duration comes from the stopwatch, so a clock change during the run does not affect it.
        var sekunden = uhr.Elapsed.TotalSeconds;
        // Stored in UTC after every finished run, including failed and cancelled ones; the
        // scheduler converts it to local time for the plan and compares it with UtcNow for the
        // plug-in rule.
        job.LetzteSicherung = DateTime.UtcNow;
        job.LetzterStatus = ergebnis.Status;
        job.LetzteMeldung = ergebnis.Meldung;
        _speicher.Sichern();
        // Any run ending without warning or error clears the hint, even one of another job than
        // the one that had the problem.
        _problem = ergebnis.Status is JobStatus.Warnung or JobStatus.Fehler ? job.Name : null;
        Title = Sprache.T(ergebnis.Status == JobStatus.Ok ? "fertig_ok" : "fertig_problem", job.Name, ergebnis.Meldung);
        KarteErgebnis(job, ergebnis);
        ZustandMelden();

        // Errors come before warnings, cut to 50; the same list object becomes eintrag.Details, so
        // a mail error added below still lands in the entry, which is why the entry is built first
        // and stored last.
        var details = ergebnis.Fehler.Concat(ergebnis.Warnungen).Take(50).ToList();
        var eintrag = new VerlaufEintrag
        {
            Art = job.IstSync ? VerlaufArt.Sync : VerlaufArt.Backup,
            Start = start,
            Sekunden = sekunden,
            Automatisch = automatisch,
            Dateien = ergebnis.Dateien,
            Bytes = ergebnis.Bytes,
            NeueBytes = ergebnis.NeueBytes,
            Status = ergebnis.Status,
            Meldung = ergebnis.Meldung,
            Warnungen = ergebnis.Warnungen.Count,
            Details = details,
        };
        // Meldung und E-Mail erst, wenn das Ergebnis zu sehen ist; ein Versandfehler kommt in den Verlauf.
        if (automatisch && ergebnis.Status is JobStatus.Fehler or JobStatus.Warnung)
        {
            // Rebuilt before the popup and the mail so the list already shows the final state.
            ListeAufbauen();
            if (await ProblemMelden(job, ergebnis, start) is { } mailFehler) details.Add(mailFehler);
        }
        Verlauf.Hinzufuegen(_speicher, job, eintrag);
        ListeAufbauen();
    }

    /// <summary>
    /// Nach einem automatischen Lauf mit Problemen: die Meldung unten rechts und, wenn eingerichtet,
    /// eine E-Mail. Gibt zurück, warum die E-Mail nicht ging, sonst null.
    /// </summary>
    private async Task<string?> ProblemMelden(BackupJob job, BackupErgebnis ergebnis, DateTime start)
    {
        var fehler = ergebnis.Status == JobStatus.Fehler;
        // The popup always appears, with Zeigen passed as its action.
        MeldungsFenster.Zeigen(Sprache.T(fehler ? "meldung_fehler_titel" : "meldung_warnung_titel", job.Name),
            ergebnis.Meldung, fehler, Zeigen);
        var mail = _einstellungen.Mail;
        // No mail unless mail is active and complete, and either the run failed or warnings are
        // enabled: a warning with AuchWarnungen off returns null without sending.
        if (!mail.Aktiv || !mail.Vollstaendig || !(fehler || mail.AuchWarnungen)) return null;
        var (betreff, text) = Mail.Fehlerbericht(job, ergebnis, start);
        try { await Mail.SendenAsync(mail, betreff, text); }
        catch (Exception e) { return Sprache.T("mail_nicht_gesendet", e.Message); }
        return null;
    }

    private void FortschrittZeigen(BackupJob job, Fortschritt f)
    {
        // Späte Meldungen eines beendeten Laufs überschreiben das Ergebnis nicht.
        if (_laufend != job) return;
        KarteText.Text = Sprache.T("laeuft_details", f.Phase, f.Dateien, Anbindung.Groesse(f.Bytes));
        KarteBalken.Value = f.Prozent;
        // Die Liste folgt nur einem neuen Text (Phase oder ganzes Prozent), nicht jeder einzelnen Datei.
        var text = Sprache.T("laeuft", f.Phase, $"{f.Prozent:P0}");
        if (text == _laufText) return;
        _laufText = text;
        ListeAufbauen();
    }

    private void KarteLaeuft(BackupJob job)
    {
        // Null clears all four style classes, so the card shows no result colour while running.
        KarteFaerben(null);
        KarteTitel.Text = Sprache.T(job.IstSync ? "karte_laeuft_sync" : "karte_laeuft", job.Name);
        KarteText.Text = _laufText;
        KarteBalken.Value = 0;
        KarteBalken.IsVisible = AbbrechenKnopf.IsVisible = true;
        ZuKnopf.IsVisible = false;
        Karte.IsVisible = true;
    }

    private void KarteErgebnis(BackupJob job, BackupErgebnis ergebnis)
    {
        var sync = job.IstSync ? "_sync" : "";
        // Any status other than Ok, Warnung and Fehler, such as a cancelled run, gets the neutral
        // style, and its key has no "_sync" suffix.
        var (schluessel, stil) = ergebnis.Status switch
        {
            JobStatus.Ok => ("karte_ok" + sync, "ok"),
            JobStatus.Warnung => ("karte_warnung" + sync, "warnung"),
            JobStatus.Fehler => ("karte_fehler" + sync, "fehler"),
            _ => ("karte_abgebrochen", "neutral"),
        };
        KarteFaerben(stil);
        KarteTitel.Text = Sprache.T(schluessel, job.Name);
        KarteText.Text = ergebnis.Meldung;
        KarteBalken.IsVisible = AbbrechenKnopf.IsVisible = false;
        ZuKnopf.IsVisible = true;
        Karte.IsVisible = true;
    }

    private void KarteFaerben(string? stil)
    {
        foreach (var s in new[] { "ok", "warnung", "fehler", "neutral" })
        {
            // Each of the four classes is switched on only for the matching style, so at most one
            // is active at a time.
            KarteStreifen.Classes.Set(s, s == stil);
            KarteTitel.Classes.Set(s, s == stil);
        }
    }

    /// <summary>
    /// A running job is reported first, then the last problem, otherwise the ready text.
    /// </summary>
    private void ZustandMelden() => ZustandGeaendert?.Invoke(
        _laufend is { } job ? Sprache.T(job.IstSync ? "tray_laeuft_sync" : "tray_laeuft", job.Name)
        : _problem is not null ? Sprache.T("tray_problem", _problem)
        : Sprache.T("tray_bereit"));

    // ------------------------------------------------------------ Planer

    /// <summary>
    /// Startet den Planer: gleich eine erste Runde, damit verpasste Läufe beim Start nachgeholt
    /// werden, danach in festem Abstand.
    /// </summary>
    public void PlanerStarten()
    {
        // A second call replaces the timer; the old one is stopped first.
        _planer?.Stop();
        _planer = new DispatcherTimer { Interval = PlanerAbstand };
        _planer.Tick += async (_, _) => await PlanerRunde();
        _planer.Start();
        // The first round is posted right away instead of waiting a whole interval, 30 seconds by
        // default.
        Dispatcher.UIThread.Post(async () => await PlanerRunde());
    }

    private async Task PlanerRunde()
    {
        // Solange ein Lauf läuft, wartet der Planer; so geht auch kein Einstecken verloren.
        if (_imTakt || _laufend is not null || _beenden) return;
        // The flag is set before the first await and reset in finally, so a failing round does not
        // block later ones.
        _imTakt = true;
        try
        {
            var faellig = new List<BackupJob>();
            foreach (var job in _speicher.Jobs)
            {
                // Mirror jobs check their target directly; backup jobs count as present only if
                // ZielSuche finds a target and its drive is there.
                var da = job.IstSync ? Anbindung.SyncZielDa(job.Ziel)
                       : ZielSuche.Finden(job) is { } ziel && ZielSuche.LaufwerkDa(ziel);
                // Null for a job first seen in this session, so a drive already attached at
                // startup does not count as newly attached.
                var warDa = _zielWarDa.TryGetValue(job.Id, out var vorher) ? vorher : (bool?)null;
                // Stored before the absent check below, so an absence is remembered and the next
                // present round can see the change.
                _zielWarDa[job.Id] = da;
                if (!da) continue;
                // A due schedule takes precedence; the plug-in rule is only checked when the job
                // is not due.
                if (job.Zeitplan.IstFaellig(job.LetzteSicherung?.ToLocalTime(), DateTime.Now))
                    faellig.Add(job);
                // Beim Einstecken: das Ziel ist seit der letzten Runde dazugekommen, höchstens einmal pro Stunde.
                else if (job.BeimEinstecken && warDa == false
                         && !(DateTime.UtcNow - job.LetzteSicherung < TimeSpan.FromHours(1)))
                    faellig.Add(job);
            }
            // Due jobs run one after another; if a manual run is active, Ausfuehren returns at
            // once and that job waits for a later round.
            foreach (var job in faellig)
            {
                if (_beenden) break;
                await Ausfuehren(job, automatisch: true);
            }
            ListeAufbauen();
            await UpdatesPruefen();
        }
        finally { _imTakt = false; }
    }

    /// <summary>Einmal am Tag nach einer neuen Version fragen; ein Fehler bleibt still.</summary>
    private async Task UpdatesPruefen()
    {
        if (!Updates.Faellig(_einstellungen, DateTime.Now)) return;
        // The check time is saved before asking, so a failing check is not repeated until
        // Updates.Faellig allows it again.
        _einstellungen.LetzteUpdatePruefung = DateTime.Now;
        _einstellungen.Sichern();
        try { if (await Updates.PruefenAsync() is { } info) UpdateZeigen(info); }
        catch { /* beim nächsten Mal wieder */ }
    }

    private void UpdateZeigen(VersionInfo info)
    {
        _update = info;
        UpdateKnopf.Content = Sprache.T("update_knopf", info.Version);
        UpdateKnopf.IsVisible = true;
    }

    // ------------------------------------------------------------ Fenster, Willkommen, Beenden

    /// <summary>Zeigt das Fenster — auch versteckt oder minimiert — und holt es nach vorn.</summary>
    public void Zeigen()
    {
        Show();
        // Show alone does not restore a minimized window, so the state is reset before Activate
        // brings it forward.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Schliessen versteckt nur: FileBunker läuft im Infobereich weiter.</summary>
    private void Verstecken(WindowClosingEventArgs e)
    {
        // After Beenden the close is allowed to proceed.
        if (_beenden) return;
        e.Cancel = true;
        Hide();
        // The tray explanation appears only on the first hide; the flag is saved so it stays shown
        // only once across starts.
        if (_einstellungen.InfobereichErklaert) return;
        MeldungsFenster.Zeigen(Sprache.T("meldung_infobereich_titel"), Sprache.T("meldung_infobereich"), false, Zeigen);
        _einstellungen.InfobereichErklaert = true;
        _einstellungen.Sichern();
    }

    /// <summary>Beendet FileBunker; läuft ein Lauf, wird erst gefragt und er dann abgebrochen.</summary>
    public async Task Beenden()
    {
        // Confirmation is asked only while a run is active; declining returns with nothing
        // changed.
        if (_laufend is not null)
        {
            Zeigen();
            if (!await FrageFenster.Fragen(this, Sprache.T("schliessen_frage_titel"), Sprache.T("beenden_frage"),
                    Sprache.T("ja_beenden")))
                return;
            _abbruch?.Cancel();
        }
        // Set before awaiting, so the scheduler loop starts no further due job while the cancelled
        // run finishes.
        _beenden = true;
        _planer?.Stop();
        // Waits until Laufen has stored the result and the history before the app is ended.
        await _lauf;
        BeendenAktion?.Invoke();
    }

    /// <summary>Beim ersten Start: einmal das Willkommen, dann je nach Wahl ein neuer Job oder der Import.</summary>
    public async Task WillkommenZeigen()
    {
        if (_einstellungen.WillkommenGezeigt) return;
        // Marked and saved before the dialog opens, so the welcome is not shown again even if the
        // app ends while it is open.
        _einstellungen.WillkommenGezeigt = true;
        _einstellungen.Sichern();
        var wahl = await new WillkommenFenster().ShowDialog<WillkommenWahl>(this);
        if (wahl == WillkommenWahl.NeuerJob) await NeuerJob();
        else if (wahl == WillkommenWahl.EinstellungenLaden) await Umziehen(export: false);
    }

    /// <summary>Einstellungen und Jobs exportieren oder übernehmen — nicht während eines Laufs.</summary>
    private async Task Umziehen(bool export)
    {
        var titel = Sprache.T(export ? "umzug_export_titel" : "umzug_import_titel");
        // Export and import are refused while a job runs.
        if (_laufend is not null)
        {
            await FrageFenster.Hinweisen(this, titel, Sprache.T("umzug_laeuft"));
            return;
        }
        var fenster = new UmzugFenster(export, _speicher, _einstellungen);
        if (!await fenster.ShowDialog<bool>(this)) return;
        if (!export)
        {
            // Design und Sprache folgen den geladenen Einstellungen.
            Farben.Anwenden(_einstellungen.Design);
            // A missing language in the imported settings falls back to the system language; the
            // list is then rebuilt from the imported jobs.
            Sprache.Setzen(_einstellungen.Sprache ?? Sprache.WindowsSprache());
            ListeAufbauen();
        }
        await FrageFenster.Hinweisen(this, titel,
            export ? Sprache.T("umzug_export_ok", "") : Sprache.T("umzug_import_ok", fenster.Uebernommen));
    }

    /// <summary>Öffnet eine Seite im Browser; klappt das nicht, geschieht nichts.</summary>
    public static void WebseiteOeffnen(string url)
    {
        // UseShellExecute lets the system open the address with its default handler; every
        // exception is swallowed.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
