using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace FileBunker;

/// <summary>
/// Der Schalter für die Schattenkopien: richtet den Dienst dafür ein oder
/// entfernt ihn wieder und zeigt, ob er gerade eingerichtet ist.
/// </summary>
public partial class SchattenkopieFenster : Window
{
    /// <summary>
    /// Das Ausführen der Aufträge. Voreinstellung ist der Aufruf mit Adminrechten.
    /// </summary>
    public Func<string, Task<bool>> Ausfuehren { get; set; } =
        Schattenkopie.Einrichtung.MitAdminrechtenAsync;

    private bool _arbeitet;

    public SchattenkopieFenster()
    {
        InitializeComponent();
        Title = Sprache.T("schatten_titel");
        KopfTitel.Text = Sprache.T("schatten_titel");
        ErklaerText.Text = Sprache.T("schatten_text");
        HinweisText.Text = Sprache.T("schatten_hinweis");
        EntfernenKnopf.Content = Sprache.T("schatten_entfernen");

        // Einrichten und Schließen sitzen an derselben Stelle und tun, je
        // nachdem, was gerade gilt, das andere.
        Knopf.Click += async (_, _) =>
        {
            // With the service already set up, or not possible at all, the main button reads
            // "schliessen" and closes the window.
            if (Schattenkopie.Einrichtung.IstEingerichtet || !Schattenkopie.Einrichtung.Moeglich)
                Close();
            else
                await AendernAsync(Schattenkopie.Einrichtung.SchalterEinrichten);
        };
        EntfernenKnopf.Click += async (_, _) =>
            await AendernAsync(Schattenkopie.Einrichtung.SchalterEntfernen);
        Anzeigen();
    }

    /// <summary>Was in der Statuszeile steht.</summary>
    public string Status => StatusText.Text ?? "";

    /// <summary>
    /// Legt ein oder entfernt die Einrichtung und zeigt nachher, wie es gilt.
    /// </summary>
    public async Task AendernAsync(string schalter)
    {
        // Ignores a second call while one is still running, so a double click on the button cannot
        // start the service setup twice. The flag is only reset after the awaited call returns.
        if (_arbeitet) return;
        _arbeitet = true;
        // Both buttons stay disabled until Anzeigen turns them on again after the call.
        Knopf.IsEnabled = EntfernenKnopf.IsEnabled = false;
        StatusText.Text = Sprache.T("schatten_bitte_warten");
        StatusText.Foreground = (IBrush)this.FindResource("Farbe.grau")!;

        bool geklappt = await Ausfuehren(schalter);

        _arbeitet = false;
        // Anzeigen redraws the status from IstEingerichtet instead of from the result, so the line
        // shows the real state even after a failure.
        Anzeigen();
        // The failure text comes after Anzeigen, because Anzeigen would otherwise overwrite it.
        if (!geklappt)
        {
            StatusText.Text = Sprache.T("schatten_nicht_geklappt");
            StatusText.Foreground = (IBrush)this.FindResource("Farbe.rot")!;
        }
    }

    private void Anzeigen()
    {
        bool an = Schattenkopie.Einrichtung.IstEingerichtet;
        Knopf.IsEnabled = EntfernenKnopf.IsEnabled = true;
        // Where the service is not possible, the main button only closes and removing is hidden.
        if (!Schattenkopie.Einrichtung.Moeglich)
        {
            StatusText.Text = Sprache.T("schatten_nur_windows");
            Knopf.Content = Sprache.T("schliessen");
            EntfernenKnopf.IsVisible = false;
            return;
        }
        StatusText.Text = Sprache.T(an ? "schatten_status_an" : "schatten_status_aus");
        StatusText.Foreground = (IBrush)this.FindResource(an ? "Farbe.gruen" : "Farbe.grau")!;
        Knopf.Content = Sprache.T(an ? "schliessen" : "schatten_einrichten");
        EntfernenKnopf.IsVisible = an;
    }
}
