/*
 * Drives the schedule, source-folder and target-folder parts of the job assistant window.
 * ZeitplanVorbereiten creates one toggle button per weekday and stores it in _tagKnoepfe, so it
 * must run before GewaehlteTage, NeuerPlan or ZeitplanSetzen, which read or overwrite those
 * buttons. NeuerPlan turns the current control states back into a Zeitplan. The folder methods
 * edit the _quellen list and redraw it through QuellenAnzeigen. LaufwerkAnzeigen shows the free
 * space of the target drive and swallows any error.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using FileBunker.Jobs;

namespace FileBunker;

public partial class JobAssistent : Window
{
    /// <summary>
    /// Step sequences: backup runs five steps and sync runs four, both ending with Plan and
    /// Zusammenfassung.
    /// </summary>
    private static readonly string[] BackupAblauf = { Quellen, Ziel, Passwort, Plan, Zusammenfassung };
    private static readonly string[] SyncAblauf = { SyncOrdnerSchritt, SyncLoeschen, Plan, Zusammenfassung };

    private void ZeitplanVorbereiten()
    {
        // A new job starts from an active plan; an existing job shows its stored plan.
        var plan = _neu ? new Zeitplan { Aktiv = true } : _job.Zeitplan;

        TageLabel.Text = Sprache.T("auto_tage");
        ZeitLabel.Text = Sprache.T("auto_zeit");

        PlanTexteSetzen();

        EinsteckenHaken.IsChecked = _job.BeimEinstecken;
        // Subscribed after the initial value is set, so only a user change marks the box as
        // touched.
        EinsteckenHaken.IsCheckedChanged += (_, _) => _einsteckenBeruehrt = true;

        AutostartHaken.Content = Sprache.T("autostart_haken");
        AutostartHaken.IsVisible = Autostart.Moeglich;

        // Neue Zeitpläne sind an, für den Rest entscheidet die gespeicherte Einstellung.
        AutostartHaken.IsChecked = _neu || Autostart.IstAn;

        JetztSichernHaken.Content = Sprache.T("jetzt_sichern_haken");
        foreach (var tag in Zeitplan.AlleTage())
        {
            var knopf = new ToggleButton
            {
                Content = PlanTexte.TagKurz(tag),
                MinWidth = 46,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                IsChecked = plan.Tage.Contains(tag),
            };
            knopf.Classes.Add("tag");
            _tagKnoepfe[tag] = knopf;
            TageLeiste.Children.Add(knopf);
        }

        // Minute counts minutes since midnight, e.g. 390 shows as 06:30.
        ZeitWahl.SelectedTime = TimeSpan.FromMinutes(plan.Minute);
        AutoHaken.IsChecked = plan.Aktiv;
        AutoHaken.IsCheckedChanged += (_, _) => PlanBereichAnzeigen();
        // Called once here so the enabled state matches the loaded plan before any click.
        PlanBereichAnzeigen();
    }

    /// <summary>Beschreibungen für Backup und für Synchronisation.</summary>
    private void PlanTexteSetzen()
    {
        AutoHaken.Content = Sprache.T(IstSync ? "sync_auto_haken" : "auto_haken");
        AutoHinweis.Text = Sprache.T(IstSync ? "sync_auto_hinweis" : "auto_hinweis");
        EinsteckenHaken.Content = Sprache.T(IstSync ? "sync_einstecken_haken" : "einstecken_haken");
        EinsteckenHinweis.Text = Sprache.T(IstSync ? "sync_einstecken_hinweis" : "einstecken_hinweis");
    }

    private void PlanBereichAnzeigen()
    {
        // IsChecked is nullable, so an undetermined state counts as off.
        var an = AutoHaken.IsChecked == true;
        PlanBereich.IsEnabled = an;
        PlanBereich.Opacity = an ? 1 : 0.5;
        AutostartHaken.IsEnabled = an;
    }

    private List<DayOfWeek> GewaehlteTage() =>
        _tagKnoepfe.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToList();

    private Zeitplan NeuerPlan() => new()
    {
        Aktiv = AutoHaken.IsChecked == true,
        Tage = GewaehlteTage(),
        Minute = (int)(ZeitWahl.SelectedTime ?? TimeSpan.FromHours(12)).TotalMinutes,
        GueltigAb = _job.Zeitplan.GueltigAb,
    };

    /// <summary>Setzt die Zeitplan-Felder und optional den Haken fürs Einstecken.</summary>
    public void ZeitplanSetzen(bool aktiv, IEnumerable<DayOfWeek> tage,
                               int minute, bool? einstecken = null)
    {
        // Null leaves the plug-in checkbox as it is.
        if (einstecken != null) EinsteckenHaken.IsChecked = einstecken;
        AutoHaken.IsChecked = aktiv;
        var menge = tage.ToList();
        // Every button is set, so days missing from tage are cleared; duplicates in tage do no
        // harm.
        foreach (var (tag, knopf) in _tagKnoepfe)
            knopf.IsChecked = menge.Contains(tag);
        ZeitWahl.SelectedTime = TimeSpan.FromMinutes(minute);
    }

    // --- Schritt 1 ---

    private void QuellenAnzeigen()
    {
        QuellenListe.ItemsSource = _quellen.ToList(); // neue Liste, sonst meldet sie nichts
    }

    private async Task OrdnerHinzufuegen()
    {
        var ordner = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Sprache.T("ordner_hinzufuegen"),
            AllowMultiple = true,
        });
        foreach (var o in ordner)
        {
            // Folders without a local path are skipped, and duplicates are compared ignoring case,
            // so C:\Daten and c:\daten are added once.
            if (o.TryGetLocalPath() is { } pfad &&
                !_quellen.Contains(pfad, StringComparer.OrdinalIgnoreCase))
                _quellen.Add(pfad);
        }
        // Redraws even when nothing was added, e.g. after the picker was cancelled.
        QuellenAnzeigen();

        // Noch kein Name: den ersten genommenen Ordnernamen vorschlagen.
        if (string.IsNullOrWhiteSpace(NameFeld.Text) && _quellen.Count > 0)
            NameFeld.Text = Path.GetFileName(
                Path.TrimEndingDirectorySeparator(_quellen[0]));
    }

    private void OrdnerEntfernen()
    {
        // Only a selected string entry is removed; with no selection nothing happens.
        if (QuellenListe.SelectedItem is string pfad)
        {
            _quellen.Remove(pfad);
            QuellenAnzeigen();
        }
    }

    /// <summary>
    /// Zielordner wählen. Ist der schon belegt, kommt der Jobname als Unterordner dahinter – so
    /// landet der Job in einem eigenen Ordner.
    /// </summary>
    private async Task ZielWaehlen()
    {
        var ordner = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Sprache.T("zielordner"),
        })).FirstOrDefault();
        // A cancelled picker or a folder with no local path leaves the target field unchanged.
        if (ordner?.TryGetLocalPath() is not { } pfad) return;

        // An empty folder, or a missing job name, keeps the chosen path; otherwise e.g. D:\Backup
        // with name "a/b" becomes D:\Backup\a_b.
        if (Directory.Exists(pfad)
            && Directory.EnumerateFileSystemEntries(pfad).Any()
            && !string.IsNullOrWhiteSpace(NameFeld.Text))
            pfad = Path.Combine(pfad, Dateiname(NameFeld.Text));

        ZielFeld.Text = pfad;
    }

    /// <summary>Macht aus dem Namen etwas, das als Ordnername geht.</summary>
    private static string Dateiname(string name) =>
        new(name.Trim().Select(z => Path.GetInvalidFileNameChars().Contains(z) ? '_' : z).ToArray());

    private void LaufwerkAnzeigen()
    {
        var anzeige = IstSync ? SyncLaufwerkText : LaufwerkText;
        // Cleared first, so every early return or exception leaves the display empty.
        anzeige.Text = "";
        try
        {
            var ziel = ZielEingabe();
            // Relative and UNC paths get no drive info.
            if (!Path.IsPathRooted(ziel) || ziel.StartsWith(@"\\")) return;
            var laufwerk = new DriveInfo(Path.GetPathRoot(ziel)!);
            // A drive that is not ready, such as an empty card reader, shows nothing.
            if (!laufwerk.IsReady) return;

            var frei = Anbindung.Groesse(laufwerk.AvailableFreeSpace);
            // Fixed disks and every other drive type fall back to the internal-drive text.
            anzeige.Text = laufwerk.DriveType switch
            {
                DriveType.Removable => Sprache.T("laufwerk_usb", frei),
                DriveType.Network => Sprache.T("laufwerk_netz", frei),
                _ => Sprache.T("laufwerk_intern", frei),
            };
        }
        catch { }
    }
}
