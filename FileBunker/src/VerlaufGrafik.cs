/*
 * Draws a bar chart of history entries in an Avalonia control, one column per calendar day from
 * ErsterTag through today. Render groups the entries with AmTag, scales each day's NeueBytes sum
 * against the largest day, colours the bar by status and draws a diamond above any day with
 * restores. Moving the pointer maps its x position to a day with TagUnter and sets TagText as the
 * tooltip. Changing Eintraege or Tage, or the theme variant, triggers a redraw.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using FileBunker.Jobs;

namespace FileBunker;

/// <summary>
/// Die Läufe der letzten Tage als Säulen, eine je Tag: die Höhe nach den neu gesicherten (beim
/// Spiegeln kopierten) Daten, die Farbe nach dem schlechtesten Ergebnis des Tages.
/// Wiederherstellungen stehen als Raute darüber.
/// </summary>
public class VerlaufGrafik : Control
{
    public static readonly StyledProperty<IReadOnlyList<VerlaufEintrag>?> EintraegeProperty =
        AvaloniaProperty.Register<VerlaufGrafik, IReadOnlyList<VerlaufEintrag>?>(nameof(Eintraege));

    public static readonly StyledProperty<int> TageProperty =
        AvaloniaProperty.Register<VerlaufGrafik, int>(nameof(Tage), 14);

    /// <summary>
    /// Registering both properties with AffectsRender makes any change to them invalidate the
    /// drawing.
    /// </summary>
    static VerlaufGrafik() => AffectsRender<VerlaufGrafik>(EintraegeProperty, TageProperty);

    public VerlaufGrafik()
    {
        // Die Farben folgen dem Design (Farben.Anwenden setzt auch die Themenvariante).
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
        PointerMoved += (_, e) => ToolTip.SetTip(this, TagText(TagUnter(e.GetPosition(this).X)));
    }

    public IReadOnlyList<VerlaufEintrag>? Eintraege
    {
        get => GetValue(EintraegeProperty);
        set => SetValue(EintraegeProperty, value);
    }

    /// <summary>Wie viele Tage gezeigt werden, heute eingeschlossen.</summary>
    public int Tage
    {
        get => GetValue(TageProperty);
        set => SetValue(TageProperty, value);
    }

    /// <summary>
    /// With Tage = 14 the first day lies 13 days before today, so index 13 is today.
    /// </summary>
    private DateTime ErsterTag => DateTime.Today.AddDays(1 - Tage);

    /// <summary>Die Einträge eines Tages, 0 ist der älteste gezeigte.</summary>
    private List<VerlaufEintrag> AmTag(int tag)
        => (Eintraege ?? []).Where(e => e.Start.Date == ErsterTag.AddDays(tag)).ToList();

    /// <summary>
    /// Example: width 280 and Tage 14, x = 45 gives 45 / 280 × 14 = 2.25, so day 2; the clamp keeps
    /// positions at or beyond the edges inside 0 to Tage − 1, and Max(1, …) avoids dividing by zero
    /// before layout.
    /// </summary>
    private int TagUnter(double x) => Math.Clamp((int)(x / Math.Max(1, Bounds.Width) * Tage), 0, Math.Max(0, Tage - 1));

    /// <summary>Der Hinweistext zum Tag unter dem Mauszeiger.</summary>
    public string TagText(int tag)
    {
        var eintraege = AmTag(tag);
        var laeufe = eintraege.Where(e => e.Art != VerlaufArt.Wiederherstellung).ToList();
        var wh = eintraege.Where(e => e.Art == VerlaufArt.Wiederherstellung).ToList();
        var zeilen = new List<string> { ErsterTag.AddDays(tag).ToString("dd.MM.yyyy") };
        if (laeufe.Count > 0)
            zeilen.Add(Sprache.T(laeufe.Any(e => e.Art == VerlaufArt.Sync) ? "grafik_tag_sync" : "grafik_tag_backup",
                laeufe.Count, Anbindung.Groesse(laeufe.Sum(e => e.NeueBytes))));
        if (wh.Count > 0)
            zeilen.Add(Sprache.T("grafik_tag_wh", wh.Count, wh.Sum(e => e.Dateien)));
        if (eintraege.Count == 0)
            zeilen.Add(Sprache.T("grafik_tag_leer"));
        return string.Join("\n", zeilen);
    }

    /// <summary>
    /// Colours come from "Farbe.*" resources, with gray if one is missing.
    /// </summary>
    private IBrush Pinsel(string name) => this.FindResource("Farbe." + name) as IBrush ?? Brushes.Gray;

    public override void Render(DrawingContext zeichnen)
    {
        if (Tage <= 0) return;
        var tage = Enumerable.Range(0, Tage).Select(AmTag).ToList();
        // Tage is positive here, so Max has items; the floor of 1 avoids dividing by zero when no
        // day has new data.
        var hoechstens = Math.Max(1, tage.Max(t => t.Where(e => e.Art != VerlaufArt.Wiederherstellung).Sum(e => e.NeueBytes)));
        var breite = Bounds.Width / Tage;
        // The diamond size is at most 8 and at most half a column, and bars leave twice that space
        // free at the top for it.
        var raute = Math.Min(8, breite / 2);
        var hoehe = Bounds.Height - raute * 2;
        var grund = new Pen(Pinsel("rand"), 1);
        zeichnen.DrawLine(grund, new Point(0, Bounds.Height - 0.5), new Point(Bounds.Width, Bounds.Height - 0.5));

        for (var i = 0; i < Tage; i++)
        {
            var laeufe = tage[i].Where(e => e.Art != VerlaufArt.Wiederherstellung).ToList();
            // Bars start 15 % into the column and take 70 % of its width, so they are centred.
            var x = i * breite + breite * 0.15;
            if (laeufe.Count > 0)
            {
                // Auch ein Lauf ohne neue Daten bekommt eine sichtbare Säule.
                var h = Math.Max(3, hoehe * laeufe.Sum(e => e.NeueBytes) / hoechstens);
                // Cancelled runs count as red, like errors; warnings are yellow only when no run
                // that day failed or was cancelled.
                var farbe = laeufe.Any(e => e.Status is JobStatus.Fehler or JobStatus.Abgebrochen) ? "rot"
                          : laeufe.Any(e => e.Status == JobStatus.Warnung) ? "gelb" : "gruen";
                zeichnen.DrawRectangle(Pinsel(farbe), null,
                    new Rect(x, Bounds.Height - h, breite * 0.7, h), 2, 2);
            }
            if (tage[i].Any(e => e.Art == VerlaufArt.Wiederherstellung))
            {
                // The diamond is centred in the column at height raute, reaching raute / 2 in each
                // direction.
                var mitte = new Point(i * breite + breite / 2, raute);
                var form = new StreamGeometry();
                using (var g = form.Open())
                {
                    g.BeginFigure(new Point(mitte.X, mitte.Y - raute / 2), true);
                    g.LineTo(new Point(mitte.X + raute / 2, mitte.Y));
                    g.LineTo(new Point(mitte.X, mitte.Y + raute / 2));
                    g.LineTo(new Point(mitte.X - raute / 2, mitte.Y));
                    g.EndFigure(true);
                }
                zeichnen.DrawGeometry(Pinsel("wh"), null, form);
            }
        }
    }
}
