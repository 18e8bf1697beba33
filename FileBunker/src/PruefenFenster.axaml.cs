/*
 * Opens an archive through the supplied delegate and checks it completely on a background task,
 * showing progress and then either a success line or the list of errors. The Opened event starts
 * the run, and PruefenAsync caches its task so every caller awaits the same single run. While the
 * run is active, both the button and a close attempt only request cancellation. A close attempt is
 * remembered and carried out once the run has ended.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FileBunker.Kern;

namespace FileBunker;

/// <summary>Prüft ein Archiv ganz – Bericht, ohne Entpacken.</summary>
public partial class PruefenFenster : Window
{
    private readonly Func<CancellationToken, Task<Archiv>> _oeffnen;
    private readonly CancellationTokenSource _abbruch = new();
    /// <summary>
    /// True from the start of Pruefen until its finally block, so it decides whether the button and
    /// Closing cancel or close.
    /// </summary>
    private bool _laeuft;
    /// <summary>
    /// Set when the window was asked to close mid-run; Pruefen closes it after finishing.
    /// </summary>
    private bool _schliessen;
    private Task? _lauf;

    /// <summary>Für den Entwurfsmodus.</summary>
    public PruefenFenster() : this("", "", _ => throw new InvalidOperationException()) { }

    public PruefenFenster(string titel, string ort, Func<CancellationToken, Task<Archiv>> oeffnen)
    {
        InitializeComponent();
        _oeffnen = oeffnen;

        Title = Sprache.T("pruefen_fenster_titel", titel);
        KopfUnter.Text = ort;
        KopfTitel.Text = Sprache.T("pruefen_titel", titel);
        ErklaerText.Text = Sprache.T("pruefen_text");
        Knopf.Content = Sprache.T("abbrechen");
        Knopf.Click += (_, _) =>
        {
            if (_laeuft)
            {
                _abbruch.Cancel();
                // Disabled so the request cannot repeat; the finally block re-enables it as the
                // close button.
                Knopf.IsEnabled = false;
            }
            else Close();
        };
        Opened += async (_, _) => await PruefenAsync();
        // Erst schließen, wenn die Prüfung wirklich zu Ende ist.
        Closing += (_, e) =>
        {
            // Keeping the window open lets Pruefen leave its catch and finally first. Its final
            // Close then passes, because _laeuft is false by then.
            if (_laeuft) { e.Cancel = true; _abbruch.Cancel(); _schliessen = true; }
        };
    }

    /// <summary>Das Ergebnis der letzten Prüfung – `null`, solange sie noch läuft oder fehlschlug.</summary>
    public PruefBericht? Bericht { get; private set; }
    /// <summary>Die Statuszeile wie zuletzt angezeigt.</summary>
    public string Status { get => StatusText.Text ?? ""; }

    /// <summary>Wartet, bis die Prüfung zu Ende ist.</summary>
    public Task PruefenAsync() => _lauf ??= Pruefen();

    private async Task Pruefen()
    {
        _laeuft = true;
        StatusText.Text = Sprache.T("wh_laden");
        // Progress posts its callbacks to the context captured here, so the background run can
        // update the controls safely.
        var fortschritt = new Progress<KernFortschritt>(f =>
        {
            Balken.Value = f.Anteil;
            StatusText.Text = Sprache.T("pruefen_laeuft", f.Dateien, f.DateienGesamt,
                                        Anbindung.Groesse(f.Bytes), Anbindung.Groesse(f.BytesGesamt));
        });
        try
        {
            var token = _abbruch.Token;
            // Öffnen und Prüfen gemeinsam im Hintergrund, damit die Anzeige nicht hängt.
            Bericht = await Task.Run(async () =>
            {
                var archiv = await _oeffnen(token);
                return await archiv.PruefenAsync(fortschritt, token);
            });
            // Forces a full bar even if the last progress report was below 1.
            Balken.Value = 1;
            if (Bericht.Fehler.Count == 0)
            {
                Melden(Sprache.T("pruefen_ok", Bericht.Pakete, Bericht.Bloecke), "Farbe.gruen");
            }
            else
            {
                Melden(Sprache.T("pruefen_fehler", Bericht.Fehler.Count), "Farbe.rot");
                FehlerListe.Text = string.Join("\n", Bericht.Fehler);
                FehlerListe.IsVisible = true;
            }
        }
        catch (OperationCanceledException) { Melden(Sprache.T("ergebnis_abgebrochen"), "Farbe.grau"); }
        catch (Exception e) { Melden(Anbindung.FehlerText(e), "Farbe.rot"); }
        finally
        {
            _laeuft = false;
            Knopf.Content = Sprache.T("schliessen");
            Knopf.IsEnabled = true;
        }
        // Runs after finally, so the Closing handler no longer blocks.
        if (_schliessen) Close();
    }

    private void Melden(string text, string farbe)
    {
        StatusText.Text = text;
        StatusText.Foreground = (Avalonia.Media.IBrush)this.FindResource(farbe)!;
    }
}
