/*
 * Drives the main window and its dialogs through a headless Avalonia app, the way a user would.
 * Tests raise button and menu clicks, wait for the owned dialog, and then check the stored jobs,
 * history, settings or files on disk. Most tests start from Gesichert, which stores one job, runs
 * it once and waits for the result card. Some tests replace static hooks such as Updates.Laden,
 * Autostart.TestSpeicher, the language or the colour design, and reset them at the end because the
 * next test shares them.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FileBunker.Jobs;
using FileBunker.Kern;

namespace FileBunker.Tests;

/// <summary>Was man mit einem Job tun kann, und das ☰ Menü, wie ein Anwender es anklickt.</summary>
public class MenueTests : Programm
{
    /// <summary>
    /// Raises the click event on the menu item directly, so the ☰ menu never has to be opened
    /// first.
    /// </summary>
    private static void Eintrag(Window fenster, string name)
        => Element<MenuItem>(fenster, name).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>Ein Fenster mit einem schon gesicherten Job.</summary>
    private async Task<HauptFenster> Gesichert()
    {
        // The job is written before the window is created, so the window lists it when it loads.
        JobsSchreiben(Job("Dokumente"));
        var fenster = Fenster();
        Klick(fenster, "JetztKnopf");
        await LaufFertig(fenster);
        return fenster;
    }

    [AvaloniaFact]
    public async Task Bearbeiten_speichert_den_Job()
    {
        var fenster = await Gesichert();
        Klick(fenster, "BearbeitenKnopf");
        // When an existing job is edited, the assistant opens on the sources step and not on a
        // first-run step.
        var assistent = await Dialog<JobAssistent>(fenster);
        Assert.Equal("quellen", assistent.SchrittName);
        assistent.Setzen("Briefe", [Quelle], Ziel, "");
        // Advances the assistant five steps. The wait below then checks that the renamed job
        // reached the job store.
        for (var i = 0; i < 5; i++) assistent.Weiter();
        await Warten(() => JobsGespeichert()[0].Name == "Briefe");
        Assert.Equal("Briefe", Zeile(fenster, "Briefe").Name);
    }

    [AvaloniaFact]
    public async Task Loeschen_fragt_und_laesst_das_Archiv()
    {
        var fenster = await Gesichert();
        Eintrag(fenster, "LoeschenEintrag");
        var frage = await Dialog<FrageFenster>(fenster);
        // The question names the job, here "Dokumente".
        Assert.Equal(Sprache.T("loeschen_frage", "Dokumente"), Element<TextBlock>(frage, "FrageText").Text);
        Klick(frage, "JaKnopf");
        await Warten(() => JobsGespeichert().Count == 0);
        Assert.True(Element<Panel>(fenster, "LeerBereich").IsVisible);
        // Deleting the job leaves the archive file in the target folder.
        Assert.True(File.Exists(Path.Combine(Ziel, "filebunker.json")));
    }

    [AvaloniaFact]
    public async Task Wiederherstellen_schreibt_den_Verlauf()
    {
        var fenster = await Gesichert();
        Klick(fenster, "WiederherstellenKnopf");
        var wh = await Dialog<WiederherstellenFenster>(fenster);
        await wh.LadenAsync();
        var wurzel = Assert.Single(wh.Wurzeln);
        // Waits until the root's extra text is shown and not empty, so the version has finished
        // loading before the root is selected.
        await Warten(() => wh.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == wurzel.Zusatz && t.Text != ""));
        wurzel.Gewaehlt = true;
        wh.AnderenOrtSetzen(Path.Combine(Wurzel, "zurueck"));
        await wh.Wiederherstellen();
        Assert.Equal("Hallo", File.ReadAllText(Path.Combine(Wurzel, "zurueck", "quelle", "brief.txt")));
        // Entry 0 is the restore that just ran. The window's row also holds the earlier backup,
        // which gives two entries.
        var eintrag = Verlauf.Laden(new JobSpeicher(), JobsGespeichert()[0])[0];
        Assert.Equal((VerlaufArt.Wiederherstellung, JobStatus.Ok), (eintrag.Art, eintrag.Status));
        Assert.Equal(2, Zeile(fenster, "Dokumente").Verlauf.Count);
    }

    /// <summary>Ein Ziel, das eine Version erst liefert, wenn der Test es erlaubt.</summary>
    private sealed class WartendesZiel(IZiel innen, string wartet, Task frei) : WeiterleitendesZiel(innen)
    {
        /// <summary>
        /// Set in finally, so it becomes true even when the held read fails.
        /// </summary>
        public bool Geliefert { get; private set; }
        public override async Task<byte[]> LesenAsync(string name, CancellationToken abbruch)
        {
            // Reads for every other name pass straight through. Only the one named version waits
            // for the frei task.
            if (name != wartet) return await base.LesenAsync(name, abbruch);
            await frei;
            try { return await base.LesenAsync(name, abbruch); }
            finally { Geliefert = true; }
        }
    }

    [AvaloniaFact]
    public async Task Spaet_geladene_Version_ersetzt_die_gewaehlte_nicht()
    {
        // The first backup holds only brief.txt. The second one also holds zweiter.txt.
        var archiv = await Archiv.OeffnenAsync(new LokalesZiel(Ziel), "geheimgeheim", null, true);
        await archiv.SichernAsync([Quelle], new SicherungsOptionen(), null);
        File.WriteAllText(Path.Combine(Quelle, "zweiter.txt"), "Zweiter");
        await archiv.SichernAsync([Quelle], new SicherungsOptionen(), null);
        var frei = new TaskCompletionSource();
        // Holds back reading of the first version that VersionenAsync returns until frei
        // completes.
        var ziel = new WartendesZiel(new LokalesZiel(Ziel), (await archiv.VersionenAsync())[0].Name, frei.Task);
        var wh = new WiederherstellenFenster("Dokumente", Ziel, _ => Archiv.OeffnenAsync(ziel, "geheimgeheim"));
        wh.Show();
        await wh.LadenAsync();
        // Die ältere Version lädt langsam, die neueste ist schon wieder gewählt, bevor jene ankommt.
        var auswahl = Element<ComboBox>(wh, "VersionAuswahl");
        auswahl.SelectedIndex = 1;
        auswahl.SelectedIndex = 0;
        // Waits until the reselected version has finished loading. Only then is the held read
        // released.
        await Warten(() => wh.Status != Sprache.T("wh_laden"));
        frei.SetResult();
        await Warten(() => ziel.Geliefert);
        // Pumps the UI thread for about 200 ms, so a late result from the held read would have
        // time to replace the tree before the check.
        for (var i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
        // Two files, brief.txt and zweiter.txt, mean the tree still shows the version that holds
        // both. The late one would show only brief.txt.
        Assert.Equal(2, wh.Wurzeln.Single().Alle().Count(k => !k.IstOrdner));
    }

    [AvaloniaFact]
    public async Task Klick_auf_die_kleine_Grafik_zeigt_den_Verlauf()
    {
        var fenster = await Gesichert();
        // The tooltip and the click handling sit on the graphic's visual parent, not on the
        // graphic itself.
        Control Rahmen() => (Control)fenster.GetVisualDescendants().OfType<VerlaufGrafik>().First().GetVisualParent()!;
        // Der Hinweis kommt, sobald die Zeile geladen ist.
        await Warten(() => fenster.GetVisualDescendants().OfType<VerlaufGrafik>().Any(g => g.IsEffectivelyVisible)
                           && Equals(ToolTip.GetTip(Rahmen()), Sprache.T("grafik_klick")));
        var rahmen = Rahmen();
        // Turns a point 10,10 inside the frame into window coordinates, because headless mouse
        // events are given relative to the window.
        var punkt = rahmen.TranslatePoint(new Point(10, 10), fenster)!.Value;
        fenster.MouseDown(punkt, MouseButton.Left);
        fenster.MouseUp(punkt, MouseButton.Left);
        var verlauf = await Dialog<VerlaufFenster>(fenster);
        Assert.Equal(Sprache.T("verlauf_fenster_titel", "Dokumente"), verlauf.Title);
    }

    [AvaloniaFact]
    public async Task Verlauf_und_Pruefen_des_Jobs()
    {
        var fenster = await Gesichert();
        Eintrag(fenster, "VerlaufEintrag");
        var verlauf = await Dialog<VerlaufFenster>(fenster);
        Assert.Single(Element<ListBox>(verlauf, "Liste").Items);
        verlauf.Close();

        Eintrag(fenster, "PruefenEintrag");
        var pruefen = await Dialog<PruefenFenster>(fenster);
        await pruefen.PruefenAsync();
        Assert.Empty(pruefen.Bericht!.Fehler);
        Assert.Equal(1, pruefen.Bericht.Pakete);
    }

    [AvaloniaFact]
    public async Task Backup_oeffnen_ohne_Job()
    {
        // Creates an archive in the target folder, so there is something to open even though no
        // job exists.
        await Archiv.OeffnenAsync(new LokalesZiel(Ziel), "geheimgeheim", null, true);
        var fenster = Fenster();
        Eintrag(fenster, "BackupOeffnenEintrag");
        var oeffnen = await Dialog<ArchivOeffnenFenster>(fenster);
        oeffnen.Setzen(Ziel, "geheimgeheim");
        Klick(oeffnen, "OeffnenKnopf");
        var wh = await Dialog<WiederherstellenFenster>(fenster);
        // The title carries the last folder name of Ziel, which is "ziel".
        Assert.Equal(Sprache.T("wh_fenster_titel", "ziel"), wh.Title);
    }

    [AvaloniaFact]
    public async Task Mail_Einstellungen_werden_gespeichert()
    {
        var fenster = Fenster();
        Eintrag(fenster, "MailEintrag");
        var mail = await Dialog<MailFenster>(fenster);
        mail.Setzen("ich@example.org", "127.0.0.1", 2525, MailSicherheit.Keine, "ich", "pw");
        mail.Speichern();
        await Warten(() => Einstellungen.Laden().Mail.Server == "127.0.0.1");
        // Saving a server also marks mail as active.
        Assert.True(Einstellungen.Laden().Mail.Aktiv);
    }

    [AvaloniaFact]
    public async Task Umzug_exportieren_und_laden()
    {
        var datei = Path.Combine(Wurzel, "umzug.fbsettings");
        JobsSchreiben(Job("Dokumente"));
        var fenster = Fenster();
        Eintrag(fenster, "ExportEintrag");
        var umzug = await Dialog<UmzugFenster>(fenster);
        umzug.Setzen(datei, "umzugumzug");
        umzug.Ausfuehren();
        var hinweis = await Dialog<FrageFenster>(fenster);
        Assert.Equal(Sprache.T("umzug_export_ok", ""), Element<TextBlock>(hinweis, "FrageText").Text);
        hinweis.Close();

        // Auf dem „neuen PC“: leeres Profil, dunkles Design aus der Datei.
        await Warten(() => !fenster.OwnedWindows.Any());
        // Empties the job list to act as a fresh profile. The file exported below then carries one
        // job, "Fotos", and the dark design.
        JobsSchreiben();
        var alt = Einstellungen.Laden();
        alt.Design = "dunkel";
        // Overwrites the file from the first half with settings that differ from the current
        // profile.
        Umzug.Exportieren(datei, "umzugumzug", new JobSpeicher { Jobs = { Job("Fotos") } }, alt);
        fenster = Fenster();
        Eintrag(fenster, "ImportEintrag");
        umzug = await Dialog<UmzugFenster>(fenster);
        // Eine Datei mit weniger Daten als Nonce und Prüfsumme ist kaputt, kein Absturz.
        var kurz = Path.Combine(Wurzel, "kurz.fbsettings");
        // Keeps the file's JSON envelope and only replaces the Daten field with too few bytes.
        var huelle = JsonNode.Parse(File.ReadAllText(datei))!;
        huelle["Daten"] = "AAAA";
        File.WriteAllText(kurz, huelle.ToJsonString());
        umzug.Setzen(kurz, "umzugumzug");
        umzug.Ausfuehren();
        // The error is shown in the same dialog. The next import of the intact file then succeeds
        // from it.
        Assert.Equal(Sprache.T("umzug_fehler_datei"), umzug.Fehler);
        umzug.Setzen(datei, "umzugumzug");
        umzug.Ausfuehren();
        hinweis = await Dialog<FrageFenster>(fenster);
        // The count 1 is the single imported job.
        Assert.Equal(Sprache.T("umzug_import_ok", 1), Element<TextBlock>(hinweis, "FrageText").Text);
        Assert.Equal("Fotos", Zeile(fenster, "Fotos").Name);
        Assert.True(Farben.IstDunkel);
        // The design is applied through static members, so it is set back to light for the tests
        // that follow.
        Farben.Anwenden("hell");
    }

    [AvaloniaFact]
    public async Task Umzug_wartet_auf_den_Lauf()
    {
        JobsSchreiben(Job("Dokumente"));
        var fenster = Fenster();
        Klick(fenster, "JetztKnopf");
        // The import menu is used while the run started by JetztKnopf is still going, so it
        // answers with the "run in progress" notice and not with the dialog.
        Eintrag(fenster, "ImportEintrag");
        var hinweis = await Dialog<FrageFenster>(fenster);
        Assert.Equal(Sprache.T("umzug_laeuft"), Element<TextBlock>(hinweis, "FrageText").Text);
        hinweis.Close();
        // Waits for the run to end before the test returns.
        await LaufFertig(fenster);
    }

    [AvaloniaFact]
    public async Task Schattenkopie_nur_unter_Windows()
    {
        var fenster = Fenster();
        Eintrag(fenster, "SchattenEintrag");
        var schatten = await Dialog<SchattenkopieFenster>(fenster);
        // The assertion expects the Windows-only notice as the dialog's status.
        Assert.Equal(Sprache.T("schatten_nur_windows"), schatten.Status);
    }

    [AvaloniaFact]
    public async Task Updates_neu_aktuell_und_Fehler()
    {
        var fenster = Fenster();
        async Task<string> Suchen(string antwort)
        {
            // An empty answer makes the loader throw with the message "weg". Any other answer is
            // returned as the server reply.
            Updates.Laden = _ => antwort == "" ? throw new HttpRequestException("weg") : Task.FromResult(antwort);
            Eintrag(fenster, "UpdatesEintrag");
            var frage = await Dialog<FrageFenster>(fenster);
            var text = Element<TextBlock>(frage, "FrageText").Text!;
            frage.Close();
            // Waits until the dialog is gone, so the next Dialog call does not find two
            // FrageFenster and fail in Single.
            await Warten(() => !fenster.OwnedWindows.Any());
            return text;
        }
        // Version 99.0.0 is newer than the app, so the dialog reports it and the update button
        // appears. An equal version reports "current", and the thrown error reports its message.
        Assert.Equal(Sprache.T("update_neu", "99.0.0", AppInfo.Version),
                     await Suchen("""{"version":"99.0.0","url":"https://example.org/neu"}"""));
        Assert.True(Element<Button>(fenster, "UpdateKnopf").IsVisible);
        Assert.Equal(Sprache.T("update_aktuell", AppInfo.Version), await Suchen($$"""{"version":"{{AppInfo.Version}}"}"""));
        Assert.Equal(Sprache.T("update_fehler", "weg"), await Suchen(""));

        // The shared setup saves UpdatesPruefen as false, so one click switches it on.
        Eintrag(fenster, "UpdatesAutoEintrag");
        Assert.True(Einstellungen.Laden().UpdatesPruefen);
        Assert.True(Element<MenuItem>(fenster, "UpdatesAutoEintrag").IsChecked);
    }

    [AvaloniaFact]
    public async Task Planer_prueft_taeglich_auf_Updates()
    {
        // Overwrites the setup's settings with automatic checks switched on, before the window
        // reads them.
        new Einstellungen { WillkommenGezeigt = true, UpdatesPruefen = true }.Sichern();
        Updates.Laden = _ => Task.FromResult("""{"version":"99.1.0"}""");
        var fenster = Fenster();
        fenster.PlanerStarten();
        await Warten(() => Element<Button>(fenster, "UpdateKnopf").IsVisible);
        Assert.Equal(Sprache.T("update_knopf", "99.1.0"), Element<Button>(fenster, "UpdateKnopf").Content);
        Assert.NotNull(Einstellungen.Laden().LetzteUpdatePruefung);
        // Stops the window and its planner before the test ends.
        await fenster.Beenden();
    }

    [AvaloniaFact]
    public void Autostart_Design_und_Sprache()
    {
        // An empty collection is assigned for this test. The finally block resets it to null so
        // later tests see the default again.
        Autostart.TestSpeicher = [];
        try
        {
            var fenster = Fenster();
            Assert.True(Element<MenuItem>(fenster, "AutostartEintrag").IsVisible);
            Eintrag(fenster, "AutostartEintrag");
            Assert.True(Autostart.IstAn);
            Assert.True(Element<MenuItem>(fenster, "AutostartEintrag").IsChecked);

            Eintrag(fenster, "DesignEintrag");
            Assert.True(Farben.IstDunkel);
            Assert.Equal("dunkel", Einstellungen.Laden().Design);
            Assert.Equal(Sprache.T("design_hell"), Element<MenuItem>(fenster, "DesignEintrag").Header);
            Eintrag(fenster, "DesignEintrag");
            Assert.False(Farben.IstDunkel);

            // The language is global, so it is restored after the test.
            var vorher = Sprache.Aktuell;
            Eintrag(fenster, "DeutschEintrag");
            Assert.Equal("Neuer Job …", Element<Button>(fenster, "NeuerJobKnopf").Content);
            // The tray area is created in German, so the check after switching to English shows
            // that its tooltip follows the change.
            var infobereich = new Infobereich(Application.Current!, fenster);
            Eintrag(fenster, "EnglischEintrag");
            Assert.Equal("New job …", Element<Button>(fenster, "NeuerJobKnopf").Content);
            // Last() takes the most recently added tray icon.
            Assert.Equal(Sprache.T("tray_bereit"), TrayIcon.GetIcons(Application.Current!)!.Last().ToolTipText);
            Assert.Equal("en", Einstellungen.Laden().Sprache);
            Sprache.Setzen(vorher);
            infobereich.Entfernen();
        }
        finally { Autostart.TestSpeicher = null; }
    }

    [AvaloniaFact]
    public async Task Ueber_mit_Lizenzen_und_Beenden()
    {
        var fenster = Fenster();
        Eintrag(fenster, "UeberEintrag");
        var ueber = await Dialog<UeberFenster>(fenster);
        Klick(ueber, "LizenzenKnopf");
        var lizenzen = await Dialog<LizenzFenster>(ueber);
        Assert.Contains("Avalonia", Element<TextBox>(lizenzen, "LizenzText").Text);
        lizenzen.Close();
        ueber.Close();

        var beendet = false;
        // Replaces the exit action, so the menu item only sets a flag instead of ending the test
        // process.
        fenster.BeendenAktion = () => beendet = true;
        Eintrag(fenster, "BeendenEintrag");
        await Warten(() => beendet);
    }
}
