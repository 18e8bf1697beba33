using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace FileBunker.Kern;

/// <summary>
/// Die Schlüssel eines Archivs. Der eigentliche Zufallsschlüssel steht passwortverschlüsselt
/// im Archivkopf – so lässt sich das Passwort ändern, ohne alle Blöcke neu zu
/// verschlüsseln. Davon abgeleitet sind der Datenschlüssel (Nutzdaten) und der
/// Blockkennungsschlüssel (Bezeichnung im Speicher).
/// </summary>
public sealed class Schluessel
{
    /// <summary>Iterationen der Schlüsselableitung – jeder Öffnen-Versuch kostet sie einmal.</summary>
    public const int PasswortIterationen=600000;

    public byte[] Daten{get;}
    public byte[] Kennung{get;}

    private Schluessel(byte[] haupt)
    {
        // Distinct HKDF info strings keep the data key and the identifier key independent.
        // Changing either string breaks every existing archive.
        Daten=HKDF.DeriveKey(HashAlgorithmName.SHA256,haupt,32,null,Encoding.UTF8.GetBytes("FileBunker Daten"));
        Kennung=HKDF.DeriveKey(HashAlgorithmName.SHA256,haupt,32,null,Encoding.UTF8.GetBytes("FileBunker Kennung"));
    }

    /// <summary>Ein neuer Schlüssel für ein neues Archiv plus der fertige Kopf.</summary>
    public static (Schluessel,Archivkopf) Neu(string passwort)
    {
        // The master key is random, so changing the password only rewraps it in the header.
        var haupt=RandomNumberGenerator.GetBytes(32);
        var salz=RandomNumberGenerator.GetBytes(16);
        var kopf=new Archivkopf
        {
            Salz=Convert.ToBase64String(salz),
            Iterationen=PasswortIterationen,
            Hauptschluessel=Convert.ToBase64String(
                Verschluesselung.Verschluesseln(AusPasswort(passwort,salz,PasswortIterationen),haupt)),
        };
        return (new Schluessel(haupt),kopf);
    }

    public static Schluessel Oeffnen(string passwort,Archivkopf kopf)
    {
        var salz=Convert.FromBase64String(kopf.Salz);
        // The header's own salt and iteration count are used. A corrupt Base64 value throws
        // FormatException before this point.
        var pw=AusPasswort(passwort,salz,kopf.Iterationen);
        try
        {
            return new Schluessel(
                Verschluesselung.Entschluesseln(pw,Convert.FromBase64String(kopf.Hauptschluessel)));
        }
        catch(BeschaedigtException)
        {
            // A failed unwrap cannot be told apart from a damaged header; both are reported as a
            // wrong password.
            throw new FalschesPasswortException();
        }
    }

    /// <summary>
    /// Wie ein Block im Speicher heißt. Deterministisch, also derselbe Klartextblock desselben
    /// Archivs bekommt immer denselben Namen. Dadurch kann eine folgende Sicherung vorhandene
    /// Blöcke wiederverwenden (Deduplikation) und der sehende Speicher sie trotzdem nicht lesen,
    /// weil die Kennung nur mit dem Kennungsschlüssel berechenbar ist.
    /// </summary>
    public string BlockKennung(ReadOnlySpan<byte> klartext)
    {
        Span<byte> h=stackalloc byte[32];
        // A keyed HMAC, unlike a plain hash, hides whether known content is in the store.
        HMACSHA256.HashData(Kennung,klartext,h);
        return Convert.ToHexStringLower(h);
    }

    /// <summary>
    /// PBKDF2-SHA256 producing 32 bytes. The password is encoded as UTF-8, so identical text always
    /// yields the same key.
    /// </summary>
    private static byte[] AusPasswort(string passwort,byte[] salz,int iterationen)
        =>Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passwort),salz,
            iterationen,HashAlgorithmName.SHA256,32);
}

public class FalschesPasswortException:Exception
{
    public FalschesPasswortException():base("Das Passwort ist falsch."){}
}

public class BeschaedigtException:Exception
{
    public BeschaedigtException(string meldung):base(meldung){}
}
