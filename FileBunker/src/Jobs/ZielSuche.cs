using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FileBunker.Jobs;

/// <summary>
/// Findet das Sicherungsziel auch dann wieder, wenn es nicht mehr unter dem
/// alten Laufwerksbuchstaben liegt.
///
/// Das Ziel trägt sein Salz in einer Datei auf dem Datenträger - und der
/// Job merkt sich genau dieses Salz. Das ist die Kennung: Pfad dazu, Salz
/// gelesen, fertig. Unabhängig davon, wo Windows den Datenträger einhängt.
/// </summary>
public static class ZielSuche
{
    /// <summary>
    /// This can be replaced. Wurzel and Finden use it whenever no drive list is passed in.
    /// </summary>
    public static Func<IReadOnlyList<string>> Laufwerke { get; set; } = WindowsLaufwerke;

    public static Func<string, bool> IstWechseldatentraeger { get; set; } = WindowsWechsel;

    private static IReadOnlyList<string> WindowsLaufwerke()
    {
        var liste = new List<string>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // The check is per drive, so a drive that throws is skipped and the rest are still
                // listed.
                try { if (drive.IsReady) liste.Add(drive.RootDirectory.FullName); }
                catch { }
            }
        }
        catch { }
        return liste;
    }

    private static bool WindowsWechsel(string pfad)
    {
        try
        {
            var wurzel = Path.GetPathRoot(pfad);
            return !string.IsNullOrEmpty(wurzel) && new DriveInfo(wurzel).DriveType == DriveType.Removable;
        }
        catch { return false; }
    }

    /// <summary>
    /// Das Salz des Ziels - das, was den Datenträger von jedem anderen
    /// unterscheidet. null: kein Ziel da, oder keines angelegt.
    /// </summary>
    public static string Kennung(string ordner)
    {
        try
        {
            var datei = Path.Combine(ordner, Kern.Archivkopf.Dateiname);
            if (!File.Exists(datei)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(datei));
            // If Salz is missing, this returns null. If Salz is not a string, GetString throws and
            // the catch also returns null.
            return doc.RootElement.TryGetProperty("Salz", out var salz) ? salz.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Das Laufwerk, auf dem der Pfad liegt - nicht blindlings das Erste in
    /// der Liste: sonst greift bei mehreren Datenträgern ein anderer als der
    /// richtige.
    /// </summary>
    public static string Wurzel(string pfad, IReadOnlyList<string> laufwerke = null)
    {
        laufwerke ??= Laufwerke();
        // The comparison ignores case, and the longest matching root wins. With roots "D:\" and
        // "D:\Mnt\", a path under D:\Mnt\ maps to "D:\Mnt\". If nothing matches, the result is
        // null.
        return laufwerke
            .Where(w => pfad.StartsWith(w, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(w => w.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// Ob das Laufwerk des Pfades gerade eingehängt ist.
    /// </summary>
    public static bool LaufwerkDa(string ziel) => Wurzel(ziel) != null;

    /// <summary>
    /// Beim Anlegen: Kennung merken, plus der Pfad relativ zum Laufwerk
    /// - falls der Stick später anders eingehängt wird.
    /// </summary>
    public static void Merken(BackupJob job)
    {
        var kennung = Kennung(job.Ziel);
        // With no marker file the job stays unchanged, and Finden can then only return the stored
        // path.
        if (kennung == null) return;

        job.ZielKennung = kennung;
        var wurzel = Wurzel(job.Ziel);
        if (wurzel != null)
            job.ZielRelativ = Path.GetRelativePath(wurzel, job.Ziel);
    }

    /// <summary>
    /// Wo das Ziel jetzt liegt - oder null, wenn es nirgends zu finden ist.
    /// </summary>
    public static string Finden(BackupJob job, IReadOnlyList<string> laufwerke = null)
    {
        // Ohne Kennung nur der gespeicherte Pfad
        if (string.IsNullOrEmpty(job.ZielKennung)) return job.Ziel;

        // Stand der gespeicherte Pfad noch: Kennung dort reicht
        if (Kennung(job.Ziel) == job.ZielKennung) return job.Ziel;

        // Without a path relative to the drive there is nothing to try on other roots.
        if (string.IsNullOrEmpty(job.ZielRelativ)) return null;

        // The first root with the same Salz wins. For example, Ziel "E:\Backup" stored as relative
        // "Backup" is found again at "F:\Backup".
        foreach (var wurzel in laufwerke ?? Laufwerke())
        {
            var nachher = Path.Combine(wurzel, job.ZielRelativ);
            if (Kennung(nachher) == job.ZielKennung) return nachher;
        }
        return null;
    }

    /// <summary>
    /// Trägt den gefundenen Ort des Ziels in den Job ein - false, wenn es
    /// nirgends zu finden ist.
    /// </summary>
    public static bool Nachfuehren(BackupJob job)
    {
        var gefunden = Finden(job);
        if (gefunden == null) return false;
        // Ziel is only overwritten when a place was found. On false the job keeps its old path.
        job.Ziel = gefunden;
        return true;
    }
}
