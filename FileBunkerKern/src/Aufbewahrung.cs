/*
 * Chooses which backup versions to keep, either the newest N or by tiers of days, weeks, months
 * and years. Behalten takes the version times and returns the indices of the versions to keep, and
 * the newest version is kept in every mode. ZeitAusName recovers a version's time from its file
 * name.
 */
#pragma warning disable CS1573, CS1591
using System.Globalization;
using System.Text.Json.Serialization;

namespace FileBunker.Kern;

public class Aufbewahrung
{
    [JsonPropertyName("anzahl")]             public int Anzahl{get;set;}=30;
    [JsonPropertyName("gestaffelt")]         public bool Gestaffelt{get;set;}
    [JsonPropertyName("tage")]               public int Tage{get;set;}=7;
    [JsonPropertyName("wochen")]             public int Wochen{get;set;}=4;
    [JsonPropertyName("monate")]             public int Monate{get;set;}=12;
    [JsonPropertyName("jahre")]              public int Jahre{get;set;}
    [JsonPropertyName("alle_tage")]          public int AlleTage{get;set;}=2;

    public static Aufbewahrung NachAnzahl(int anzahl)=>new Aufbewahrung{Anzahl=anzahl};

    public static Aufbewahrung Staffel(int tage=7,int wochen=4,int monate=12,int jahre=0,int alleTage=2)
        =>new Aufbewahrung{Gestaffelt=true,Tage=tage,Wochen=wochen,Monate=monate,Jahre=jahre,AlleTage=alleTage};

    public Aufbewahrung Kopie()=>(Aufbewahrung)MemberwiseClone();

    public HashSet<int> Behalten(IReadOnlyList<DateTime> zeiten)
    {
        // Indices ordered from newest to oldest; every later step relies on this order.
        var reihe=Enumerable.Range(0,zeiten.Count).OrderByDescending(i=>zeiten[i]).ToList();
        var bleiben=new HashSet<int>();
        if(reihe.Count==0)return bleiben;
        // The newest version survives even when every tier is zero.
        bleiben.Add(reihe[0]);

        if(!Gestaffelt)
        {
            // A count of zero or less keeps every version.
            if(Anzahl<=0)return new HashSet<int>(reihe);
            // For example, Anzahl 3 with five versions keeps the three newest.
            foreach(var i in reihe.Take(Anzahl))bleiben.Add(i);
            return bleiben;
        }

        // Alles aus den letzten AlleTage Tagen vor der neuesten Version bleibt.
        if(AlleTage>0)
        {
            // For example, with AlleTage 2 and the newest version at day 10 12:00, everything from
            // day 8 12:00 on stays.
            DateTime grenze=zeiten[reihe[0]].AddDays(-AlleTage);
            foreach(var i in reihe)
            {
                // Breaking is correct because the order is descending, so all later entries are
                // older.
                if(zeiten[i]<grenze)break;
                bleiben.Add(i);
            }
        }
        // Walks from newest to oldest and keeps the first, and so newest, version of each distinct
        // period key, stopping after anzahl distinct periods. Periods are counted only where
        // versions exist, so Tage 7 means the seven most recent days that have a version.
        void JeZeitraum(int anzahl,Func<DateTime,string> zeitraum)
        {
            if(anzahl<=0)return;
            var je=new HashSet<string>();
            foreach(var i in reihe)
            {
                if(je.Add(zeitraum(zeiten[i])))bleiben.Add(i);
                if(je.Count>=anzahl)return;
            }
        }
        JeZeitraum(Tage,z=>z.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));
        // The ISO week-year is used so that late-December days in week 1 group with the following
        // year.
        JeZeitraum(Wochen,z=>$"{ISOWeek.GetYear(z)}-W{ISOWeek.GetWeekOfYear(z)}");
        JeZeitraum(Monate,z=>z.ToString("yyyy-MM",CultureInfo.InvariantCulture));
        JeZeitraum(Jahre,z=>z.Year.ToString(CultureInfo.InvariantCulture));
        // The result is the union of all tiers, so one version may satisfy several of them.
        return bleiben;
    }

    /// <summary>Die Zeitmarke einer Versionsdatei.</summary>
    public static DateTime? ZeitAusName(string name)
    {
        // The extension and an optional "v-" prefix are removed. A remainder that does not match
        // the pattern exactly gives null, and a match is read as UTC and then converted to local
        // time.
        string s=Path.GetFileNameWithoutExtension(name);
        if(s.StartsWith("v-"))s=s[2..];
        return DateTime.TryParseExact(s,"yyyyMMdd'T'HHmmssfff'Z'",CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out var z)?z.ToLocalTime():null;
    }
}
