namespace FileBunker;

/// <summary>Die Verbindungssicherheit fuer den Mailversand.</summary>
public enum MailSicherheit
{
    /// <summary>
    /// StartTls is value zero, so an unset MailSicherheit means StartTls.
    /// </summary>
    StartTls,
    SslTls,
    Keine
}
