/*
 * Shows the run history of one backup job as a chart, a legend, a summary line and a detail list.
 * The constructor fills the localized labels through Sprache.T, gives the entries to the Grafik
 * control, and counts backups and restores inside the chart's day range. Selecting a row shows
 * that run's message and details. DauerText turns seconds into a short duration text and is also
 * used for the summary's average. The _sync flag picks sync-specific texts and leaves the restore
 * symbol out of the legend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using FileBunker.Jobs;

namespace FileBunker;

/// <summary>
/// Verlauf eines Jobs: alle letzten Läufe mit Dauer und Ergebnis - wie die einzelnen
/// Sicherungen ausgegangen sind und wie lange sie gedauert haben, oben als kleine Grafik,
/// darunter eine Liste mit den Details.
/// </summary>
public partial class VerlaufFenster : Window
{
    /// <summary>
    /// Runs the main constructor with a new BackupJob and an empty entry list, so the window opens
    /// with the empty-list text showing.
    /// </summary>
    public VerlaufFenster() : this(new BackupJob(), []) { }

    private readonly bool _sync;

    public VerlaufFenster(BackupJob job, IReadOnlyList<VerlaufEintrag> eintraege)
    {
        InitializeComponent();
        Title = Sprache.T("verlauf_fenster_titel", job.Name);
        KopfUnter.Text = job.IstSync ? new JobZeile(job).ZielText : job.Ziel;
        KopfTitel.Text = Sprache.T("verlauf_titel", job.Name);
        SpalteZeit.Text = Sprache.T("verlauf_zeit");
        SpalteDauer.Text = Sprache.T("verlauf_dauer");
        SpalteErgebnis.Text = Sprache.T("verlauf_ergebnis");
        SpalteDateien.Text = Sprache.T("verlauf_dateien");
        SpalteGroesse.Text = Sprache.T("verlauf_groesse");
        SpalteNeu.Text = Sprache.T("verlauf_neu");
        SchliessenKnopf.Content = Sprache.T("schliessen");
        LeerText.Text = Sprache.T("verlauf_leer");

        GrafikTitel.Text = Sprache.T("grafik_titel");
        Grafik.Eintraege = eintraege;
        // Start of the chart's range at midnight, with today counted as one day: with Tage = 7, it
        // is today minus six days.
        var seit = DateTime.Today.AddDays(1 - Grafik.Tage);
        // Must be set before the period text and LegendeAufbauen, because both read it.
        _sync = job.IstSync;
        GrafikZeitraum.Text = Sprache.T(_sync ? "grafik_zeitraum_sync" : "grafik_zeitraum",
            Grafik.Tage,
            eintraege.Count(e => e.Art != VerlaufArt.Wiederherstellung && e.Start >= seit),
            eintraege.Count(e => e.Art == VerlaufArt.Wiederherstellung && e.Start >= seit));
        LegendeAufbauen();

        var zeilen = eintraege.Select(e => new VerlaufZeile(e)).ToList();
        Liste.ItemsSource = zeilen;
        LeerText.IsVisible = zeilen.Count == 0;

        if (zeilen.Count > 0)
        {
            // Restores are left out of the counts and the average. The last text argument is the
            // number of restores, found as total minus backups.
            var sicherungen = eintraege.Where(e => e.Art != VerlaufArt.Wiederherstellung).ToList();
            var ok = sicherungen.Count(e => e.Status == JobStatus.Ok);
            // An aborted run counts as an error, the same as a failed one.
            var fehler = sicherungen.Count(e => e.Status is JobStatus.Fehler or JobStatus.Abgebrochen);
            // Only successful backups feed the average. DefaultIfEmpty(0) stops Average from
            // throwing when there are none, so the text then shows "0 s".
            var schnitt = DauerText(sicherungen.Where(e => e.Status == JobStatus.Ok).Select(e => e.Sekunden).DefaultIfEmpty(0).Average());
            SummeText.Text = Sprache.T(_sync ? "verlauf_summe_sync" : "verlauf_summe", sicherungen.Count, ok, fehler, schnitt, eintraege.Count - sicherungen.Count);
        }

        Liste.SelectionChanged += (_, _) => DetailsZeigen();
        SchliessenKnopf.Click += (_, _) => Close();
    }

    /// <summary>
    /// Die Erklärung der Farben und Formen unter der Grafik: Farbe je nach Ergebnis,
    /// Raute für Wiederherstellungen, dazu ein Hinweis zur Höhe der Balken.
    /// </summary>
    private void LegendeAufbauen()
    {
        // Clears old items so the legend is not doubled if it is built again.
        Legende.Children.Clear();
        Feld("gruen", Sprache.T(_sync ? "grafik_ok_sync" : "grafik_ok"), false);
        Feld("gelb", Sprache.T("grafik_warnung"), false);
        Feld("rot", Sprache.T("grafik_fehler"), false);
        if (!_sync)
            Feld("wh", Sprache.T("grafik_wh"), true);
        Legende.Children.Add(new TextBlock { Text = Sprache.T(_sync ? "grafik_hoehe_sync" : "grafik_hoehe"), FontSize = 11, Classes = { "grau" } });
    }

    /// <summary>
    /// Ein Farbfeld mit Beschriftung. Wiederherstellungen erscheinen als Raute.
    /// </summary>
    private void Feld(string farbe, string text, bool raute)
    {
        var feld = new Border
        {
            Width = raute ? 9 : 10, Height = raute ? 9 : 10,
            CornerRadius = new CornerRadius(raute ? 1 : 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            RenderTransform = raute ? new RotateTransform(45) : null,
        };
        // Binds to the resource "Farbe." plus the colour name, such as "Farbe.gruen", so the fill
        // follows any change to that resource.
        feld.Bind(Border.BackgroundProperty, feld.GetResourceObservable("Farbe." + farbe));
        Legende.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 16, 0),
            Children =
            {
                feld,
                new TextBlock { Text = text, FontSize = 11, Classes = { "grau" } },
            },
        });
    }

    private void DetailsZeigen()
    {
        // Removing the selection hides the detail text.
        if (Liste.SelectedItem is not VerlaufZeile zeile) { DetailText.IsVisible = false; return; }
        var e = zeile.Eintrag;
        var text = e.Meldung;
        if (e.Details.Count > 0)
            text += "\n\n" + string.Join("\n", e.Details.Select(d => "- " + d.Split('\n')[0].Trim()));
        DetailText.Text = text;
        DetailText.IsVisible = true;
    }

    public static string DauerText(double sekunden)
    {
        // Negative values are set to 0. For example, 75 gives "1 min 15 s", and 3725 gives "1 h 02
        // min" with the seconds dropped.
        var span = TimeSpan.FromSeconds(Math.Max(0, sekunden));
        if (span.TotalMinutes < 1) return $"{span.Seconds} s";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} min {span.Seconds:00} s";
        return $"{(int)span.TotalHours} h {span.Minutes:00} min";
    }
}
