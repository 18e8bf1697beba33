using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileBunker;

/// <summary>
///     Prüft, ob eine neuere Version verfügbar ist – über eine kleine Datei
///     <c>version.json</c>, die der Absender auf seinem Server ablegt
///     (unter der Adresse <see cref="Adresse" />).
/// </summary>
public static class Updates
{
    /// <summary>Prüfabstand – höchstens einmal am Tag fragen.</summary>
    public static readonly TimeSpan Abstand = TimeSpan.FromDays(1);

    /// <summary>Liest die <c>version.json</c>.</summary>
    public static Func<CancellationToken, Task<string>> Laden { get; set; } = InternetLaden;

    /// <summary>
    /// Returns the published info only when it is newer than the running version, otherwise null;
    /// an empty or unparsable file throws FormatException instead.
    /// </summary>
    public static async Task<VersionInfo?> PruefenAsync(CancellationToken abbruch = default)
    {
        var inhalt = await Laden(abbruch);
        var info = JsonSerializer.Deserialize<VersionInfo>(inhalt)
                 ?? throw new FormatException("version.json ist leer.");
        if (!Version.TryParse(info.Version, out var neu))
            throw new FormatException("version.json: ungültige Version.");
        // Ohne URL verweist die App auf die Download-Seite.
        if (string.IsNullOrWhiteSpace(info.Url))
            info.Url = DownloadSeite;
        // AppInfo.Version must parse as a Version, or Version.Parse throws here.
        return IstNeuer(neu, Version.Parse(AppInfo.Version)) ? info : null;
    }

    public static bool IstNeuer(Version neu, Version jetzt) =>
        Normal(neu).CompareTo(Normal(jetzt)) > 0;

    /// <summary>Ohne Revisionsnummer.</summary>
    private static Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    /// <summary>Adresse der <c>version.json</c>.</summary>
    public const string Adresse = "https://downloads.example/filebunker/version.json";

    /// <summary>Noch einmal prüfen? Nur wenn Prüfung an und letzte Prüfung lange her oder nie.</summary>
    public static bool Faellig(Einstellungen e, DateTime jetzt)
    {
        if (StoreVersion.Aktiv || !e.UpdatesPruefen) return false;
        // A last check lying in the future, for example after the clock was set back, also counts
        // as due so the check cannot stall.
        return e.LetzteUpdatePruefung is not { } letzte || jetzt - letzte >= Abstand || letzte > jetzt;
    }

    /// <summary>Download-Seite des Absenders.</summary>
    public const string DownloadSeite = "https://downloads.example/filebunker/";

    private static async Task<string> InternetLaden(CancellationToken abbruch)
    {
        // A new client per call, disposed on return; the 15-second timeout raises an exception
        // that the caller has to handle.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FileBunker/" + AppInfo.Version);
        return await client.GetStringAsync(Adresse, abbruch);
    }
}

/// <summary>Der Inhalt der <c>version.json</c>: die neueste Version und wo sie liegt.</summary>
public class VersionInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}
