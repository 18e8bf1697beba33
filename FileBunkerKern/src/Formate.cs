/*
 * Stores any value as JSON encrypted with the archive's data key. Auspacken reverses Einpacken and
 * turns JSON errors, empty results and decryption failures into a BeschaedigtException whose
 * message begins with the given entry name.
 */
using System.Text.Json;

namespace FileBunker.Kern;

/// <summary>JSON-Einträge, verschlüsselt mit dem Datenschlüssel.</summary>
internal static class Formate
{
    private static readonly JsonSerializerOptions Optionen=new JsonSerializerOptions();

    public static byte[] Einpacken<T>(Schluessel s,T wert)=>
        Verschluesselung.Einpacken(s.Daten,
        JsonSerializer.SerializeToUtf8Bytes(wert,Optionen));

    public static T Auspacken<T>(Schluessel s,byte[] daten,string name)
    {
        try
        {
            var klartext=Verschluesselung.Auspacken(s.Daten,daten);
            // The JSON literal null would give null here and is treated as damage.
            return JsonSerializer.Deserialize<T>(klartext,Optionen)??throw new BeschaedigtException(name+" ist leer.");
        }
        catch(JsonException){throw new BeschaedigtException(name+" ist beschädigt.");}
        catch(BeschaedigtException e){throw new BeschaedigtException(name+": "+e.Message);}
    }
}
