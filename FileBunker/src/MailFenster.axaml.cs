/*
 * Lets the user set up mail sending. The constructor fills the controls from the given settings,
 * and picking a provider fills in its server, port and security. The test button sends a probe
 * mail, and saving checks the input and closes the window with new settings. Lesen builds settings
 * from the fields, and Pruefen checks them. TestSenden and Speichern both run these two first,
 * then send or close.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using MimeKit;
using FileBunker.Jobs;

namespace FileBunker;

/// <summary>
/// Mail einrichten: wer schickt, wer bekommt.
///
/// Normale Leute kennen ihren Postausgangs-Server nicht, deshalb
/// gibt es eine Liste fertiger Anbieter. Der Test-Knopf schickt
/// mit den Angaben eine Probe-Mail.
/// </summary>
public partial class MailFenster : Window
{
    /// <summary>
    /// Lesen starts from a copy of these settings, so anything the form does not overwrite comes
    /// from here. One example is the protected password when the password field is left empty.
    /// </summary>
    private readonly MailEinstellungen _alt;
    /// <summary>
    /// While set, AnbieterUebernehmen does nothing, so writing the stored values into the controls
    /// cannot be replaced by provider defaults.
    /// </summary>
    private bool _fuellt;
    /// <summary>
    /// Recipient text as of the last change. The username field follows the recipient only while it
    /// is empty or still equals this value.
    /// </summary>
    private string? _letzteAdresse;

    public MailFenster()
        : this(new MailEinstellungen()) { }

    public MailFenster(MailEinstellungen einstellungen)
    {
        InitializeComponent();
        _alt = einstellungen;

        Title = Sprache.T("mail_titel");
        KopfTitel.Text = Sprache.T("mail_titel");
        ErklaerText.Text = Sprache.T("mail_text");
        AktivHaken.Content = Sprache.T("mail_aktiv");

        AnLabel.Text = Sprache.T("mail_an");
        AnFeld.PlaceholderText = "name@beispiel.ch";
        AnbieterLabel.Text = Sprache.T("mail_anbieter");
        ServerLabel.Text = Sprache.T("mail_server");
        PortLabel.Text = Sprache.T("mail_port");
        SicherheitLabel.Text = Sprache.T("mail_sicherheit");
        BenutzerLabel.Text = Sprache.T("mail_benutzer");
        BenutzerFeld.PlaceholderText = Sprache.Aktuell == "en"
            ? "usually your e-mail address" : "meist die E-Mail-Adresse";
        PasswortLabel.Text = Sprache.T("mail_passwort");
        GmailText.Text = Sprache.T("mail_gmail_hinweis");
        AppPasswortKnopf.Content = Sprache.T("mail_app_passwort") + " ↗";
        WarnungenHaken.Content = Sprache.T("mail_warnungen");

        TestKnopf.Content = Sprache.T("mail_test");
        AbbrechenKnopf.Content = Sprache.T("abbrechen");
        SpeichernKnopf.Content = Sprache.T("speichern");

        AnbieterWahl.ItemsSource = MailAnbieter.Alle.Select(a => a.Name)
            .Append(Sprache.T("mail_andere")).ToList();
        SicherheitWahl.ItemsSource = new[]
        {
            Sprache.T("mail_starttls"), Sprache.T("mail_ssl"), Sprache.T("mail_keine"),
        };

        _fuellt = true;
        // Incomplete settings, such as a first setup, start ticked so the fields are usable right
        // away.
        AktivHaken.IsChecked = einstellungen.Aktiv || !einstellungen.Vollstaendig;
        AnFeld.Text = einstellungen.An;
        ServerFeld.Text = einstellungen.Server;
        PortFeld.Value = einstellungen.Port;
        // The index is the enum value, so the order of the SicherheitWahl items must match the
        // numbering of MailSicherheit.
        SicherheitWahl.SelectedIndex = (int)einstellungen.Sicherheit;
        BenutzerFeld.Text = einstellungen.Benutzer;
        WarnungenHaken.IsChecked = einstellungen.AuchWarnungen;
        // Welchen Anbieter zeigt die Liste? Den zum Server, sonst "Andere"
        var gefunden = Array.FindIndex(MailAnbieter.Alle,
            a => string.Equals(a.Server, einstellungen.Server, StringComparison.OrdinalIgnoreCase));
        // An empty server selects the first provider, and a known server selects its entry. Any
        // other server selects index Alle.Length, the appended "other" entry. With three
        // providers, an unknown server gives index 3.
        AnbieterWahl.SelectedIndex = string.IsNullOrEmpty(einstellungen.Server)
            ? 0 : gefunden >= 0 ? gefunden : MailAnbieter.Alle.Length;
        _fuellt = false;
        // This runs after _fuellt is cleared, so a fresh setup gets the first provider's server,
        // port and security in its fields.
        if (string.IsNullOrEmpty(einstellungen.Server))
            AnbieterUebernehmen();
        HinweisAnzeigen();

        AnbieterWahl.SelectionChanged += (_, _) => AnbieterUebernehmen();
        AktivHaken.IsCheckedChanged += (_, _) => FelderAnzeigen();
        AnFeld.TextChanged += (_, _) =>
        {
            if (string.IsNullOrEmpty(BenutzerFeld.Text) || BenutzerFeld.Text == _letzteAdresse)
                BenutzerFeld.Text = AnFeld.Text;
            _letzteAdresse = AnFeld.Text;
        };
        // Seeds the comparison value so the first edit is compared against the loaded address.
        _letzteAdresse = AnFeld.Text;

        AppPasswortKnopf.Click += (_, _) =>
        {
            if (GewaehlterAnbieter?.HilfeUrl is { } url)
                HauptFenster.WebseiteOeffnen(url);
        };

        TestKnopf.Click += async (_, _) => await TestSenden();
        AbbrechenKnopf.Click += (_, _) => Close();
        SpeichernKnopf.Click += (_, _) => Speichern();
        FelderAnzeigen();
    }

    /// <summary>
    /// Null for the "other" entry or when nothing is selected.
    /// </summary>
    private MailAnbieter? GewaehlterAnbieter =>
        AnbieterWahl.SelectedIndex >= 0 && AnbieterWahl.SelectedIndex < MailAnbieter.Alle.Length
            ? MailAnbieter.Alle[AnbieterWahl.SelectedIndex] : null;

    // ----------------------------------------------------------------
    //  Anbieter  (Server, Port und Sicherheit füllen sich von selbst)
    // ----------------------------------------------------------------

    private void AnbieterUebernehmen()
    {
        if (_fuellt) return;
        if (GewaehlterAnbieter is { } a)
        {
            ServerFeld.Text = a.Server;
            PortFeld.Value = a.Port;
            SicherheitWahl.SelectedIndex = (int)a.Sicherheit;
        }
        HinweisAnzeigen();
    }

    /// <summary>Bei Gmail fehlt der normale Konto-Zugang: nur die App-Passwörter funktionieren.</summary>
    private void HinweisAnzeigen()
    {
        var a = GewaehlterAnbieter;
        // Matches on the display name, so the Gmail hint appears only for the entry named exactly
        // "Gmail".
        GmailHinweis.IsVisible = a?.Name == "Gmail";
    }

    private void FelderAnzeigen()
    {
        var an = AktivHaken.IsChecked == true;
        // Turning off the container disables every control inside it, and the lowered opacity
        // shows this.
        Felder.IsEnabled = an;
        Felder.Opacity = an ? 1 : 0.5;
        WarnungenHaken.IsEnabled = an;
        TestKnopf.IsEnabled = an;
    }

    // ----------------------------------------------------------------
    //  In die Felder
    // ----------------------------------------------------------------

    public void Setzen(string an, string server, int port,
        MailSicherheit sicherheit, string benutzer, string passwort)
    {
        AktivHaken.IsChecked = true;
        AnFeld.Text = an;
        // Selecting "other" first means any provider handler finds no provider, and the explicit
        // values set below are the ones that stay.
        AnbieterWahl.SelectedIndex = MailAnbieter.Alle.Length;  // Andere ...
        ServerFeld.Text = server;
        PortFeld.Value = port;
        SicherheitWahl.SelectedIndex = (int)sicherheit;
        BenutzerFeld.Text = benutzer;
        PasswortFeld.Text = passwort;
    }

    /// <summary>
    /// The last message shown by Melden, or empty if none.
    /// </summary>
    public string Ergebnis => ErgebnisText.Text ?? "";

    // ----------------------------------------------------------------
    //  Aus den Feldern
    // ----------------------------------------------------------------

    private MailEinstellungen Lesen()
    {
        var m = _alt.Kopie();
        m.Aktiv = AktivHaken.IsChecked == true;
        m.An = (AnFeld.Text ?? "").Trim();
        m.Server = (ServerFeld.Text ?? "").Trim();
        // 587 is used when the number field is empty.
        m.Port = (int)(PortFeld.Value ?? 587);
        // With no selection the index is -1, which is clamped to the first security mode.
        m.Sicherheit = (MailSicherheit)Math.Max(0, SicherheitWahl.SelectedIndex);
        m.Benutzer = (BenutzerFeld.Text ?? "").Trim();
        m.AuchWarnungen = WarnungenHaken.IsChecked == true;
        // An empty password field keeps the protected password carried over from the copy.
        if (!string.IsNullOrEmpty(PasswortFeld.Text))
        {
            // Google zeigt die App-Passwörter mit Leerzeichen, gemeint ist aber ohne
            var pw = PasswortFeld.Text;
            // Only for servers ending in gmail.com. There, "abcd efgh" is stored as "abcdefgh"
            // before protection.
            if (m.Server.EndsWith("gmail.com", StringComparison.OrdinalIgnoreCase))
                pw = pw.Replace(" ", "");
            m.PasswortGeschuetzt = Passwortschutz.Schuetzen(pw);
        }
        return m;
    }

    private string? Pruefen(MailEinstellungen m)
    {
        // Switched-off settings pass unchecked, so mail can be turned off with empty fields.
        if (!m.Aktiv) return null;
        var an = m.An.Split(new[] { ',', ';' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (an.Length == 0 || an.Any(a => !a.Contains('@') || !MailboxAddress.TryParse(a, out _)))
            return Sprache.T("mail_fehler_an");
        if (m.Server.Length == 0)
            return Sprache.T("mail_fehler_server_leer");
        return null;
    }

    private void Melden(string text, bool fehler)
    {
        ErgebnisText.Text = text;
        // The colour resources must exist under these keys, because the lookup result is used
        // without a null check.
        ErgebnisText.Foreground = (IBrush)this.FindResource(fehler ? "Farbe.rot" : "Farbe.gruen")!;
    }

    // ----------------------------------------------------------------
    //  Test senden, Ergebnis zeigen
    // ----------------------------------------------------------------

    public async Task TestSenden()
    {
        var m = Lesen();
        // Forcing active makes Pruefen check the fields even when the tick is off. Only this test
        // copy is changed.
        m.Aktiv = true;
        if (Pruefen(m) is { } fehler) { Melden(fehler, true); return; }

        // The button stays off while sending. Afterwards it is turned back on only if the active
        // tick is still set.
        TestKnopf.IsEnabled = false;
        Melden(Sprache.T("mail_test_laeuft"), false);
        // Grey replaces the green that Melden just set, to mark the message as in progress.
        ErgebnisText.Foreground = (IBrush)this.FindResource("Farbe.grau")!;
        try
        {
            await Mail.SendenAsync(m,
                Sprache.T("mail_test_betreff", Environment.MachineName),
                Sprache.T("mail_test_text", Environment.MachineName));
            Melden(Sprache.T("mail_test_ok"), false);
        }
        catch (Exception ex)
        {
            // A MailFehler message is shown as it is, and any other exception's message is wrapped
            // in the localized text.
            Melden(ex is MailFehler fm ? fm.Message : Sprache.T("mail_nicht_gesendet", ex.Message), true);
        }
        finally { TestKnopf.IsEnabled = AktivHaken.IsChecked == true; }
    }

    public void Speichern()
    {
        var m = Lesen();
        if (Pruefen(m) is { } fehler) { Melden(fehler, true); return; }
        // The settings become the window's result. Cancel closes without a result.
        Close(m);
    }
}
