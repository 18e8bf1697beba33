using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileBunker.Jobs;

namespace FileBunker;

/// <summary>
/// Transfer der Einstellungen zwischen mehreren Geräten oder zur Sicherung: Jobs samt
/// ihren Passwörtern, Aussehen, Sprache und die Mail-Zugänge. Die Datei ist mit einem
/// Passwort verschlüsselt, das die Person auf beiden Seiten kennt — so bleibt nichts im
/// Klartext, nicht einmal die Namen der Jobs.
/// </summary>
public static class Umzug
{
    /// <summary>Endung der Datei — ohne den Punkt.</summary>
    public const string Endung = "fbsettings";

    private const string Kennung = "FileBunker-Einstellungen";

    // So oft wird das Passwort zum Schlüssel gestreckt — hoch genug, damit das
    // Raten des Passworts Zeit kostet, niedrig genug, damit das Öffnen nicht hängt.
    private const int Iterationen = 600_000;

    private static readonly JsonSerializerOptions Optionen = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Was in der Datei steht, entschlüsselt.</summary>
    public class Inhalt
    {
        public List<UmzugJob> Jobs { get; set; } = [];
        public string Design { get; set; } = "hell";
        public string? Sprache { get; set; }
        public MailEinstellungen Mail { get; set; } = new();
        public string MailPasswort { get; set; } = "";
    }

    /// <summary>
    /// Ein Job samt seinem Passwort. Das Passwort liegt im Job nur geschützt für dieses
    /// Gerät, also an dieser Stelle lose dabei, damit es auf der anderen Seite neu
    /// geschützt werden kann.
    /// </summary>
    public class UmzugJob
    {
        public BackupJob Job { get; set; } = new();
        public string Passwort { get; set; } = "";
    }

    // Die Hülle um die verschlüsselten Daten: was nach außen sichtbar ist — selbst der
    // Name des Programms gehört dazu — und was taugt, die Datei zu erkennen. Alles
    // andere steht in der Nutzdatei, die erst mit dem richtigen Passwort aufgeht.
    private class Huelle
    {
        public string Art { get; set; } = Kennung;
        public int Version { get; set; } = 1;
        public string Programm { get; set; } = "";
        public DateTime Erstellt { get; set; }
        public int Iterationen { get; set; }
        public string Salz { get; set; } = "";
        public string Daten { get; set; } = "";
    }

    /// <summary>Schreibt die Datei — mit dem Passwort verschlüsselt.</summary>
    public static void Exportieren(string datei, string passwort, JobSpeicher speicher, Einstellungen einstellungen)
    {
        var inhalt = new Inhalt
        {
            Design = einstellungen.Design,
            Sprache = einstellungen.Sprache,
            Mail = einstellungen.Mail.Kopie(),
            MailPasswort = Lesen(einstellungen.Mail.PasswortGeschuetzt),
        };
        inhalt.Mail.PasswortGeschuetzt = ""; // das Passwort steht lose in MailPasswort

        foreach (var job in speicher.Jobs)
        {
            // Copied through a JSON round trip so that clearing the password does not touch the
            // job stored in speicher.
            var kopie = JsonSerializer.Deserialize<BackupJob>(JsonSerializer.Serialize(job, Optionen), Optionen)!;
            kopie.PasswortGeschuetzt = "";
            // The password goes out readable for this machine only, so the other side can protect
            // it again for itself. If it cannot be read, it is left empty.
            inhalt.Jobs.Add(new UmzugJob { Job = kopie, Passwort = Lesen(job.PasswortGeschuetzt) });
        }

        var daten = JsonSerializer.SerializeToUtf8Bytes(inhalt, Optionen);

        var salz = RandomNumberGenerator.GetBytes(16);
        var schluessel = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passwort), salz, Iterationen, HashAlgorithmName.SHA256, 32);

        var nonce = RandomNumberGenerator.GetBytes(12);
        var verschluesselt = new byte[daten.Length];
        var markierung = new byte[16];
        using (var aes = new AesGcm(schluessel, 16))
            aes.Encrypt(nonce, daten, verschluesselt, markierung, Encoding.ASCII.GetBytes(Kennung));
        // Den Klartext im Speicher gleich wieder überschreiben.
        CryptographicOperations.ZeroMemory(daten);

        var huelle = new Huelle
        {
            Programm = "FileBunker " + AppInfo.Version,
            Erstellt = DateTime.UtcNow,
            Iterationen = Iterationen,
            Salz = Convert.ToBase64String(salz),
        };
        // The order nonce, ciphertext, tag must stay as Lesen cuts them apart: for 100 bytes of
        // JSON the payload holds 12 + 100 + 16 = 128 bytes.
        var payload = new byte[nonce.Length + verschluesselt.Length + markierung.Length];
        var pos = 0;
        nonce.CopyTo(payload, pos); pos += nonce.Length;
        verschluesselt.CopyTo(payload, pos); pos += verschluesselt.Length;
        markierung.CopyTo(payload, pos);
        huelle.Daten = Convert.ToBase64String(payload);

        // Written to a side file first and then moved over the target, so an interrupted write
        // never leaves a half-finished file under the real name.
        var temp = datei + ".neu";
        File.WriteAllText(temp, JsonSerializer.Serialize(huelle, Optionen));
        File.Move(temp, datei, true);
    }

    /// <summary>Liest die Datei und öffnet sie mit dem Passwort. Falsches Passwort gibt eine verständliche Meldung.</summary>
    public static Inhalt Lesen(string datei, string passwort)
    {
        Huelle huelle;
        try { huelle = JsonSerializer.Deserialize<Huelle>(File.ReadAllText(datei), Optionen)!; }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        { throw new UmzugFehler(Sprache.T("umzug_fehler_datei")); }

        // Newer file versions are refused instead of being read half way.
        if (huelle is null || huelle.Art != Kennung || huelle.Version > 1 || huelle.Iterationen <= 0)
            throw new UmzugFehler(Sprache.T("umzug_fehler_datei"));

        try
        {
            var salz = Convert.FromBase64String(huelle.Salz);
            var payload = Convert.FromBase64String(huelle.Daten);
            // Taken from the envelope rather than the constant, so files with a different
            // iteration count still open. Zero or less has already been rejected.
            var schluessel = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passwort), salz, huelle.Iterationen, HashAlgorithmName.SHA256, 32);

            // Layout of the payload: 12-byte nonce, then the ciphertext, then the 16-byte tag, so
            // the plaintext is as long as the payload minus 28. A payload shorter than 28 bytes
            // gives a negative length and ends up in the file-error branch.
            var klartext = new byte[payload.Length - 12 - 16];
            using (var aes = new AesGcm(schluessel, 16))
                aes.Decrypt(payload.AsSpan(0, 12), payload.AsSpan(12, klartext.Length), payload.AsSpan(12 + klartext.Length), klartext, Encoding.ASCII.GetBytes(Kennung));

            return JsonSerializer.Deserialize<Inhalt>(klartext, Optionen)
                ?? throw new UmzugFehler(Sprache.T("umzug_fehler_datei"));
        }
        catch (AuthenticationTagMismatchException)
        { throw new UmzugFehler(Sprache.T("umzug_fehler_passwort")); }
        catch (Exception ex) when (ex is FormatException or ArgumentException or JsonException or OverflowException)
        { throw new UmzugFehler(Sprache.T("umzug_fehler_datei")); }
    }

    /// <summary>
    /// Setzt Jobs, Aussehen, Sprache und Mail-Zugang neu ein — Jobs mit gleicher Kennung
    /// werden ersetzt, schon eingerichtete Jobs nicht angetastet. Gibt die Anzahl der
    /// Jobs zurück.
    /// </summary>
    public static int Uebernehmen(Inhalt inhalt, JobSpeicher speicher, Einstellungen einstellungen)
    {
        foreach (var eintrag in inhalt.Jobs)
        {
            var job = eintrag.Job;
            // The stored protection only applies on the machine that made it, so every password is
            // protected anew here. An empty password stays empty.
            job.PasswortGeschuetzt = string.IsNullOrEmpty(eintrag.Passwort)
                ? ""
                : Passwortschutz.Schuetzen(eintrag.Passwort);
            var bestehend = speicher.Jobs.FindIndex(j => j.Id == job.Id);
            // Same Id replaces the existing job in place and keeps its position. Jobs not in the
            // file stay as they are.
            if (bestehend >= 0) speicher.Jobs[bestehend] = job;
            else speicher.Jobs.Add(job);
        }
        // Saved only after all jobs are merged, so it runs once.
        speicher.Sichern();

        einstellungen.Design = inhalt.Design;
        einstellungen.Sprache = inhalt.Sprache;
        // The object from the file is taken over directly; its protected password is then set in
        // the next step.
        einstellungen.Mail = inhalt.Mail;
        einstellungen.Mail.PasswortGeschuetzt = string.IsNullOrEmpty(inhalt.MailPasswort)
            ? ""
            : Passwortschutz.Schuetzen(inhalt.MailPasswort);
        einstellungen.Sichern();

        return inhalt.Jobs.Count;
    }

    private static string Lesen(string geschuetzt)
    {
        // A password that cannot be read gives an empty string, so the export still goes ahead
        // without that password.
        if (string.IsNullOrEmpty(geschuetzt)) return "";
        try { return Passwortschutz.Lesen(geschuetzt); }
        catch { return ""; }
    }
}

/// <summary>Eine Meldung aus dem Umzug, die direkt dem Menschen gezeigt werden kann.</summary>
public class UmzugFehler(string meldung) : Exception(meldung);
