using System.IO.Compression;
using System.Security.Cryptography;

namespace FileBunker.Kern;

/// <summary>
/// Das eigentliche Format: je verschlüsseltem Datensatz
/// MAGIC(4) | Nonce(12) | Ciphertext | Tag(16). Das Kennzeichen ist als zusätzliche Daten mit
/// authentifiziert. Klartext wird erst nach geprüftem Tag herausgegeben.
/// Innen sitzt vor den Daten ein Byte, das angibt, ob sie komprimiert sind.
/// </summary>
public static class Verschluesselung
{
    private const int NonceLaenge = 12;
    private const int TagLaenge = 16;

    /// <summary>4 Bytes MAGIC, 16 Bytes Tag, 12 Bytes Nonce.</summary>
    public const int Zusatz = NonceLaenge + TagLaenge + 4;

    /// <summary>Verschlüsselt mit AES-GCM und einer zufälligen Nonce.</summary>
    public static byte[] Verschluesseln(byte[] schluessel, ReadOnlySpan<byte> klartext)
    {
        var ausgabe = new byte[Zusatz + klartext.Length];
        Kennzeichen.CopyTo(ausgabe, 0);
        // A fresh random nonce per record keeps the nonce from repeating under one key.
        Span<byte> nonce = ausgabe.AsSpan(4, NonceLaenge); RandomNumberGenerator.Fill(nonce);
        Span<byte> cipher = ausgabe.AsSpan(16, klartext.Length);
        Span<byte> tag = ausgabe.AsSpan(16 + klartext.Length, TagLaenge);
        using var gcm = new AesGcm(schluessel, TagLaenge);
        // The marker is bound as associated data, so changing the four header bytes makes the tag
        // check fail.
        gcm.Encrypt(nonce, klartext, cipher, tag, Kennzeichen);
        return ausgabe;
    }

    public static byte[] Entschluesseln(byte[] schluessel, ReadOnlySpan<byte> daten)
    {
        // Anything shorter than header plus tag, or with a different marker, is rejected before
        // decryption is tried.
        if (daten.Length < Zusatz || !daten[..4].SequenceEqual(Kennzeichen))
            throw new BeschaedigtException("Unbekanntes Datenformat.");
        var nonce = daten.Slice(4, NonceLaenge);
        // The ciphertext sits between the 16 header bytes (4 marker + 12 nonce) and the 16-byte
        // tag; for 100 bytes of data that is 100 − 32 = 68 bytes.
        var cipher = daten.Slice(16, daten.Length - Zusatz);
        var tag = daten.Slice(16 + daten.Length - Zusatz, TagLaenge);
        var klartext = new byte[cipher.Length];
        try
        {
            using var gcm = new AesGcm(schluessel, TagLaenge);
            gcm.Decrypt(nonce, cipher, tag, klartext, Kennzeichen);
        }
        catch (AuthenticationTagMismatchException)
        {
            // A wrong key and altered data both surface here as the same tag mismatch, so the
            // message cannot tell them apart.
            throw new BeschaedigtException("Daten sind beschädigt oder das Passwort stimmt nicht.");
        }
        return klartext;
    }

    /// <summary>
    /// Komprimieren (wenn es mindestens 5 % spart) und verschlüsseln. Vor die Daten kommt ein Byte:
    /// 1 für komprimiert, 0 für unverändert.
    /// </summary>
    public static byte[] Einpacken(byte[] schluessel, ReadOnlySpan<byte> daten)
    {
        var gepackt = Komprimieren(daten);
        byte[] innen;
        // Compressed data is kept only if it is under 95 % of the input, e.g. 1000 bytes must pack
        // to under 950; a leading byte 1 or 0 records the choice inside the encrypted data.
        if (gepackt is { Length: var n } && n < daten.Length * 0.95) { innen = [1, .. gepackt]; }
        else { innen = [0, .. daten]; }
        return Verschluesseln(schluessel, innen);
    }

    public static byte[] Auspacken(byte[] schluessel, ReadOnlySpan<byte> daten)
    {
        var roh = Entschluesseln(schluessel, daten);
        return roh[0] switch
        {
            0 => roh[1..],
            1 => Entpacken(roh.AsSpan(1)),
            _ => throw new BeschaedigtException("Unbekannte Komprimierung."),
        };
    }

    /// <summary>Brotli auf schnellster Stufe; unter 64 Bytes wird nicht komprimiert.</summary>
    private static byte[]? Komprimieren(ReadOnlySpan<byte> daten)
    {
        if (daten.Length < 64) return null;
        using var ausgabe = new MemoryStream();
        using (var brotli = new BrotliStream(ausgabe, CompressionLevel.Fastest, leaveOpen: true))
            brotli.Write(daten);
        return ausgabe.ToArray();
    }

    /// <summary>Das Gegenstück zum Komprimieren.</summary>
    private static byte[] Entpacken(ReadOnlySpan<byte> daten)
    {
        using var quelle = new MemoryStream(daten.ToArray());
        using var brotli = new BrotliStream(quelle, CompressionMode.Decompress);
        using var ausgabe = new MemoryStream();
        brotli.CopyTo(ausgabe);
        return ausgabe.ToArray();
    }

    private static readonly byte[] Kennzeichen = "FBK1"u8.ToArray();
}
