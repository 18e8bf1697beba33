/*
 * Drives the main window in Avalonia's headless test runner. Each test writes jobs through helpers
 * of the Programm base class, builds the window and clicks controls by name. It then waits for
 * runs to finish and checks the job rows, the status card, the tray icon, the saved jobs and the
 * history. This class itself only restores ZielSuche.Laufwerke, which one test replaces.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using FileBunker.Jobs;
using FileBunker.Kern;

namespace FileBunker.Tests;

/// <summary>Das Hauptfenster, wie die App es baut: Jobliste, Läufe, Planer, Beenden.</summary>
public class HauptFensterTests : Programm
{
    /// <summary>
    /// This is captured when the test instance is created, before any test replaces the delegate.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _laufwerke = ZielSuche.Laufwerke;

    public override void Dispose()
    {
        // ZielSuche.Laufwerke is static, so without this reset a replaced drive list would carry
        // over into later tests.
        ZielSuche.Laufwerke = _laufwerke;
        base.Dispose();
    }

    [AvaloniaFact]
    public void Start_zeigt_die_Jobs_und_Schliessen_versteckt_nur()
    {
        var backup = Job("Dokumente");
        // A failed last run with a message, so the row shows the error state and the message text.
        backup.LetzterStatus = JobStatus.Fehler;
        backup.LetzteMeldung = "kaputt";
        backup.LetzteSicherung = DateTime.UtcNow;
        JobsSchreiben(backup, Job("Spiegel", JobArt.Sync));

        var fenster = Fenster();
        var zeile = Zeile(fenster, "Dokumente");
        Assert.True(zeile.IstFehler);
        Assert.Contains("kaputt", zeile.StatusText);
        // The job has no schedule, so the plan column shows the "off" text.
        Assert.Equal(Sprache.T("plan_zeile_aus"), zeile.PlanText);
        Assert.True(Zeile(fenster, "Spiegel").IstSync);
        // With jobs present the empty-state panel is hidden; the wizard test checks the opposite
        // case.
        Assert.False(Element<Panel>(fenster, "LeerBereich").IsVisible);
        Assert.Equal(Sprache.T("jetzt_sichern"), Element<Button>(fenster, "JetztKnopf").Content);

        // Close only hides the window. The first time, a notice explaining the tray opens, and the
        // settings record that the explanation was shown.
        fenster.Close();
        Assert.False(fenster.IsVisible);
        Assert.Equal(Sprache.T("meldung_infobereich_titel"), MeldungsFenster.Offen?.Titel);
        Assert.True(Einstellungen.Laden().InfobereichErklaert);
    }

    [AvaloniaFact]
    public async Task Neuer_Job_durch_den_Assistenten_Backup_und_Sync()
    {
        var fenster = Fenster();
        Assert.True(Element<Panel>(fenster, "LeerBereich").IsVisible);

        Klick(fenster, "NeuerJobKnopf");
        var assistent = await Dialog<JobAssistent>(fenster);
        assistent.ArtWaehlen(JobArt.Backup);
        assistent.Weiter();
        assistent.Setzen("Fotos", [Quelle], Ziel, "geheimgeheim");
        // A backup job needs five further steps after its values are set, a sync job four. Saving
        // is awaited through the stored job list rather than through the dialog.
        for (var i = 0; i < 5; i++) assistent.Weiter();
        await Warten(() => JobsGespeichert().Count == 1);

        Klick(fenster, "NeuerJobKnopf");
        assistent = await Dialog<JobAssistent>(fenster);
        assistent.ArtWaehlen(JobArt.Sync);
        assistent.Weiter();
        assistent.SyncSetzen("Abgleich", Quelle, Path.Combine(Wurzel, "b"));
        assistent.LoeschenSetzen(SpiegelLoeschen.Nie);
        for (var i = 0; i < 4; i++) assistent.Weiter();
        await Warten(() => JobsGespeichert().Count == 2);

        Assert.Equal(["Fotos", "Abgleich"], Element<ListBox>(fenster, "JobListe").Items.OfType<JobZeile>().Select(z => z.Name));
        var gespeichert = JobsGespeichert();
        Assert.Equal(Ziel, gespeichert[0].Ziel);
        // The password is stored in protected form, and Passwortschutz.Lesen turns it back into
        // the entered text.
        Assert.Equal("geheimgeheim", Passwortschutz.Lesen(gespeichert[0].PasswortGeschuetzt));
        Assert.Equal(SpiegelLoeschen.Nie, gespeichert[1].SyncLoeschen);
        Assert.True(gespeichert[1].IstSync);
    }

    [AvaloniaFact]
    public async Task Jetzt_sichern_und_Jetzt_spiegeln()
    {
        var spiegel = Job("Spiegel", JobArt.Sync);
        spiegel.Ziel = Path.Combine(Wurzel, "b");
        JobsSchreiben(Job("Dokumente"), spiegel);
        var fenster = Fenster();
        var zustaende = new List<string>();
        // Every state text is collected, and the checks look at the latest entry.
        fenster.ZustandGeaendert += zustaende.Add;

        Klick(fenster, "JetztKnopf");
        // Right after the click, before anything is awaited, the state already reports the job as
        // running.
        Assert.Equal(Sprache.T("tray_laeuft", "Dokumente"), zustaende[^1]);
        await LaufFertig(fenster);
        Assert.True(Zeile(fenster, "Dokumente").IstOk);
        Assert.Equal(Sprache.T("tray_bereit"), zustaende[^1]);
        Assert.Single(await (await Archiv.OeffnenAsync(new LokalesZiel(Ziel), "geheimgeheim")).VersionenAsync());
        var verlauf = Verlauf.Laden(new JobSpeicher(), JobsGespeichert()[0]);
        // The tuple compares four fields at once: an Ok backup started by hand that saved one
        // file.
        Assert.Equal((JobStatus.Ok, VerlaufArt.Backup, false, 1L), (verlauf[0].Status, verlauf[0].Art, verlauf[0].Automatisch, verlauf[0].Dateien));

        var liste = Element<ListBox>(fenster, "JobListe");
        // Selecting the sync row switches the button text to the mirror action.
        liste.SelectedItem = Zeile(fenster, "Spiegel");
        Assert.Equal(Sprache.T("jetzt_spiegeln"), Element<Button>(fenster, "JetztKnopf").Content);
        Klick(fenster, "JetztKnopf");
        await LaufFertig(fenster);
        // The source's brief.txt was copied into the mirror folder b.
        Assert.Equal("Hallo", File.ReadAllText(Path.Combine(Wurzel, "b", "brief.txt")));
        Assert.Equal(Sprache.T("karte_ok_sync", "Spiegel"), Element<TextBlock>(fenster, "KarteTitel").Text);
        Assert.Equal(VerlaufArt.Sync, Verlauf.Laden(new JobSpeicher(), JobsGespeichert()[1])[0].Art);
    }

    [AvaloniaFact]
    public async Task Infobereich_oeffnet_zeigt_den_Zustand_und_beendet()
    {
        JobsSchreiben(Job("Dokumente"));
        var fenster = Fenster();
        fenster.Hide();
        var infobereich = new Infobereich(Application.Current!, fenster);
        // Last() takes the last icon in the application's icon list.
        var symbol = TrayIcon.GetIcons(Application.Current!)!.Last();
        Assert.Equal(Sprache.T("tray_bereit"), symbol.ToolTipText);
        var menue = symbol.Menu!.Items.OfType<NativeMenuItem>().ToList();
        // Raising Clicked through the bridge interface simulates a menu click without a native
        // menu; the first entry shows the window again.
        Assert.Equal(Sprache.T("tray_oeffnen"), menue[0].Header);
        ((INativeMenuItemExporterEventsImplBridge)menue[0]).RaiseClicked();
        Assert.True(fenster.IsVisible);

        var beendet = false;
        // Quitting is replaced, so the test can observe it without ending the app. It also removes
        // the tray icon, which the final check relies on.
        fenster.BeendenAktion = () => { beendet = true; infobereich.Entfernen(); };
        File.WriteAllText(Path.Combine(Quelle, "brief.txt"), "neu");
        Klick(fenster, "JetztKnopf");
        Assert.Equal(Sprache.T("tray_laeuft", "Dokumente"), symbol.ToolTipText);
        await LaufFertig(fenster);
        ((INativeMenuItemExporterEventsImplBridge)menue[^1]).RaiseClicked();
        // The last menu item, clicked just above, starts quitting, and this waits until
        // BeendenAktion has run.
        await Warten(() => beendet);
        Assert.False(symbol.IsVisible);
    }

    [AvaloniaFact]
    public async Task Planer_holt_faelligen_Job_nach()
    {
        var job = Job("Dokumente");
        // An active schedule at minute 0 on a job that has never run makes the planner start it
        // right away as an automatic run.
        job.Zeitplan = new Zeitplan { Aktiv = true, Minute = 0 };
        JobsSchreiben(job);
        var fenster = Fenster();
        fenster.PlanerStarten();
        await LaufFertig(fenster);
        var eintrag = Assert.Single(Verlauf.Laden(new JobSpeicher(), job));
        Assert.True(eintrag.Automatisch);
        Assert.Equal(JobStatus.Ok, eintrag.Status);
        Assert.NotNull(JobsGespeichert()[0].LetzteSicherung);
        await fenster.Beenden();
    }

    [AvaloniaFact]
    public async Task Beim_Einstecken_auch_unter_anderem_Laufwerk()
    {
        // Zwei „Laufwerke“: die USB-Disk steckte unter a und kommt unter b wieder.
        var a = Directory.CreateDirectory(Path.Combine(Wurzel, "a")).FullName + Path.DirectorySeparatorChar;
        // The trailing separator makes both folders look like drive roots to ZielSuche.
        var b = Directory.CreateDirectory(Path.Combine(Wurzel, "b")).FullName + Path.DirectorySeparatorChar;
        ZielSuche.Laufwerke = () => [a, b];
        var job = Job("Stick");
        job.Ziel = Path.Combine(a, "Backup");
        job.BeimEinstecken = true;
        job.LetzteSicherung = DateTime.UtcNow.AddHours(-2);
        // The archive is created on drive a, and ZielSuche.Merken is called while it is still
        // there.
        await Archiv.OeffnenAsync(new LokalesZiel(job.Ziel), "geheimgeheim", null, true);
        ZielSuche.Merken(job);
        JobsSchreiben(job);
        // Moving the archive away leaves no drive with the target when the planner starts.
        Directory.Move(job.Ziel, Path.Combine(Wurzel, "abgezogen"));

        // A 100 ms interval lets the 300 ms wait below cover several planner checks.
        HauptFenster.PlanerAbstand = TimeSpan.FromMilliseconds(100);
        var fenster = Fenster();
        fenster.PlanerStarten();
        await Task.Delay(300);
        // Although the last backup was two hours ago, nothing runs while the target cannot be
        // found.
        Assert.Empty(Verlauf.Laden(new JobSpeicher(), job));
        // Once the archive appears under drive b, the planner finds it there and runs the job.
        Directory.Move(Path.Combine(Wurzel, "abgezogen"), Path.Combine(b, "Backup"));
        await Warten(() => Verlauf.Laden(new JobSpeicher(), job).Count == 1);
        await LaufFertig(fenster);
        Assert.True(Verlauf.Laden(new JobSpeicher(), job)[0].Automatisch);
        // The saved target is updated to the path on the new drive.
        Assert.Equal(Path.Combine(b, "Backup"), JobsGespeichert()[0].Ziel);
        await fenster.Beenden();
    }

    [AvaloniaFact]
    public async Task Abbrechen_und_Beenden_waehrend_eines_Laufs()
    {
        JobsSchreiben(Job("Dokumente"));
        var fenster = Fenster();
        Klick(fenster, "JetztKnopf");
        // The button is disabled while a run is active.
        Assert.False(Element<Button>(fenster, "JetztKnopf").IsEnabled);
        // Cancelling ends the run with status Abgebrochen, which both the saved job and the card
        // show.
        Klick(fenster, "AbbrechenKnopf");
        await LaufFertig(fenster);
        Assert.Equal(JobStatus.Abgebrochen, JobsGespeichert()[0].LetzterStatus);
        Assert.Equal(Sprache.T("karte_abgebrochen", "Dokumente"), Element<TextBlock>(fenster, "KarteTitel").Text);

        var beendet = false;
        fenster.BeendenAktion = () => beendet = true;
        Klick(fenster, "JetztKnopf");
        // This is not awaited yet: with a run active, quitting first asks a question and waits for
        // the answer.
        var beenden = fenster.Beenden();
        var frage = await Dialog<FrageFenster>(fenster);
        Assert.Equal(Sprache.T("beenden_frage"), Element<TextBlock>(frage, "FrageText").Text);
        // Nothing quits until the question is answered.
        Assert.False(beendet);
        Klick(frage, "JaKnopf");
        await beenden;
        Assert.True(beendet);
        // Confirming cancels the active run before quitting.
        Assert.Equal(JobStatus.Abgebrochen, JobsGespeichert()[0].LetzterStatus);
    }

    [AvaloniaFact]
    public async Task Willkommen_fuehrt_zum_neuen_Job()
    {
        // Saving default settings before the window is built gives the test a starting point with
        // the welcome flag unset.
        new Einstellungen().Sichern();
        var fenster = Fenster();
        var willkommen = fenster.WillkommenZeigen();
        Klick(await Dialog<WillkommenFenster>(fenster), "JobKnopf");
        var assistent = await Dialog<JobAssistent>(fenster);
        Assert.Equal("art", assistent.SchrittName);
        assistent.Close();
        await willkommen;
        Assert.True(Einstellungen.Laden().WillkommenGezeigt);
        // The second call opens no window, because WillkommenGezeigt is now set.
        await fenster.WillkommenZeigen();
        Assert.Empty(fenster.OwnedWindows);
    }

    [AvaloniaFact]
    public void Verlauf_zeigt_Wiederherstellung_als_erfolgreich()
    {
        // One restore marked Ok and one cancelled backup.
        var eintraege = new List<VerlaufEintrag>
        {
            new() { Art = VerlaufArt.Wiederherstellung, Status = JobStatus.Ok, Start = DateTime.Now, Dateien = 3 },
            new() { Art = VerlaufArt.Backup, Status = JobStatus.Abgebrochen, Start = DateTime.Now },
        };
        var fenster = new VerlaufFenster(Job("Dokumente"), eintraege);
        fenster.Show();
        var zeilen = Element<ListBox>(fenster, "Liste").GetRealizedContainers()
            .Select(c => c.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Classes.Contains("jobstatus"))).ToList();
        // The restore row carries the "wh" class instead of "ok", and the cancelled backup is
        // styled as "fehler".
        Assert.Contains("wh", zeilen[0].Classes);
        Assert.DoesNotContain("ok", zeilen[0].Classes);
        Assert.Contains("fehler", zeilen[1].Classes);
        var grafik = fenster.FindControl<VerlaufGrafik>("Grafik")!;
        // The last day of the chart is today and shows the restore text built from 1 and the
        // entry's 3 files. The day before shows its date and the empty text.
        Assert.Contains(Sprache.T("grafik_tag_wh", 1, 3), grafik.TagText(grafik.Tage - 1));
        Assert.Equal(DateTime.Today.AddDays(-1).ToString("dd.MM.yyyy") + "\n" + Sprache.T("grafik_tag_leer"), grafik.TagText(grafik.Tage - 2));
    }
}
