namespace FileBunker;

/// <summary>
/// Die Mail-Einstellungen: Empfänger, Ausgangsserver, Anmeldung und das geschützte Passwort.
/// </summary>
public class MailEinstellungen
{
    /// <summary>Schaltet den Mail-Versand ein. Aus heißt: es wird keine Mail verschickt.</summary>
    public bool Aktiv { get; set; }

    /// <summary>Die Art der Verschlüsselung zum Ausgangsserver.</summary>
    public MailSicherheit Sicherheit { get; set; }

    /// <summary>An wen. Es muss ein Postfach sein, das MailKit akzeptiert.</summary>
    public string An { get; set; } = "";

    /// <summary>Der Ausgangsserver, zum Beispiel smtp.gmail.com.</summary>
    public string Server { get; set; } = "";

    /// <summary>Der Port. Für STARTTLS ist das 587, für sofortiges TLS 465, für gar nichts 25;
    /// das Fenster bietet einen Knopf je Anbieter, der beides einträgt.</summary>
    public int Port { get; set; } = 587;

    /// <summary>Der Anmeldename am Server. Nicht die eigene Adresse, sondern die, mit der man sich
    /// einloggt: bei Gmail die Gmail-Adresse, bei GMX die GMX-Adresse, nicht beides auseinander.</summary>
    public string Benutzer { get; set; } = "";

    /// <summary>Das Passwort in geschützter Form. Nie loggen, nie in eine Fehlermeldung, die ein
    /// Benutzer kopieren würde.</summary>
    public string PasswortGeschuetzt { get; set; } = "";

    /// <summary>Nicht nur Fehlschläge, sondern auch Warnungen mailen.</summary>
    public bool AuchWarnungen { get; set; }

    /// <summary>Eine flache Kopie der Einstellungen.</summary>
    public MailEinstellungen Kopie() => (MailEinstellungen)MemberwiseClone();

    /// <summary>
    /// Only recipient, server and a positive port are required; user name and password may stay
    /// empty for a server without login.
    /// </summary>
    public bool Vollstaendig => !string.IsNullOrWhiteSpace(An) && !string.IsNullOrWhiteSpace(Server) && Port > 0;
}

/// <summary>
/// Ein bekannter Ausgangsserver: Anbieter, Server, Port, die Art der Verschlüsselung und ein
/// Hilfslink. Ein Knopfdruck trägt die Werte ein; ein eigener Server wird von Hand eingetragen.
/// </summary>
public record MailAnbieter(string Name, string Server, int Port, MailSicherheit Sicherheit, string? HilfeUrl)
{
    /// <summary>
    /// The provider list shows each entry by its name through ToString.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Each entry pairs the port with its mode: 587 with STARTTLS, 465 with TLS from the start; a
    /// wrong pair would fail the connection handshake.
    /// </summary>
    public static readonly MailAnbieter[] Alle =
    [
        new("Gmail", "smtp.gmail.com", 587, MailSicherheit.StartTls,
            "https://myaccount.google.com/apppasswords"),
        new("GMX", "mail.gmx.net", 587, MailSicherheit.StartTls,
            "https://support.gmx.ch/pop-imap/einschalten.html"),
        new("Bluewin", "smtpauths.bluewin.ch", 465, MailSicherheit.SslTls, null),
        new("Outlook.com", "smtp-mail.outlook.com", 587, MailSicherheit.StartTls, null),
    ];
}
