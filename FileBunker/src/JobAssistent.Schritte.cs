using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FileBunker.Jobs;
using FileBunker.Kern;

namespace FileBunker;

/// <summary>
/// Führt durch einen Job — Backup oder Dateispiegelung, die Entscheidung fällt auf der ersten Seite. Neu
/// anlegen oder einen vorhandenen ändern. Quellen und Ziel auswählen, Plan wählen, fertig.
/// </summary>
public partial class JobAssistent : Window
{
    /// <summary>
    /// Ausnahmen setzen, auch vorab. Auf der Sync-Unterseite hat der Job ein eigenes Ausnahmenfeld.
    /// </summary>
    public void AusnahmenSetzen(IEnumerable<string> regeln)
    {
        _ausnahmen = regeln.ToList();
        AusnahmenText.Text = SyncAusnahmenText.Text = _ausnahmen.Count == 0
            ? "" : Sprache.T("ausnahmen_anzahl", _ausnahmen.Count);
    }

    private async Task AusnahmenBearbeiten()
    {
        var regeln = await new AusnahmenFenster(_ausnahmen).ShowDialog<List<string>?>(this);
        if (regeln != null)
            AusnahmenSetzen(regeln);
    }

    /// <summary>Bildschirm vorbelegen, auch vorab.</summary>
    public void Setzen(string name, IEnumerable<string> quellen, string ziel, string passwort)
    {
        NameFeld.Text = name;
        _quellen.Clear();
        _quellen.AddRange(quellen);
        QuellenAnzeigen();
        ZielFeld.Text = ziel;
        PasswortFeld.Text = passwort;
        Passwort2Feld.Text = passwort;
        NotiertHaken.IsChecked = true;
        FehlerText.Text = "";
    }

    /// <summary>
    /// Art vorbelegen, auch vorab — wer einen Sync meint, findet die Spiegelung ausgewählt.
    /// Gewählt wird die Art auf der ersten Unterseite des Assistenten.
    /// </summary>
    public void ArtWaehlen(JobArt art)
    {
        ArtBackupWahl.IsChecked = art == JobArt.Backup;
        ArtSyncWahl.IsChecked   = art == JobArt.Sync;
    }

    /// <summary>
    /// "Spiegelung" vorbelegen, auch vorab — Name, Quelle und Ziel.
    /// </summary>
    public void SyncSetzen(string name, string quelle, string ziel)
    {
        SyncNameFeld.Text = name;
        SyncQuelleFeld.Text = quelle;
        SyncZielFeld.Text = ziel;
        FehlerText.Text = "";
    }

    /// <summary>
    /// Die Löschregel einer Spiegelung vorbelegen, auch vorab.
    /// </summary>
    public void LoeschenSetzen(SpiegelLoeschen regel, int tage = 30)
    {
        PapierkorbWahl.IsChecked = regel == SpiegelLoeschen.Papierkorb;
        LoeschenWahl.IsChecked   = regel == SpiegelLoeschen.Loeschen;
        NieWahl.IsChecked        = regel == SpiegelLoeschen.Nie;
        PapierkorbTageFeld.Value = tage;
    }

    /// <summary>Nummer des aktuellen Schritts — die Wahl der Art wird nicht mitgezählt.</summary>
    public int Schritt => _ablauf.Take(_index + 1).Count(s => s != Art);
    public string SchrittName => AktuellerSchritt;

    /// <summary>Das Ergebnis des Assistenten — gesetzt, sobald der letzte Schritt bestätigt wurde.</summary>
    public BackupJob? Ergebnis { get; private set; }

    /// <summary>Der stehende Fehler (leer, wenn kein Fehler steht).</summary>
    public string Fehler => FehlerText.Text ?? "";

    // ----- Weiter -----

    public void Weiter()
    {
        var fehler = Pruefen(AktuellerSchritt);
        FehlerText.Text = fehler ?? "";
        if (fehler != null)
            return;
        if (AktuellerSchritt == Art)
        {
            // Die Wahl entscheidet den ganzen Ablauf: Art ist der erste Schritt, der Folgende anders.
            _art = ArtSyncWahl.IsChecked == true ? JobArt.Sync : JobArt.Backup;
            // Rebuilding the flow here means the Art step decides which page list follows;
            // switching the type later and coming back through this step swaps the whole sequence.
            _ablauf = Ablauf(true);
        }
        // On the last page of the flow there is no next page, so Weiter saves instead of
        // advancing.
        if (_index < _ablauf.Count - 1)
        {
            Zeigen(_index + 1);
            return;
        }
        // Ergebnis is set before Close so a caller reading the property after the dialog gets the
        // same job that was passed to Close.
        Ergebnis = Uebernehmen();
        Close(Ergebnis);
    }

    // ----- einen Schritt zeigen -----

    private void Zeigen(int index)
    {
        // Clamping keeps the index inside the current flow, which can be shorter after the type is
        // chosen.
        _index = Math.Clamp(index, 0, _ablauf.Count - 1);
        var schritt = AktuellerSchritt;
        FehlerText.Text = "";
        SchrittArt.IsVisible          = schritt == Art;
        Schritt1.IsVisible            = schritt == Quellen;
        Schritt2.IsVisible            = schritt == Ziel;
        Schritt3.IsVisible            = schritt == Passwort;
        Schritt4.IsVisible            = schritt == Plan;
        Schritt5.IsVisible            = schritt == Zusammenfassung;
        SyncOrdner.IsVisible          = schritt == SyncOrdnerSchritt;
        SyncLoeschenSchritt.IsVisible = schritt == SyncLoeschen;
        Title = Sprache.T(schritt == Art           ? "assistent_titel_neu_job"
                          : _neu ? IstSync ? "assistent_titel_neu_sync" : "assistent_titel_neu"
                                 : IstSync ? "assistent_titel_bearbeiten_sync" : "assistent_titel_bearbeiten");
        SchrittText.Text = schritt == Art
            ? Sprache.T("assistent_titel_neu_job")
            : Sprache.T("schritt", Schritt, AnzahlSchritte);
        SchrittTitel.Text = Sprache.T(schritt switch
        {
            Art           => "schritt_art_titel",
            Quellen => "schritt1_titel",
            Ziel => "schritt2_titel",
            Passwort => "schritt3_titel",
            Plan => IstSync ? "sync_schritt3_titel" : "schritt4_titel",
            SyncOrdnerSchritt => "sync_schritt1_titel",
            SyncLoeschen      => "sync_schritt2_titel",
            _                 => "schritt5_titel"
        });
        ZurueckKnopf.IsEnabled = _index > 0;
        WeiterKnopf.Content = Sprache.T(_index == _ablauf.Count - 1 ? "speichern" : "weiter");
        if (schritt is Ziel or SyncOrdnerSchritt)
            LaufwerkAnzeigen();                       // steckt der Datenträger schon, bevor man sucht?
        if (schritt == Plan)
        {
            PlanTexteSetzen();
            // Der Haken folgt dem Ziel — aber nur, solange man ihn nicht selbst angefasst hat.
            if (_neu && !_einsteckenBeruehrt)
            {
                // Only a new job gets this default; an existing job keeps its stored plug-in
                // setting.
                EinsteckenHaken.IsChecked = ZielSuche.IstWechseldatentraeger(ZielEingabe());
                // The assignment above fires the checkbox's change handler, so the touched flag is
                // reset to keep the target-driven default active on later visits.
                _einsteckenBeruehrt = false;          // das Setzen eben zählt nicht als Eingriff
            }
        }
        if (schritt == Zusammenfassung)
            ZusammenfassungAnzeigen();
    }

    private string ZielEingabe() =>
        (IstSync ? SyncZielFeld.Text : ZielFeld.Text)?.Trim() ?? "";

    // ----- Prüfung Schritt für Schritt -----

    private string? Pruefen(string schritt)
    {
        switch (schritt)
        {
            case Quellen:
                if (string.IsNullOrWhiteSpace(NameFeld.Text))
                    return Sprache.T("fehler_name");
                if (_quellen.Count == 0)
                    return Sprache.T("fehler_quelle");
                var fehlt = _quellen.FirstOrDefault(q => !Directory.Exists(q));
                return fehlt != null ? Sprache.T("fehler_quelle_fehlt", fehlt) : null;
            case Ziel:
                var ziel = (ZielFeld.Text ?? "").Trim();
                // A relative path would resolve against the working directory, so only rooted
                // paths are accepted.
                if (ziel.Length == 0 || !Path.IsPathRooted(ziel))
                    return Sprache.T("fehler_ziel");
                var laufwerk = Path.GetPathRoot(ziel) ?? "";
                // The root must exist, so a target on an unplugged drive fails here with the drive
                // named, rather than at the first run.
                if (!Directory.Exists(laufwerk))
                    return Sprache.T("fehler_ziel_laufwerk", laufwerk);
                // Ein Ziel innerhalb einer Quelle würde die eigene Sicherung mitsichern.
                var zielVoll = Normal(ziel);
                // Both sides go through Normal, which appends a separator, so "D:\Daten2" is not
                // treated as lying inside "D:\Daten". The comparison ignores case.
                if (_quellen.Any(q => zielVoll.StartsWith(Normal(q), StringComparison.OrdinalIgnoreCase)))
                    return Sprache.T("fehler_ziel_in_quelle");
                return null;
            case Passwort:
                // When the password area is hidden, no password is asked for, so this step always
                // passes.
                if (!PasswortBereich.IsVisible)
                    return null;
                var pw = PasswortFeld.Text ?? "";
                // Passwords shorter than eight characters are refused; the length is checked
                // before the match so the short-password message takes priority.
                if (pw.Length < 8)
                    return Sprache.T("fehler_passwort_kurz");
                if (pw != Passwort2Feld.Text)
                    return Sprache.T("fehler_passwort_gleich");
                // The user must confirm having noted the password; the check is explicit because
                // IsChecked can also be null.
                if (NotiertHaken.IsChecked != true)
                    return Sprache.T("fehler_passwort_notiert");
                return null;
            case SyncOrdnerSchritt:
                if (string.IsNullOrWhiteSpace(SyncNameFeld.Text))
                    return Sprache.T("fehler_name");
                var squelle = (SyncQuelleFeld.Text ?? "").Trim();
                // Ordner wählt man, getippt wird selten — ein Pfad, der so nicht da ist, ist ein Tippfehler.
                if (squelle.Length == 0 || !Path.IsPathRooted(squelle) || !Directory.Exists(squelle))
                    return Sprache.T("fehler_sync_quelle");
                var sziel = (SyncZielFeld.Text ?? "").Trim();
                if (sziel.Length == 0 || !Path.IsPathRooted(sziel))
                    return Sprache.T("fehler_ziel");
                var slaufwerk = Path.GetPathRoot(sziel) ?? "";
                if (!Directory.Exists(slaufwerk))
                    return Sprache.T("fehler_ziel_laufwerk", slaufwerk);
                // Ist das Ziel das Laufwerk selbst, griffen Löschregel und Papierkorb in den Stammordner
                // des Laufwerks hinein.
                if (Normal(sziel).Equals(Normal(slaufwerk), StringComparison.OrdinalIgnoreCase))
                    return Sprache.T("fehler_sync_laufwerk");
                // Ordner innerhalb des Ordners greifen einander sonst an, wie bei einer Sicherung.
                if (Normal(sziel).StartsWith(Normal(squelle), StringComparison.OrdinalIgnoreCase) ||
                    Normal(squelle).StartsWith(Normal(sziel), StringComparison.OrdinalIgnoreCase))
                    return Sprache.T("fehler_sync_gleich");
                return null;
            case Plan:
                // An automatic plan with no weekday chosen would never run, so it is refused.
                return AutoHaken.IsChecked == true && GewaehlteTage().Count == 0
                    ? Sprache.T("fehler_keine_tage") : null;
        }
        // Steps without rules, such as Art and the summary, always pass.
        return null;
    }

    // ----- aus dem Bildschirm ein Auftrag -----

    private static string Normal(string pfad) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(pfad)) + Path.DirectorySeparatorChar;

    private BackupJob Uebernehmen()
    {
        _job.Art        = _art;
        // Ausnahmen gehören dem Job, ob Sicherung oder Spiegelung.
        _job.Ausnahmen  = new List<string>(_ausnahmen);

        string ziel;
        if (IstSync)
        {
            // Die Spiegelung hat eine Quelle, keine Kopien — Kopienzahl, Aufbewahrung, Passwort fehlen in der
            // Form; sie bleiben, wie sie im Job stehen.
            _job.Name      = SyncNameFeld.Text!.Trim();
            _job.Quellen   = new List<string> { SyncQuelleFeld.Text!.Trim() };
            ziel           = SyncZielFeld.Text!.Trim();
            _job.SyncLoeschen  = GewaehlteLoeschregel();
            // If the days field is empty, 30 is used, matching the default in LoeschenSetzen.
            _job.PapierkorbTage = (int)(PapierkorbTageFeld.Value ?? 30);
        }
        else
        {
            _job.Name      = NameFeld.Text!.Trim();
            _job.Quellen   = new List<string>(_quellen);
            ziel           = ZielFeld.Text!.Trim();
            // An empty field counts as 30; zero is shown in the summary as "all".
            _job.Versionen = (int)(VersionenFeld.Value ?? 30);
            // Frisch bauen statt ändern: die Staffel kommt ganz aus den Feldern.
            _job.Staffel   = StaffelWahl.IsChecked == true ? NeueStaffel() : null;
            if (PasswortBereich.IsVisible)      // nur dann wurde ein Passwort abgefragt
                _job.PasswortGeschuetzt = Passwortschutz.Schuetzen(PasswortFeld.Text);
        }

        // ZielKennung und ZielRelativ gehören zum bisherigen Ziel: ändert sich das Ziel, werden sie geleert,
        // damit kein anderer Datenträger für den gewählten gehalten wird.
        if (!string.Equals(ziel, _job.Ziel, StringComparison.OrdinalIgnoreCase))
        {
            _job.ZielKennung = "";
            _job.ZielRelativ = "";
        }
        _job.Ziel            = ziel;
        _job.BeimEinstecken  = EinsteckenHaken.IsChecked == true;

        var zeitplan = NeuerPlan();
        // A new job, or a changed rule, starts counting from now, so runs missed before saving are
        // not caught up. An unchanged rule keeps its old start point.
        if (!zeitplan.GleicheRegel(_job.Zeitplan) || _neu)
            zeitplan.GueltigAb = DateTime.Now;        // übergehen, nicht nachholen
        _job.Zeitplan = zeitplan;

        // Der Haken "beim Anmelden starten" wird nur mit eingerichtetem Plan angeboten. Nur bei einer
        // wirklichen Änderung anfassen.
        if (AutostartHaken.IsVisible && zeitplan.Aktiv && AutostartHaken.IsChecked != Autostart.IstAn)
            Autostart.Setzen(AutostartHaken.IsChecked == true);
        return _job;
    }

    // ----- Spiegelung: Seiten, Auswahl, Löschregel -----

    /// <summary>Alles einrichten, was nur die Spiegelung braucht — ihre Seiten, ihre Wahl, ihre Regeln.</summary>
    private void SyncVorbereiten()
    {
        ArtBackupTitel.Text = Sprache.T("art_backup");
        ArtBackupText.Text  = Sprache.T("art_backup_text");
        ArtSyncTitel.Text   = Sprache.T("art_sync");
        ArtSyncText.Text    = Sprache.T("art_sync_text");
        HinweiseSetzen(ArtHinweise, "art_tipp");
        ArtBackupWahl.IsChecked = _art == JobArt.Backup;
        ArtSyncWahl.IsChecked   = _art == JobArt.Sync;
        // The handlers are attached once per window; calling this method a second time would
        // attach them twice.
        ArtBackupWahl.IsCheckedChanged += (_, _) => ArtKartenFaerben();
        ArtSyncWahl.IsCheckedChanged   += (_, _) => ArtKartenFaerben();
        ArtKartenFaerben();

        SyncNameLabel.Text   = Sprache.T("job_name");
        SyncNameFeld.PlaceholderText = Sprache.T("job_name_beispiel");
        SyncQuelleLabel.Text = Sprache.T("sync_quelle");
        SyncZielLabel.Text   = Sprache.T("sync_ziel");
        SyncPfeil.Text       = Sprache.T("sync_pfeil");
        SyncQuelleKnopf.Content = SyncZielKnopf.Content = Sprache.T("durchsuchen");
        SyncAusnahmenKnopf.Content = Sprache.T("ausnahmen_knopf");
        HinweiseSetzen(SyncOrdnerHinweise, "sync_ziel_hinweis");
        SyncZielFeld.PlaceholderText = Sprache.T("sync_ziel_beispiel");
        // For a backup job the sync fields stay empty, so switching the type on the first page
        // starts with a blank mirror form.
        if (_job.IstSync)
        {
            SyncNameFeld.Text   = _job.Name;
            SyncQuelleFeld.Text = _job.Quellen.FirstOrDefault() ?? "";
            SyncZielFeld.Text   = _job.Ziel;
        }
        SyncQuelleKnopf.Click += async (_, _) => await SyncQuelleWaehlen();
        SyncZielKnopf.Click   += async (_, _) => await SyncZielWaehlen();

        // Die Löschregel.
        PapierkorbWahl.Content = Sprache.T("sync_papierkorb");
        PapierkorbText.Text    = Sprache.T("sync_papierkorb_text");
        PapierkorbNachText.Text = Sprache.T("sync_papierkorb_nach");
        PapierkorbTageText.Text = Sprache.T("sync_papierkorb_tage");
        LoeschenWahl.Content   = Sprache.T("sync_loeschen");
        LoeschenText.Text      = Sprache.T("sync_loeschen_text");
        NieWahl.Content        = Sprache.T("sync_nie");
        NieText.Text           = Sprache.T("sync_nie_text");
        HinweiseSetzen(SyncLoeschenHinweise, "sync_loeschen_hinweis");
        // The stored rule is applied before the handler below is attached, so the enabled state is
        // set directly afterwards.
        LoeschenSetzen(_job.SyncLoeschen, _job.PapierkorbTage);
        PapierkorbWahl.IsCheckedChanged += (_, _) =>
            PapierkorbTageFeld.IsEnabled = PapierkorbWahl.IsChecked == true;
        PapierkorbTageFeld.IsEnabled = PapierkorbWahl.IsChecked == true;
    }

    /// <summary>Hinweiszeilen aus einem Text mit "|" als Aufzählung in den Kasten setzen.</summary>
    private static void HinweiseSetzen(StackPanel kasten, string schluessel)
    {
        kasten.Children.Clear();
        // Each "|"-separated segment becomes its own bullet row; a text without "|" gives a single
        // row.
        foreach (var zeile in Sprache.T(schluessel).Split('|'))
        {
            var reihe = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*") };
            reihe.Children.Add(new TextBlock { Text = "•", Classes = { "grau" } });
            var text = new TextBlock { Text = zeile, Classes = { "grau" }, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(text, 1);
            reihe.Children.Add(text);
            kasten.Children.Add(reihe);
        }
    }

    /// <summary>Art-Kacheln: die gewählte Karte wird hervorgehoben.</summary>
    private void ArtKartenFaerben()
    {
        ArtBackupKarte.Classes.Set("an", ArtBackupWahl.IsChecked == true);
        ArtSyncKarte.Classes.Set("an", ArtSyncWahl.IsChecked == true);
    }

    /// <summary>Welche Löschregel am Bildschirm gewählt ist.</summary>
    private SpiegelLoeschen GewaehlteLoeschregel() =>
        LoeschenWahl.IsChecked == true ? SpiegelLoeschen.Loeschen
        : NieWahl.IsChecked == true     ? SpiegelLoeschen.Nie
        :                                 SpiegelLoeschen.Papierkorb;

    /// <summary>Die Löschregel in einem Satz — wiederverwendet für Übersicht und Zusammenfassung.</summary>
    public static string LoeschregelText(SpiegelLoeschen regel, int tage) => regel switch
    {
        SpiegelLoeschen.Loeschen => Sprache.T("sync_regel_loeschen"),
        SpiegelLoeschen.Nie      => Sprache.T("sync_regel_nie"),
        _                        => tage > 0 ? Sprache.T("sync_regel_papierkorb", tage)
                                              : Sprache.T("sync_regel_papierkorb_immer"),
    };

    /// <summary>Die Quelle wählen — der Name folgt ihr, solange man ihn nicht selbst eingetragen hat.</summary>
    private async Task SyncQuelleWaehlen()
    {
        var ordner = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Sprache.T("sync_quelle"),
        })).FirstOrDefault();
        // A folder with no local path, or a cancelled picker, leaves the field unchanged.
        var pfad = ordner?.TryGetLocalPath();
        if (pfad == null)
            return;
        SyncQuelleFeld.Text = pfad;
        // The name is only filled from the folder when it is empty, so a name the user typed is
        // kept.
        if (string.IsNullOrWhiteSpace(SyncNameFeld.Text))
            SyncNameFeld.Text = Path.GetFileName(Path.TrimEndingDirectorySeparator(pfad));
    }

    /// <summary>
    /// Das Ziel wählen. Ist der gewählte Ordner nicht leer und heißt nicht wie die Quelle, wird der Name
    /// der Quelle angehängt.
    /// </summary>
    private async Task SyncZielWaehlen()
    {
        var ordner = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Sprache.T("sync_ziel"),
        })).FirstOrDefault();
        var pfad = ordner?.TryGetLocalPath();
        if (pfad == null)
            return;
        var quelleName = Path.GetFileName(Path.TrimEndingDirectorySeparator((SyncQuelleFeld.Text ?? "").Trim()));
        // The source's folder name is appended only if the chosen target already has content and
        // is not already named like the source. For example, with source "C:\Fotos" and a
        // non-empty "E:\Sicherung", the target becomes "E:\Sicherung\Fotos".
        if (quelleName.Length > 0 && Directory.Exists(pfad) &&
            Directory.EnumerateFileSystemEntries(pfad).Any() &&     // ein leerer Ordner ist selbst gemeint
            !Path.GetFileName(Path.TrimEndingDirectorySeparator(pfad)).Equals(quelleName, StringComparison.OrdinalIgnoreCase))
            pfad = Path.Combine(pfad, quelleName);
        SyncZielFeld.Text = pfad;
    }
    private Aufbewahrung NeueStaffel() =>
        Aufbewahrung.Staffel(
            (int)(TageFeld.Value     ?? 7),
            (int)(WochenFeld.Value   ?? 4),
            (int)(MonateFeld.Value   ?? 12),
            (int)(JahreFeld.Value    ?? 0),
            (int)(AlleTageFeld.Value ?? 2));

    private void AufbewahrungAnzeigen()
    {
        var staffel = StaffelWahl.IsChecked == true;
        StaffelBereich.IsEnabled = staffel;
        StaffelBereich.Opacity = staffel ? 1 : 0.5;
        // "Alle N Tage" ist Staffel-Sache: ohne Staffel gibt es diese Schicht nicht.
        AlleTageFeld.IsEnabled = staffel;
        AlleTageText.Opacity = staffel ? 1 : 0.5;
        // Die Anzahl gilt nur ohne Staffel.
        VersionenFeld.IsEnabled = !staffel;
    }

    /// <summary>Bildschirm vorbelegen — für den Assistenten, der einen vorhandenen Job zum Ändern holt.</summary>
    public void AufbewahrungSetzen(Aufbewahrung? staffel, int anzahl = 30)
    {
        VersionenFeld.Value = anzahl;
        if (staffel != null)
        {
            AlleTageFeld.Value = staffel.AlleTage;
            TageFeld.Value  = staffel.Tage;
            WochenFeld.Value = staffel.Wochen;
            MonateFeld.Value = staffel.Monate;
            JahreFeld.Value = staffel.Jahre;
        }
        // Both radio buttons are set explicitly, so exactly one of them reflects whether a staffel
        // is present.
        StaffelWahl.IsChecked = staffel != null;
        AnzahlWahl.IsChecked = staffel == null;
        AufbewahrungAnzeigen();
    }

    // ----- Zusammenfassung -----

    private void ZusammenfassungAnzeigen()
    {
        // Der Zeitplan wird auch hier auf einen Blick gezeigt.
        var plan = PlanTexte.Regel(NeuerPlan()) + (EinsteckenHaken.IsChecked == true ? Sprache.T("plan_und_einstecken") : "");
        JetztSichernHaken.Content = Sprache.T(IstSync ? "sync_jetzt_haken" : "jetzt_sichern_haken");
        if (IstSync)
        {
            // Bei der Spiegelung steht Quelle → Ziel, Löschregel statt Kopienzahl.
            ZusammenfassungText.Text = Sprache.T("sync_zusammenfassung",
                SyncNameFeld.Text?.Trim() ?? "", SyncQuelleFeld.Text?.Trim() ?? "",
                SyncZielFeld.Text?.Trim() ?? "",
                LoeschregelText(GewaehlteLoeschregel(), (int)(PapierkorbTageFeld.Value ?? 30)), plan);
        }
        else
        {
            var kopien = (int)(VersionenFeld.Value ?? 30);
            ZusammenfassungText.Text = Sprache.T(
                "zusammenfassung",
                NameFeld.Text?.Trim() ?? "",
                string.Join(", ", _quellen),
                ZielFeld.Text?.Trim() ?? "",
                StaffelWahl.IsChecked == true ? PlanTexte.Aufbewahrung(NeueStaffel())
                                     : (kopien == 0 ? Sprache.T("alle") : kopien.ToString()),
                plan);
        }
        // The exceptions line is only added when there are exceptions, so the summary stays short
        // otherwise.
        if (_ausnahmen.Count > 0)
            ZusammenfassungText.Text += "\n" + Sprache.T("zusammenfassung_ausnahmen", string.Join(", ", _ausnahmen));
    }
}
