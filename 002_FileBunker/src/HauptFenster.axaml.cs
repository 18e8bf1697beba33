using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Threading;
using FileBunker.Jobs;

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

    private readonly Einstellungen _einstellungen;
    private readonly JobSpeicher _speicher = new();

    /// <summary>Der Job, der gerade läuft (höchstens einer), sein Abbruch und sein Lauf.</summary>
    private BackupJob? _laufend;
    private CancellationTokenSource? _abbruch;
    private Task _lauf = Task.CompletedTask;
    private string? _laufText;
    /// <summary>Der Job, dessen letzter Lauf Probleme hatte, für den Hinweis am Symbol.</summary>
    private string? _problem;

    private DispatcherTimer? _planer;
    private bool _imTakt;
    /// <summary>Ob das Ziel eines Jobs in der letzten Planer-Runde da war (für „beim Einstecken“).</summary>
    private readonly Dictionary<string, bool> _zielWarDa = [];
    private VersionInfo? _update;
    private bool _beenden;

    /// <summary>Das eigentliche Beenden, gesetzt von der App.</summary>
    public Action? BeendenAktion { get; set; }

    /// <summary>Der Zustand in Worten, für den Hinweis am Symbol im Infobereich.</summary>
    public event Action<string>? ZustandGeaendert;

    public HauptFenster() : this(new Einstellungen()) { }

    public HauptFenster(Einstellungen einstellungen)
    {
        InitializeComponent();
        _einstellungen = einstellungen;
        _speicher.Laden();

        NeuerJobKnopf.Click += async (_, _) => await NeuerJob();
        JetztKnopf.Click += async (_, _) => { if (Gewaehlt is { } job) await Ausfuehren(job, automatisch: false); };
        AbbrechenKnopf.Click += (_, _) => _abbruch?.Cancel();
        ZuKnopf.Click += (_, _) => Karte.IsVisible = false;
        UpdateKnopf.Click += (_, _) => { if (_update is not null) WebseiteOeffnen(_update.Url); };
        JobListe.SelectionChanged += (_, _) => KnoepfeSetzen();
        Closing += (_, e) => Verstecken(e);

        Sprache.Geaendert += TexteSetzen;
        TexteSetzen();
    }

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
        ListeAufbauen();
    }

    /// <summary>Baut die Liste neu auf; der gewählte Job bleibt gewählt.</summary>
    private void ListeAufbauen()
    {
        var gewaehlt = Gewaehlt;
        var jetzt = DateTime.Now;
        var zeilen = _speicher.Jobs
            .Select(j => new JobZeile(j, j == _laufend ? _laufText : null, jetzt, Verlauf.Laden(_speicher, j)))
            .ToList();
        JobListe.ItemsSource = zeilen;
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
        JetztKnopf.IsEnabled = _laufend is null;
    }

    private async Task NeuerJob()
    {
        var assistent = new JobAssistent(null, artWaehlen: true);
        if (await assistent.ShowDialog<BackupJob?>(this) is not { } job) return;
        _speicher.Jobs.Add(job);
        _speicher.Sichern();
        ListeAufbauen();
        JobListe.SelectedItem = JobListe.Items.OfType<JobZeile>().FirstOrDefault(z => z.Job == job);
        if (assistent.JetztSichern) await Ausfuehren(job, automatisch: false);
    }

    // ------------------------------------------------------------ Läufe

    /// <summary>Führt einen Job aus — ein Lauf zur Zeit — und hält das Ergebnis fest.</summary>
    private Task Ausfuehren(BackupJob job, bool automatisch)
    {
        if (_laufend is not null) return Task.CompletedTask;
        _lauf = Laufen(job, automatisch);
        return _lauf;
    }

    private async Task Laufen(BackupJob job, bool automatisch)
    {
        _laufend = job;
        _abbruch = new CancellationTokenSource();
        _laufText = Sprache.T("phase_vorbereiten");
        var start = DateTime.Now;
        var uhr = Stopwatch.StartNew();
        KarteLaeuft(job);
        ListeAufbauen();
        ZustandMelden();

        var fortschritt = new Progress<Fortschritt>(f => FortschrittZeigen(job, f));
        BackupErgebnis ergebnis;
        try
        {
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

        job.LetzteSicherung = DateTime.UtcNow;
        job.LetzterStatus = ergebnis.Status;
        job.LetzteMeldung = ergebnis.Meldung;
        _speicher.Sichern();
        Verlauf.Hinzufuegen(_speicher, job, new VerlaufEintrag
        {
            Art = job.IstSync ? VerlaufArt.Sync : VerlaufArt.Backup,
            Start = start,
            Sekunden = uhr.Elapsed.TotalSeconds,
            Automatisch = automatisch,
            Dateien = ergebnis.Dateien,
            Bytes = ergebnis.Bytes,
            NeueBytes = ergebnis.NeueBytes,
            Status = ergebnis.Status,
            Meldung = ergebnis.Meldung,
            Warnungen = ergebnis.Warnungen.Count,
            Details = ergebnis.Fehler.Concat(ergebnis.Warnungen).Take(50).ToList(),
        });

        _problem = ergebnis.Status is JobStatus.Warnung or JobStatus.Fehler ? job.Name : null;
        Title = Sprache.T(ergebnis.Status == JobStatus.Ok ? "fertig_ok" : "fertig_problem", job.Name, ergebnis.Meldung);
        KarteErgebnis(job, ergebnis);
        ListeAufbauen();
        ZustandMelden();
    }

    private void FortschrittZeigen(BackupJob job, Fortschritt f)
    {
        // Späte Meldungen eines beendeten Laufs überschreiben das Ergebnis nicht.
        if (_laufend != job) return;
        KarteText.Text = Sprache.T("laeuft_details", f.Phase, f.Dateien, Anbindung.Groesse(f.Bytes));
        KarteBalken.Value = f.Prozent;
        // Die Liste folgt nur dem Wechsel der Phase, nicht jeder einzelnen Datei.
        var text = Sprache.T("laeuft", f.Phase, $"{f.Prozent:P0}");
        if (_laufText?.StartsWith(f.Phase) == true) return;
        _laufText = text;
        ListeAufbauen();
    }

    private void KarteLaeuft(BackupJob job)
    {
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
            KarteStreifen.Classes.Set(s, s == stil);
            KarteTitel.Classes.Set(s, s == stil);
        }
    }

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
        _planer?.Stop();
        _planer = new DispatcherTimer { Interval = PlanerAbstand };
        _planer.Tick += async (_, _) => await PlanerRunde();
        _planer.Start();
        Dispatcher.UIThread.Post(async () => await PlanerRunde());
    }

    private async Task PlanerRunde()
    {
        // Solange ein Lauf läuft, wartet der Planer; so geht auch kein Einstecken verloren.
        if (_imTakt || _laufend is not null || _beenden) return;
        _imTakt = true;
        try
        {
            var faellig = new List<BackupJob>();
            foreach (var job in _speicher.Jobs)
            {
                var da = job.IstSync ? Anbindung.SyncZielDa(job.Ziel)
                       : ZielSuche.Finden(job) is { } ziel && ZielSuche.LaufwerkDa(ziel);
                var warDa = _zielWarDa.TryGetValue(job.Id, out var vorher) ? vorher : (bool?)null;
                _zielWarDa[job.Id] = da;
                if (!da) continue;
                if (job.Zeitplan.IstFaellig(job.LetzteSicherung?.ToLocalTime(), DateTime.Now))
                    faellig.Add(job);
                // Beim Einstecken: das Ziel ist seit der letzten Runde dazugekommen, höchstens einmal pro Stunde.
                else if (job.BeimEinstecken && warDa == false
                         && !(DateTime.UtcNow - job.LetzteSicherung < TimeSpan.FromHours(1)))
                    faellig.Add(job);
            }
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
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Schliessen versteckt nur: FileBunker läuft im Infobereich weiter.</summary>
    private void Verstecken(WindowClosingEventArgs e)
    {
        if (_beenden) return;
        e.Cancel = true;
        Hide();
        if (_einstellungen.InfobereichErklaert) return;
        MeldungsFenster.Zeigen(Sprache.T("meldung_infobereich_titel"), Sprache.T("meldung_infobereich"), false, Zeigen);
        _einstellungen.InfobereichErklaert = true;
        _einstellungen.Sichern();
    }

    /// <summary>Beendet FileBunker; läuft ein Lauf, wird erst gefragt und er dann abgebrochen.</summary>
    public async Task Beenden()
    {
        if (_laufend is not null)
        {
            Zeigen();
            if (!await FrageFenster.Fragen(this, Sprache.T("schliessen_frage_titel"), Sprache.T("beenden_frage"),
                    Sprache.T("ja_beenden")))
                return;
            _abbruch?.Cancel();
        }
        _beenden = true;
        _planer?.Stop();
        await _lauf;
        BeendenAktion?.Invoke();
    }

    /// <summary>Beim ersten Start: einmal das Willkommen, dann je nach Wahl ein neuer Job oder der Import.</summary>
    public async Task WillkommenZeigen()
    {
        if (_einstellungen.WillkommenGezeigt) return;
        _einstellungen.WillkommenGezeigt = true;
        _einstellungen.Sichern();
        var wahl = await new WillkommenFenster().ShowDialog<WillkommenWahl>(this);
        if (wahl == WillkommenWahl.NeuerJob) await NeuerJob();
        else if (wahl == WillkommenWahl.EinstellungenLaden) await Umziehen(export: false);
    }

    /// <summary>Einstellungen und Jobs exportieren oder übernehmen.</summary>
    private async Task Umziehen(bool export)
    {
        var fenster = new UmzugFenster(export, _speicher, _einstellungen);
        if (!await fenster.ShowDialog<bool>(this) || export) return;
        ListeAufbauen();
    }

    /// <summary>Öffnet eine Seite im Browser; klappt das nicht, geschieht nichts.</summary>
    public static void WebseiteOeffnen(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
