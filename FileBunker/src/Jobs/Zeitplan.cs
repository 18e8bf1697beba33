using System;
using System.Collections.Generic;
using System.Linq;

namespace FileBunker.Jobs;

/// <summary>
/// Wann ein Job laufen soll.
///
/// Regel: an bestimmten Wochentagen, einmal am Tag, zu einer bestimmten
/// Uhrzeit.
/// </summary>
public class Zeitplan
{
    public bool Aktiv { get; set; }

    /// <summary>An diesen Tagen laufen. Alle sieben: täglich.</summary>
    public List<DayOfWeek> Tage { get; set; } = AlleTage();

    /// <summary>Die Uhrzeit, in Minuten (z.B. 720 = 12:00).</summary>
    public int Minute { get; set; } = 12 * 60;

    /// <summary>Termine vor diesem Zeitpunkt zählen nicht.</summary>
    public DateTime GueltigAb { get; set; }

    public static List<DayOfWeek> AlleTage() => new()
    {
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    };

    /// <summary>
    /// Distinct keeps duplicate entries from counting twice.
    /// </summary>
    public bool IstTaeglich => Tage.Distinct().Count() == 7;

    /// <summary>
    /// An inactive plan or an empty day list yields no dates at all.
    /// </summary>
    private bool Planbar => Aktiv && Tage.Count > 0;

    private DateTime Termin(DateTime tag)
        => tag.Date.AddMinutes(Math.Clamp(Minute, 0, 24 * 60 - 1));

    /// <summary>Der letzte Termin, der heute oder früher schon gewesen ist.</summary>
    public DateTime? LetzterTermin(DateTime jetzt)
    {
        if (!Planbar) return null;
        // Eight days, 0 to 7. With a single weekday whose time today has not come yet, the last
        // date lies exactly seven days back.
        for (var zurueck = 0; zurueck <= 7; zurueck++)
        {
            var tag = jetzt.Date.AddDays(-zurueck);
            var termin = Termin(tag);
            if (!Tage.Contains(tag.DayOfWeek) || termin > jetzt) continue;
            return termin;
        }
        return null;
    }

    /// <summary>Der nächste Termin, der nach jetzt kommt.</summary>
    public DateTime? NaechsterTermin(DateTime jetzt)
    {
        if (!Planbar) return null;
        for (var vor = 0; vor <= 7; vor++)
        {
            var tag = jetzt.Date.AddDays(vor);
            var termin = Termin(tag);
            // Strictly later: a date equal to jetzt counts as the last date, not the next.
            if (!Tage.Contains(tag.DayOfWeek) || termin <= jetzt) continue;
            return termin;
        }
        return null;
    }

    /// <summary>
    /// Fällig: der letzte Termin ist gekommen, seither wurde noch nicht gesichert.
    /// Termine vor GueltigAb zählen nicht.
    /// </summary>
    public bool IstFaellig(DateTime? letzterLauf, DateTime jetzt)
    {
        var termin = LetzterTermin(jetzt);
        if (termin == null || termin < GueltigAb) return false;
        // A run exactly at the date counts as done.
        return letzterLauf == null || letzterLauf < termin;
    }

    /// <summary>Eigenständige Kopie mit eigener Liste der Tage.</summary>
    public Zeitplan Kopie() => new()
    {
        Aktiv = Aktiv,
        Tage = new List<DayOfWeek>(Tage),
        Minute = Minute,
        GueltigAb = GueltigAb,
    };

    /// <summary>Gleiche Regel - unabhängig von der Reihenfolge der Tage.</summary>
    public bool GleicheRegel(Zeitplan andere)
        => Aktiv == andere.Aktiv
            && Minute == andere.Minute
            && Tage.Distinct().OrderBy(t => t).SequenceEqual(andere.Tage.Distinct().OrderBy(t => t));
}
