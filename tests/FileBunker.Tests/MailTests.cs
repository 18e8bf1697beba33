/*
 * Checks mail sending and desktop notices after runs, using a Python SMTP receiver script started
 * as a child process for each test on a free loopback port. The receiver accepts one user and
 * password and writes messages into the post folder, which Post reads back with MimeKit. Automatic
 * runs are started by the planner through a due schedule, and manual runs by the button. The tests
 * compare subjects, bodies, history entries and the open notice window.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using FileBunker.Jobs;
using MimeKit;

namespace FileBunker.Tests;

/// <summary>E-Mail und Meldung nach automatischen Läufen, gegen den SMTP-Empfänger aus stubs/.</summary>
public class MailTests : Programm
{
    private const string Benutzer = "ich@example.org", Passwort = "mailgeheim";
    private readonly string _post;
    /// <summary>
    /// The port is chosen during field initialisation, before the constructor body starts the
    /// receiver on it.
    /// </summary>
    private readonly int _port = FreierPort();
    private readonly Process _empfaenger;

    public MailTests()
    {
        _post = Path.Combine(Wurzel, "post");
        _empfaenger = Empfaenger(_port, Benutzer);
        // Several tests here check MeldungsFenster.Offen, so a notice still open from an earlier
        // test is closed first.
        MeldungsFenster.Offen?.Close();
    }

    /// <summary>Startet den SMTP-Empfänger aus stubs/, der nur diesen Benutzer annimmt.</summary>
    private Process Empfaenger(int port, string benutzer)
    {
        // Walks up from the test binaries' folder until a folder containing "stubs" is found.
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs)!;
        var empfaenger = Process.Start(new ProcessStartInfo("python3",
            [Path.Combine(stubs, "stubs", "smtp_empfaenger.py"), "--port", port.ToString(),
             "--benutzer", benutzer, "--passwort", Passwort, "--ordner", _post])
            { RedirectStandardOutput = true })!;
        // Blocks until the script prints "bereit", so it is listening before anything is sent.
        Assert.Equal("bereit", empfaenger.StandardOutput.ReadLine());
        return empfaenger;
    }

    public override void Dispose()
    {
        // Killing and waiting ends the receiver before the base class cleans up the root that
        // holds the post folder.
        _empfaenger.Kill();
        _empfaenger.WaitForExit();
        base.Dispose();
    }

    private static int FreierPort()
    {
        // Port 0 lets the system choose a free port. Stopping the listener right away leaves the
        // port free, either for the receiver or, in the failure tests, with nothing listening on
        // it.
        var lauscher = new TcpListener(IPAddress.Loopback, 0);
        lauscher.Start();
        var port = ((IPEndPoint)lauscher.LocalEndpoint).Port;
        lauscher.Stop();
        return port;
    }

    /// <summary>
    /// No encryption, to match the plain receiver. The password is stored in protected form, as the
    /// app stores it.
    /// </summary>
    private MailEinstellungen Mail(bool aktiv = true, int? port = null, bool auchWarnungen = false) => new()
    {
        Aktiv = aktiv, An = Benutzer, Server = "127.0.0.1", Port = port ?? _port, Sicherheit = MailSicherheit.Keine,
        Benutzer = Benutzer, PasswortGeschuetzt = Passwortschutz.Schuetzen(Passwort), AuchWarnungen = auchWarnungen,
    };

    private List<MimeMessage> Post() => Directory.Exists(_post)
        ? Directory.GetFiles(_post, "*.eml").Select(d => MimeMessage.Load(d)).ToList() : [];

    /// <summary>Ein fälliger Job, den der Planer von selbst startet; gibt seinen Verlaufseintrag zurück.</summary>
    private async Task<VerlaufEintrag> AutomatischerLauf(BackupJob job, MailEinstellungen mail, Action? ergebnisZuSehen = null)
    {
        // A due schedule makes the planner start the job on its own, so the run counts as
        // automatic.
        job.Zeitplan = new Zeitplan { Aktiv = true, Minute = 0 };
        JobsSchreiben(job);
        var einstellungen = Einstellungen.Laden();
        einstellungen.Mail = mail;
        einstellungen.Sichern();
        // The count is taken before the run, so the wait below looks for exactly one new entry.
        var vorher = Verlauf.Laden(new JobSpeicher(), job).Count;
        var fenster = Fenster();
        fenster.PlanerStarten();
        await LaufFertig(fenster);
        // This runs once the result is visible, but before the history entry is awaited; one test
        // stops its silent server here.
        ergebnisZuSehen?.Invoke();
        // The history entry can appear after the run is shown as finished, so this waits until the
        // new entry exists.
        await Warten(() => Verlauf.Laden(new JobSpeicher(), job).Count == vorher + 1);
        await fenster.Beenden();
        return Verlauf.Laden(new JobSpeicher(), job)[0];
    }

    [AvaloniaFact]
    public async Task Test_Mail_aus_dem_Mailfenster()
    {
        var fenster = new MailFenster(new MailEinstellungen());
        fenster.Show();
        fenster.Setzen(Benutzer, "127.0.0.1", _port, MailSicherheit.Keine, Benutzer, Passwort);
        await fenster.TestSenden();
        Assert.Equal(Sprache.T("mail_test_ok"), fenster.Ergebnis);
        var mail = Assert.Single(Post());
        Assert.Equal(Sprache.T("mail_test_betreff", Environment.MachineName), mail.Subject);
        Assert.Equal(Sprache.T("mail_test_text", Environment.MachineName).ReplaceLineEndings(), mail.TextBody.TrimEnd().ReplaceLineEndings());

        // A wrong password yields the login error text.
        fenster.Setzen(Benutzer, "127.0.0.1", _port, MailSicherheit.Keine, Benutzer, "falsch");
        await fenster.TestSenden();
        Assert.Equal(Sprache.T("mail_fehler_anmeldung"), fenster.Ergebnis);
        // Nothing listens on a freshly freed port, so the result is the connection error naming
        // the host and the port.
        var frei = FreierPort();
        fenster.Setzen(Benutzer, "127.0.0.1", frei, MailSicherheit.Keine, Benutzer, Passwort);
        await fenster.TestSenden();
        Assert.Equal(Sprache.T("mail_fehler_verbindung", "127.0.0.1", frei), fenster.Ergebnis);
        // STARTTLS, das der Server nicht anbietet: nichts geht unverschlüsselt hinaus.
        fenster.Setzen(Benutzer, "127.0.0.1", _port, MailSicherheit.StartTls, Benutzer, Passwort);
        await fenster.TestSenden();
        Assert.NotEqual(Sprache.T("mail_test_ok"), fenster.Ergebnis);
        // Still only one message, so the STARTTLS attempt delivered nothing.
        Assert.Single(Post());
    }

    [AvaloniaFact]
    public async Task Anmeldename_ohne_Adresse_und_mehrere_Empfaenger()
    {
        var port = FreierPort();
        // A second receiver whose only accepted user name contains no @.
        using var empfaenger = Empfaenger(port, "ich");
        var fenster = new MailFenster(new MailEinstellungen());
        fenster.Show();
        fenster.Setzen("ich@example.org; du@example.org", "127.0.0.1", port, MailSicherheit.Keine, "ich", Passwort);
        await fenster.TestSenden();
        empfaenger.Kill();
        Assert.Equal(Sprache.T("mail_test_ok"), fenster.Ergebnis);
        var mail = Assert.Single(Post());
        // The sender is the first recipient's address, since the login name is no address.
        Assert.Equal("ich@example.org", mail.From.Mailboxes.Single().Address);
        // The semicolon-separated list yields two To addresses.
        Assert.Equal(2, mail.To.Count);
    }

    [AvaloniaFact]
    public async Task Fehlgeschlagener_automatischer_Lauf_meldet_und_mailt()
    {
        var job = Job("Dokumente");
        // A source that does not exist makes the run fail.
        job.Quellen = [Path.Combine(Wurzel, "weg")];
        var eintrag = await AutomatischerLauf(job, Mail());

        Assert.True(eintrag.Automatisch);
        Assert.Equal(JobStatus.Fehler, eintrag.Status);
        var mail = Assert.Single(Post());
        Assert.Equal(Sprache.T("mail_betreff_fehler", "Dokumente", Environment.MachineName), mail.Subject);
        Assert.Contains(Sprache.T("mail_zeile_meldung", eintrag.Meldung), mail.TextBody);
        Assert.Contains(Sprache.T("mail_text_fehler", "Dokumente"), mail.TextBody);
        var meldung = MeldungsFenster.Offen!;
        Assert.Equal(Sprache.T("meldung_fehler_titel", "Dokumente"), meldung.Titel);
        // The notice's stripe uses the red colour resource, which marks the failure.
        Assert.Equal(meldung.FindResource("Farbe.rot"), meldung.FindControl<Border>("Streifen")!.Background);
    }

    [AvaloniaFact]
    public async Task Warnung_ohne_AuchWarnungen_schickt_nichts()
    {
        // The locked file turns the run into a warning, and Mail() leaves AuchWarnungen false, so
        // no mail is sent.
        using var sperre = new FileStream(Path.Combine(Quelle, "brief.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var eintrag = await AutomatischerLauf(Job("Dokumente"), Mail());
        Assert.Equal(JobStatus.Warnung, eintrag.Status);
        Assert.Empty(Post());
        Assert.Equal(Sprache.T("meldung_warnung_titel", "Dokumente"), MeldungsFenster.Offen!.Titel);
    }

    [AvaloniaFact]
    public async Task Mail_aus_schickt_nichts_und_ein_Versandfehler_steht_im_Verlauf()
    {
        var job = Job("Dokumente");
        job.Quellen = [Path.Combine(Wurzel, "weg")];
        await AutomatischerLauf(job, Mail(aktiv: false));
        Assert.Empty(Post());

        // Ein Server, der annimmt und nie antwortet: das Ergebnis steht schon vor dem Versuch zu mailen.
        var stumm = new TcpListener(IPAddress.Loopback, 0);
        // The listener accepts connections but never sends any SMTP reply.
        stumm.Start();
        var port = ((IPEndPoint)stumm.LocalEndpoint).Port;
        // Clearing the last backup time on the reused job makes it due again when it is saved for
        // the next run.
        job.LetzteSicherung = null;
        // Stopping the listener once the result shows lets the hanging mail attempt fail, and the
        // failure ends up in the entry's Details.
        var eintrag = await AutomatischerLauf(job, Mail(port: port), stumm.Stop);
        Assert.Contains(Sprache.T("mail_nicht_gesendet", Sprache.T("mail_fehler_verbindung", "127.0.0.1", port)), eintrag.Details);
        // The recorded run stays under five seconds, despite a server that never answers.
        Assert.True(eintrag.Sekunden < 5);
    }

    [AvaloniaFact]
    public async Task Lauf_von_Hand_zeigt_nur_im_Fenster()
    {
        var job = Job("Dokumente");
        job.Quellen = [Path.Combine(Wurzel, "weg")];
        JobsSchreiben(job);
        var einstellungen = Einstellungen.Laden();
        einstellungen.Mail = Mail();
        einstellungen.Sichern();
        var fenster = Fenster();
        Klick(fenster, "JetztKnopf");
        await LaufFertig(fenster);
        Assert.Equal(Sprache.T("karte_fehler", "Dokumente"), Element<TextBlock>(fenster, "KarteTitel").Text);
        // A run started by hand shows its result only on the card: no notice window and no mail.
        Assert.Null(MeldungsFenster.Offen);
        Assert.Empty(Post());
    }
}
