/*
 * Builds and sends notification mails with MailKit and MimeKit. SendenAsync derives sender and
 * recipients from the settings, connects with the chosen security, logs in only when a user is set
 * and the server offers authentication, and turns known login, server and connection exceptions
 * into MailFehler with a localized text, while any other exception passes through unchanged.
 * Fehlerbericht assembles subject and plain text for a run that ended with an error or warnings,
 * from the job, the result and the start time.
 */
namespace FileBunker;

using FileBunker.Jobs;
using Microsoft.Win32;

/// <summary>Versand von Benachrichtigungs-Mails.</summary>
public static class Mail {
    /// <summary>
    /// Sendet eine Nachricht über den angegebenen SMTP-Server.
    /// Wirft <see cref="MailFehler"/> mit einer für den Benutzer lesbaren Meldung.
    /// </summary>
    public static async Task SendenAsync(MailEinstellungen m, string betreff, string text, CancellationToken abbruch = default) {
        var nachricht = new MimeKit.MimeMessage();
        var an = m.An.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Without a login that is an address, the first recipient is used as sender.
        var von = string.IsNullOrWhiteSpace(m.Benutzer) || !m.Benutzer.Contains('@') ? an.FirstOrDefault() ?? m.An : m.Benutzer;
        nachricht.From.Add(new MimeKit.MailboxAddress("FileBunker", von.Trim()));
        foreach (var empfaenger in an)
            nachricht.To.Add(MimeKit.MailboxAddress.Parse(empfaenger));
        nachricht.Subject = betreff;
        nachricht.Body = new MimeKit.TextPart("plain") { Text = text };

        // MailKit's Timeout is in milliseconds, matching ZeitlimitMs.
        using var client = new MailKit.Net.Smtp.SmtpClient {
            Timeout = ZeitlimitMs
        };
        try {
            // Any value other than SslTls and Keine requires STARTTLS, so a server without it gets
            // neither the password nor the mail unencrypted.
            var option = m.Sicherheit switch {
                MailSicherheit.SslTls => MailKit.Security.SecureSocketOptions.SslOnConnect,
                MailSicherheit.Keine => MailKit.Security.SecureSocketOptions.None,
                _ => MailKit.Security.SecureSocketOptions.StartTls,
            };
            await client.ConnectAsync(m.Server.Trim(), m.Port, option, abbruch);
            // Without a user, or when the server offers no authentication, the mail is sent
            // without logging in.
            if (!string.IsNullOrWhiteSpace(m.Benutzer) &&
                client.Capabilities.HasFlag(MailKit.Net.Smtp.SmtpCapabilities.Authentication))
                await client.AuthenticateAsync(m.Benutzer.Trim(), Passwort(m), abbruch);
            await client.SendAsync(nachricht, abbruch);
            // Passing true sends QUIT before closing the connection.
            await client.DisconnectAsync(true, abbruch);
        } catch (MailKit.Security.AuthenticationException) {
            throw new MailFehler(Sprache.T("mail_fehler_anmeldung"));
        } catch (MailKit.Net.Smtp.SmtpCommandException e) {
            throw new MailFehler(Sprache.T("mail_fehler_server", e.Message));
        } catch (Exception e) when (e is System.Net.Sockets.SocketException or MailKit.Security.SslHandshakeException or TimeoutException or IOException) {
            throw new MailFehler(Sprache.T("mail_fehler_verbindung", m.Server, m.Port));
        }
    }

    /// <summary>
    /// An empty stored value gives an empty password; otherwise Passwortschutz.Lesen decodes it.
    /// </summary>
    private static string Passwort(MailEinstellungen m)
        => string.IsNullOrEmpty(m.PasswortGeschuetzt) ? "" : Passwortschutz.Lesen(m.PasswortGeschuetzt);

    /// <summary>Baut Betreff und Text einer Fehler-Mail aus dem Ergebnis.</summary>
    public static (string Betreff, string Text) Fehlerbericht(BackupJob job, BackupErgebnis ergebnis, DateTime zeit) {
        var fehler = ergebnis.Status == JobStatus.Fehler;
        var betreff = Sprache.T((fehler ? "mail_betreff_fehler" : "mail_betreff_warnung")
            + (job.IstSync ? "_sync" : ""), job.Name, Environment.MachineName);

        var zeilen = new List<string> {
            Sprache.T((fehler ? "mail_text_fehler" : "mail_text_warnung")
                + (job.IstSync ? "_sync" : ""), job.Name),
            "",
            Sprache.T("mail_zeile_pc", Environment.MachineName),
            Sprache.T("mail_zeile_zeit", zeit.ToString("dd.MM.yyyy HH:mm")),
            Sprache.T("mail_zeile_ziel", job.Ziel),
            Sprache.T("mail_zeile_meldung", ergebnis.Meldung),
        };
        // Lines equal to the main message are left out, at most 20 remain, and each keeps only its
        // trimmed first line.
        var details = ergebnis.Fehler.Concat(ergebnis.Warnungen).Where(d => d != ergebnis.Meldung).Take(20).ToList();
        if (details.Count > 0) {
            zeilen.Add("");
            zeilen.Add(Sprache.T("mail_details"));
            zeilen.AddRange(details.Select(d => "- " + d.Split('\n')[0].Trim()));
        }
        zeilen.Add("");
        zeilen.Add("— FileBunker " + AppInfo.Version + " · " + AppInfo.Label);
        // Lines are joined with CRLF.
        return (betreff, string.Join("\r\n", zeilen));
    }

    /// <summary>Zeitlimit für den Versand in Millisekunden.</summary>
    public static int ZeitlimitMs { get; set; } = 30_000;
}

/// <summary>Fehler, den der Benutzer versteht.</summary>
public class MailFehler : Exception {
    public MailFehler(string meldung) : base(meldung) { }
}
