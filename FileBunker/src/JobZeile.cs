using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Data.Converters;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using FileBunker.Jobs;
using FileBunker.Kern;

namespace FileBunker;

/// <summary>Eine Zeile der Auftragsliste als eigenes Objekt: die Datei und die Oberfläche lesen
/// dieselben Felder, so kann man nicht auseinanderlaufen.</summary>
public class JobZeile
{
    public JobZeile(BackupJob job, string? laufend = null, DateTime? jetzt = null, IReadOnlyList<VerlaufEintrag>? verlauf = null)
    {
        Job = job;
        // A missing history becomes an empty list, so HatVerlauf and the row template never see
        // null.
        Verlauf = verlauf ?? [];
        PlanText = PlanTexte.Zeile(job, jetzt ?? DateTime.Now);
        Laeuft = laufend is not null;
        // Without a last backup the time stays empty, and the status keys that use it are then
        // shown with an empty time.
        var zeit = job.LetzteSicherung?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "";
        // A running job's progress text replaces the last result entirely; the status switch is
        // only reached when laufend is null.
        StatusText = laufend ?? job.LetzterStatus switch
        {
            JobStatus.Ok => Sprache.T(job.IstSync ? "status_sync_ok" : "status_ok", zeit, job.LetzteMeldung),
            JobStatus.Warnung => Sprache.T("status_warnung", zeit, job.LetzteMeldung),
            JobStatus.Fehler => Sprache.T("status_fehler", zeit, job.LetzteMeldung),
            JobStatus.Abgebrochen => Sprache.T("status_abgebrochen", zeit),
            _ => Sprache.T(job.IstSync ? "status_sync_nochnie" : "status_nochnie")
        };
    }

    public BackupJob Job { get; }
    public string Name => Job.Name;
    public string ZielText => Job.IstSync
        ? Sprache.T("job_sync_ziel", Job.Quellen.FirstOrDefault() ?? "", Job.Ziel) : Sprache.T("job_ziel", Job.Ziel);
    public bool IstSync => Job.IstSync;
    public string Plakette => Sprache.T("sync_plakette");
    public string StatusText { get; }
    public string PlanText { get; }
    /// <summary>Die letzten Läufe, für das Aufklappfeld in der Liste; leer bis zum ersten Mal.</summary>
    public IReadOnlyList<VerlaufEintrag> Verlauf { get; }
    public bool HatVerlauf => Verlauf.Count > 0;
    public bool Laeuft { get; }
    /// <summary>
    /// While a job runs none of the three result flags is set, so the row shows no stale colour
    /// from the previous run.
    /// </summary>
    public bool IstOk => !Laeuft && Job.LetzterStatus == JobStatus.Ok;
    public bool IstWarnung => !Laeuft && Job.LetzterStatus == JobStatus.Warnung;
    public bool IstFehler => !Laeuft && Job.LetzterStatus == JobStatus.Fehler;
}

/// <summary>
/// Die Texte zu Zeitplan und Aufbewahrung, wie sie in der Auftragsliste stehen.
/// </summary>
public static class PlanTexte
{
    /// <summary>Aufbewahrung in Menschensprache: "alle 7 Tage, 30 Tage".</summary>
    public static string Aufbewahrung(Aufbewahrung a)
    {
        var teile = new List<string>();
        if (a.AlleTage > 0)
            teile.Add(Sprache.T("staffel_alle_tage", a.AlleTage));
        if (a.Tage > 0)
            teile.Add(Sprache.T("staffel_tage", a.Tage));
        if (a.Wochen > 0)
            teile.Add(Sprache.T("staffel_wochen", a.Wochen));
        if (a.Monate > 0)
            teile.Add(Sprache.T("staffel_monate", a.Monate));
        if (a.Jahre > 0)
            teile.Add(Sprache.T("staffel_jahre", a.Jahre));
        return teile.Count == 0 ? Sprache.T("staffel_nur_neuste") : string.Join(", ", teile);
    }

    /// <summary>Die Minute des Tages als Uhrzeit hh:mm.</summary>
    public static string Uhrzeit(int minute) => $"{minute / 60:00}:{minute % 60:00}";

    /// <summary>Ein Wochentag kurz, aus der Sprachdatei. Dort steht Montag an erster Stelle, bei
    /// .NET hat Sonntag den Wert null.</summary>
    public static string TagKurz(DayOfWeek tag) =>
        Sprache.T("tage_kurz").Split(',')[((int)tag + 6) % 7];

    /// <summary>Die Regel zum Auftrag. Mit Uhrzeit, damit man beim Überfliegen der Liste sieht,
    /// WANN ein Auftrag losgeht, denn der Sinn des Plans ist genau das.</summary>
    public static string Regel(Zeitplan plan)
    {
        // An inactive plan and a plan with no days both read as off, before any time is formatted.
        if (!plan.Aktiv || plan.Tage.Count == 0)
            return Sprache.T("plan_aus");
        var uhrzeit = Uhrzeit(plan.Minute);
        if (plan.IstTaeglich)
            return Sprache.T("plan_taeglich", uhrzeit);
        // Duplicate days are dropped and the order starts at Monday: (Sunday 0 + 6) % 7 = 6 puts
        // Sunday last, Monday (1) at 0.
        var tage = string.Join(", ", plan.Tage.Distinct().OrderBy(t => ((int)t + 6) % 7).Select(TagKurz));
        return Sprache.T("plan_tage", tage, uhrzeit);
    }

    /// <summary>Ein Termin relativ zu heute: "heute 02:00", "morgen 02:00", sonst Tag mit Datum und
    /// Uhrzeit, denn bei einem seltenen Plan ist der nächste Termin schon eine Woche weg und "am
    /// Freitag" allein bräuchte dann noch einen Rückblick aufs Datum.</summary>
    public static string Termin(DateTime termin, DateTime jetzt)
    {
        var uhrzeit = termin.ToString("HH:mm");
        // Only German and English are handled here; any other language gets the German words.
        if (termin.Date == jetzt.Date)
            return (Sprache.Aktuell == "en" ? "today " : "heute ") + uhrzeit;
        if (termin.Date == jetzt.Date.AddDays(1))
            return (Sprache.Aktuell == "en" ? "tomorrow " : "morgen ") + uhrzeit;
        return $"{TagKurz(termin.DayOfWeek)} {termin:dd.MM.} {uhrzeit}";
    }

    /// <summary>Ein Auftrag ohne aktiven Plan zeigt NICHT noch seine Uhrzeit: ein bestehender
    /// Auftrag mit alter Minute und ausgeschaltetem Zeitplan hätte sonst "aus 14:00" gestanden, und
    /// die Uhrzeit gehört niemandem, der gar nicht läuft. Und erst nach dem Aus-Fall prüfen: ein
    /// Plan ohne Tage hat nach seiner Regel nie einen Termin, das Ausschalten wäre verlorengegangen.</summary>
    public static string Zeile(BackupJob job, DateTime jetzt)
    {
        // This check must stay first, because a due or next-date check on an off plan would show a
        // time for a job that never starts.
        if (!job.Zeitplan.Aktiv || job.Zeitplan.Tage.Count == 0)
            return job.BeimEinstecken ? Sprache.T("plan_nur_einstecken") : Sprache.T("plan_zeile_aus");
        var einsteck = job.BeimEinstecken ? Sprache.T("plan_einstecken_zusatz") : "";
        // The last backup is compared in local time, like jetzt, so the due check does not shift
        // by the UTC offset.
        if (job.Zeitplan.IstFaellig(job.LetzteSicherung?.ToLocalTime(), jetzt))
        {
            // Der Sinn einer Zeitplanzeile: nicht nur die Regel, sondern WARUM jetzt: fällig, oder
            // es wartet auf den Datenträger, weil das Ziel noch nicht gefunden wird.
            var ziel = ZielSuche.Finden(job);
            // Due but with no target found, or its drive not present, the line says it waits for
            // the disk instead of claiming it is due.
            return Sprache.T(ziel is not null && ZielSuche.LaufwerkDa(ziel)
                ? "plan_faellig" : "plan_wartet_disk", Regel(job.Zeitplan));
        }
        var termin = job.Zeitplan.NaechsterTermin(jetzt);
        // A plan that yields no next date is shown as off, and the plug-in suffix is only added to
        // a line with a date.
        return termin is null ? Sprache.T("plan_zeile_aus") : Sprache.T("plan_zeile", Regel(job.Zeitplan), Termin(termin.Value, jetzt)) + einsteck;
    }
}
