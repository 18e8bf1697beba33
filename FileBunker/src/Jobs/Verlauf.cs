using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileBunker.Jobs;

/// <summary>
/// Merkt sich die letzten Läufe je Job, neueste zuerst.
/// Pro Job eine eigene Datei im Ordner "verlauf" neben den Jobs.
/// </summary>
public static class Verlauf
{
    public const int Hoechstens = 300;

    private static string Datei(JobSpeicher speicher, BackupJob job)
        => Path.Combine(speicher.Ordner, "verlauf", job.Id + ".json");

    public static List<VerlaufEintrag> Laden(JobSpeicher speicher, BackupJob job)
    {
        try
        {
            var datei = Datei(speicher, job);
            if (File.Exists(datei))
                return JsonSerializer.Deserialize<List<VerlaufEintrag>>(File.ReadAllText(datei), Optionen)
                    ?? new List<VerlaufEintrag>();
        }
        catch
        {
            // Defekte Chronik ist so gut wie leer - nächster Lauf baut neu auf
        }
        return new List<VerlaufEintrag>();
    }

    public static void Hinzufuegen(JobSpeicher speicher, BackupJob job, VerlaufEintrag eintrag)
    {
        try
        {
            var eintraege = Laden(speicher, job);
            // The list is newest first, so the new run goes to the front and trimming cuts only
            // the oldest. With 301 entries, index 300 is removed. A broken file loads as empty, so
            // it is replaced by a history holding only this run.
            eintraege.Insert(0, eintrag);
            if (eintraege.Count > Hoechstens)
                eintraege.RemoveRange(Hoechstens, eintraege.Count - Hoechstens);

            var datei = Datei(speicher, job);
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            // Writing to a side file first and then moving it over keeps the old history whole if
            // writing fails partway.
            var neu = datei + ".neu";
            File.WriteAllText(neu, JsonSerializer.Serialize(eintraege, Optionen));
            File.Move(neu, datei, overwrite: true);
        }
        catch
        {
            // Die Chronik ist Beiwerk - ein Schreibfehler kostet keinen Lauf
        }
    }

    public static void Loeschen(JobSpeicher speicher, BackupJob job)
    {
        // A missing file is not an error, and any other failure is swallowed.
        try { File.Delete(Datei(speicher, job)); } catch { }
    }

    private static readonly JsonSerializerOptions Optionen = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
