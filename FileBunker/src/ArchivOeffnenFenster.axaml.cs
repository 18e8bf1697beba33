/*
 * Dialog that takes an archive folder and password, checks both and opens the archive on a
 * background task. It closes with that archive as its result, or with null on cancel. The
 * constructor sets the labels from Sprache.T and wires the buttons. The open button closes the
 * window only when Oeffnen returns an archive, so a failure keeps the dialog open with its message
 * shown.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using FileBunker.Kern;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace FileBunker;

/// <summary>
/// Öffnen-Dialog: Ordner wählen, Passwort tippen, öffnen; das geöffnete
/// Archiv ist das Ergebnis des Dialogs.
/// </summary>
public partial class ArchivOeffnenFenster : Window
{
    public ArchivOeffnenFenster()
    {
        InitializeComponent();
        Title = Sprache.T("oeffnen_titel");
        KopfTitel.Text = Sprache.T("oeffnen_titel");
        ErklaerText.Text = Sprache.T("oeffnen_text");
        OrdnerLabel.Text = Sprache.T("oeffnen_ordner");
        OrdnerKnopf.Content = Sprache.T("durchsuchen");
        PasswortLabel.Text = Sprache.T("passwort");
        AbbrechenKnopf.Content = Sprache.T("abbrechen");
        OeffnenKnopf.Content = Sprache.T("oeffnen_knopf");
        OrdnerKnopf.Click += async (_, _) => await OrdnerWaehlen();
        AbbrechenKnopf.Click += (_, _) => Close(null);
        OeffnenKnopf.Click += async (_, _) =>
        {
            Archiv? arch = await Oeffnen();
            if (arch != null)
            {
                Close(arch);
            }
        };
    }

    /// <summary>
    /// Trimmed field text. A null field gives an empty string, which Oeffnen reports as a missing
    /// folder.
    /// </summary>
    public string Ordner => OrdnerFeld.Text?.Trim() ?? "";

    /// <summary>Angezeigter Fehlertext (leer, wenn keiner angezeigt wird).</summary>
    public string Fehler => FehlerText.Text ?? "";

    /// <summary>Vorbelegung (gemerkter Archivordner + Passwort).</summary>
    public void Setzen(string ordner, string passwort)
    {
        OrdnerFeld.Text = ordner;
        PasswortFeld.Text = passwort;
    }

    async Task OrdnerWaehlen()
    {
        var folder = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Sprache.T("oeffnen_ordner"),
        });
        // Only the first picked folder counts. If the picker is cancelled or gives no local path,
        // the field keeps its text.
        string? pfad = folder.FirstOrDefault()?.TryGetLocalPath();
        if (pfad != null) OrdnerFeld.Text = pfad;
    }

    /// <summary>Archiv in einem Arbeitsfaden öffnen. Feldfehler (kein Ordner,
    /// kein Passwort) und Fehler beim Öffnen erscheinen im Dialog; dann ist
    /// das Ergebnis null.</summary>
    public async Task<Archiv?> Oeffnen()
    {
        FehlerText.Text = "";
        string ordner = Ordner;
        string passwort = PasswortFeld.Text ?? "";
        if (ordner.Length is 0)
        {
            FehlerText.Text = Sprache.T("oeffnen_fehler_ordner");
            return null;
        }
        if (passwort.Length is 0)
        {
            FehlerText.Text = Sprache.T("oeffnen_fehler_passwort");
            return null;
        }
        // Disabling the button stops a second click from starting a parallel open. The finally
        // block enables it again after success or failure.
        OeffnenKnopf.IsEnabled = false;
        FehlerText.Text = Sprache.T("wh_laden");
        try
        {
            // Task.Run keeps the opening work off the UI thread. The await then returns to the UI
            // context before the text fields are updated.
            var arch = await Task.Run(() =>
                Archiv.OeffnenAsync(new LokalesZiel(ordner), passwort));
            FehlerText.Text = "";
            return arch;
        }
        catch (Exception e)
        {
            // Any exception becomes a readable message and a null result.
            FehlerText.Text = Anbindung.FehlerText(e);
            return null;
        }
        finally
        {
            OeffnenKnopf.IsEnabled = true;
        }
    }
}
