using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System;

namespace FileBunker;

/// <summary>
/// Kleiner, randloser Hinweis unten rechts – für "Projekt geöffnet" und "Fehler". Ein die
/// Mitte beherrschendes Dialogfenster wäre hier zu viel; die Meldung drängt sich nicht auf,
/// verschwindet von selbst wieder und lässt sich wegklicken. Bei Fehlern wird der Streifen
/// links rot.
/// </summary>
public partial class MeldungsFenster : Window
{
    private static MeldungsFenster? _offen;

    /// <summary>
    /// Schließt eine noch offene Meldung und zeigt die neue; fehler färbt den Streifen rot.
    /// </summary>
    public static MeldungsFenster? Zeigen(string titel, string text, bool fehler,
                                          Action? oeffnen)
    {
        // Only one notice is visible at a time; the previous one is closed before the new one is
        // created, so its Closed handler runs while _offen still points to it.
        _offen?.Close();
        var offen = new MeldungsFenster(titel, text, fehler, oeffnen);
        // Set after construction but before Show, so a Closed handler of the new window compares
        // against itself.
        _offen = offen;
        offen.Show();
        return offen;
    }

    /// <summary>Das jetzt gerade sichtbare Meldungsfenster, wenn es noch offen ist sonst null</summary>
    public static MeldungsFenster? Offen => _offen;

    /// <summary>Der Titeltext, mit dem das Fenster geöffnet wurde</summary>
    public string Titel => TitelText.Text ?? "";

    /// <summary>
    /// Each window owns its own timer; it is stopped on Closed so a pending tick cannot fire on a
    /// closed window.
    /// </summary>
    private readonly DispatcherTimer _zeit = new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>leeres Fenster – nur für die Avalonia-Vorschau</summary>
    public MeldungsFenster() : this("", "", false, null) { }

    public MeldungsFenster(string titel, string text, bool fehler,
                           Action? oeffnen)
    {
        InitializeComponent();
        TitelText.Text = titel;
        MeldungText.Text = text;
        // An empty or whitespace-only text hides the row, so the notice shrinks to the title line.
        MeldungText.IsVisible = !string.IsNullOrWhiteSpace(text);
        OeffnenKnopf.Content = Sprache.T("meldung_oeffnen");
        OeffnenKnopf.IsVisible = oeffnen != null;

        if (fehler)
        {
            var rot = Application.Current?.FindResource("Farbe.rot") as IBrush;
            // If the resource is missing, the accent stripe from the markup stays.
            Streifen.Background = rot ?? Streifen.Background;
        }

        var stil = Farben.IstDunkel ? "dunkel" : "hell";
        using (var strom = AssetLoader.Open(new Uri($"avares://FileBunker/Assets/signet-{stil}.png")))
            Signet.Source = new Bitmap(strom);
        ZuKnopf.Click += (_, _) => Close();
        // The window closes before the callback runs, so the callback may open a new notice
        // without this one being closed afterwards.
        OeffnenKnopf.Click += (_, _) => { Close(); oeffnen?.Invoke(); };
        // solange der Mauszeiger noch darauf ist, steht das Fenster fest, danach läuft
        // der Timer wieder
        PointerEntered += (_, _) => _zeit.Stop();
        PointerExited += (_, _) => _zeit.Start();
        _zeit.Tick += (_, _) => Close();
        Opened += (_, _) =>
        {
            // Bounds may still hold the size from before SizeToContent here (on X11 it does), so the
            // window is placed again once its size is known.
            UntenRechts();
            _zeit.Start();    // schließt danach von selbst
        };
        SizeChanged += (_, _) => UntenRechts();
        Closed += (_, _) =>
        {
            _zeit.Stop();
            // Only clears the static slot if no newer notice has replaced this one.
            if (ReferenceEquals(_offen, this))
                _offen = null;
        };
    }

    /// <summary>
    /// Setzt das Fenster in die untere rechte Ecke des Arbeitsbereichs. Gemessen in
    /// Gerätepixeln, mit den logischen Maßen des Fensters mal Skalierung –
    /// sonst sitzt es auf HiDPI-Bildschirmen am falschen Fleck.
    /// </summary>
    private void UntenRechts()
    {
        var bildschirm = Screens.Primary ?? Screens.ScreenFromWindow(this);
        if (bildschirm is null) return;
        var flaeche = bildschirm.WorkingArea;
        var faktor = bildschirm.Scaling;
        // Example: 380 logical pixels at scaling 1.5 give 570 device pixels; the margin 12 gives
        // 18.
        int breite = (int)(Bounds.Width * faktor);
        int hoehe = (int)(Bounds.Height * faktor);
        int rand = (int)(12 * faktor);
        Position = new PixelPoint(
            flaeche.Right - breite - rand,
            flaeche.Bottom - hoehe - rand);
    }
}
