/*
 * A dialog that runs in one of two modes, fixed at construction. Export writes the stored jobs and
 * settings to a password-protected file through Umzug.Exportieren. Import reads such a file with
 * Umzug.Lesen and applies it through Umzug.Uebernehmen. The constructor sets every text through
 * Sprache.T and, for export, proposes a dated file. Ausfuehren checks the inputs, shows any
 * failure in FehlerText and keeps the window open, closing with true only on success. Setzen and
 * Fehler let a caller fill the fields and read the error without using the mouse.
 */
using System.IO;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

using FileBunker.Jobs;

namespace FileBunker;

/// Der Umzug-Dialog: Einstellungen und Jobs in eine passwortgeschuetzte Datei exportieren oder aus
/// einer solchen Datei uebernehmen.
public partial class UmzugFenster : Window
{
    /// <summary>
    /// Set once in the constructor; every later branch between export and import reads it.
    /// </summary>
    private readonly bool _export;
    private readonly JobSpeicher _speicher;
    private readonly Einstellungen _einstellungen;

    /// Was die Uebernahme beim Import gemeldet hat; beim Export bleibt es 0.
    public int Uebernommen { get; private set; }

    /// Nur fuer den Entwurf.
    public UmzugFenster() : this(true, new JobSpeicher(), new Einstellungen()) { }

    /// <param name="export">
    /// ob exportiert wird; mit false wird eine Datei uebernommen
    /// </param>
    public UmzugFenster(bool export, JobSpeicher speicher, Einstellungen einstellungen)
    {
        InitializeComponent();

        _export = export;
        _speicher = speicher;
        _einstellungen = einstellungen;

        var titel = Sprache.T(export ? "umzug_export_titel" : "umzug_import_titel");
        Title = titel;
        KopfTitel.Text = titel;
        ErklaerText.Text = Sprache.T(export ? "umzug_export_text" : "umzug_import_text");
        DateiLabel.Text = Sprache.T("umzug_datei");
        DurchsuchenKnopf.Content = Sprache.T("durchsuchen");
        PasswortLabel.Text = Sprache.T("passwort");
        Passwort2Label.Text = Sprache.T("passwort_wiederholen");
        // The repeat field and the hint only take part in export, so both are hidden on import.
        WiederholenBereich.IsVisible = export;
        HinweisText.Text = export ? Sprache.T("umzug_export_hinweis") : "";
        HinweisText.IsVisible = export;
        AbbrechenKnopf.Content = Sprache.T("abbrechen");
        OkKnopf.Content = Sprache.T(export ? "umzug_export_knopf" : "umzug_import_knopf");

        if (export)
        {
            // Uses local time in the format yyyy-MM-dd, giving for example
            // "FileBunker-Einstellungen-" plus the date plus "." and Umzug.Endung, inside the
            // documents folder.
            DateiFeld.Text = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                $"FileBunker-Einstellungen-{DateTime.Now:yyyy-MM-dd}.{Umzug.Endung}");
        }

        DurchsuchenKnopf.Click += async (_, _) => await DateiWaehlen();
        // Close(false) reports a cancel to whoever awaits the dialog; only Ausfuehren closes with
        // true.
        AbbrechenKnopf.Click += (_, _) => Close(false);
        OkKnopf.Click += (_, _) => Ausfuehren();
    }

    /// <summary>Der zuletzt angezeigte Fehlertext.</summary>
    public string Fehler => FehlerText.Text ?? "";

    /// <summary>Setzt Datei und Passwoerter; ohne Wiederholung gilt das Passwort.</summary>
    public void Setzen(string datei, string passwort, string? wiederholung = null)
    {
        DateiFeld.Text = datei;
        PasswortFeld.Text = passwort;
        // With no repeat given, both fields match, so the equality check in Ausfuehren passes.
        Passwort2Feld.Text = wiederholung ?? passwort;
    }

    private async Task DateiWaehlen()
    {
        var typ = new FilePickerFileType(Sprache.T("umzug_dateityp")) { Patterns = [$"*.{Umzug.Endung}"] };
        if (_export)
        {
            var ziel = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Sprache.T("umzug_export_titel"),
                SuggestedFileName = Path.GetFileName(DateiFeld.Text),
                DefaultExtension = Umzug.Endung,
                FileTypeChoices = [typ],
            });
            // If the picker is cancelled or the chosen item has no local path, the field keeps its
            // previous text.
            if (ziel?.TryGetLocalPath() is { } pfad) DateiFeld.Text = pfad;
        }
        else
        {
            var wahl = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Sprache.T("umzug_import_titel"),
                FileTypeFilter = [typ],
            });
            // Only the first selected file is used.
            if (wahl.FirstOrDefault() is { } datei && datei.TryGetLocalPath() is { } pfad)
                DateiFeld.Text = pfad;
        }
    }

    /// <summary>Prueft die Eingaben, fuehrt Export oder Import aus und schliesst bei Erfolg.</summary>
    public void Ausfuehren()
    {
        // Only the path is trimmed; the password is used exactly as typed, including spaces.
        var datei = (DateiFeld.Text ?? "").Trim();
        var passwort = PasswortFeld.Text ?? "";
        FehlerText.Text = "";

        // Rejects empty and relative paths: "export.x" fails, while "C:\x" or "/home/x" passes.
        if (datei.Length == 0 || !Path.IsPathRooted(datei))
        {
            FehlerText.Text = Sprache.T("umzug_fehler_keine_datei");
            return;
        }
        try
        {
            if (_export)
            {
                // Counts UTF-16 characters, so 7 is rejected and 8 accepted; import applies no
                // such check.
                if (passwort.Length < 8)
                {
                    FehlerText.Text = Sprache.T("fehler_passwort_kurz");
                    return;
                }
                if (passwort != Passwort2Feld.Text)
                {
                    FehlerText.Text = Sprache.T("fehler_passwort_gleich");
                    return;
                }
                Umzug.Exportieren(datei, passwort, _speicher, _einstellungen);
            }
            else
            {
                if (!File.Exists(datei))
                {
                    FehlerText.Text = Sprache.T("umzug_fehler_datei");
                    return;
                }
                // Uebernommen is set only when both calls return; if either throws, it keeps its
                // previous value.
                Uebernommen = Umzug.Uebernehmen(Umzug.Lesen(datei, passwort), _speicher, _einstellungen);
            }
            Close(true);
        }
        catch (UmzugFehler fehler)
        {
            // An UmzugFehler message is shown unchanged.
            FehlerText.Text = fehler.Message;
        }
        catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException)
        {
            // IO and access errors are wrapped in a localized text. Any other exception type is
            // not caught here and reaches the caller.
            FehlerText.Text = Sprache.T("umzug_fehler_schreiben", fehler.Message);
        }
    }
}
