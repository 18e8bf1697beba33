/*
 * Stores per-user preferences as indented JSON in a FileBunker folder under the application data
 * directory, loading and saving the whole object at once.
 */
namespace FileBunker;

///<summary>Was nur für diesen Anwender gilt. Sie liegt im Benutzerprofil.</summary>
public class Einstellungen
{
    public string Sprache { get; set; }
    public string Design { get; set; } = "hell";
    public bool UpdatesPruefen { get; set; } = true;
    public bool InfobereichErklaert { get; set; }
    public bool WillkommenGezeigt { get; set; }
    public DateTime? LetzteUpdatePruefung { get; set; }
    public MailEinstellungen Mail { get; set; } = new();

    public static string Ordner => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileBunker");
    private static string Datei => Path.Combine(Ordner, "einstellungen.json");

    public static Einstellungen Laden()
    {
        try
        {
            // A missing file, unreadable JSON or a null result all fall back to the default
            // values, and exceptions are swallowed.
            if (File.Exists(Datei))
                return System.Text.Json.JsonSerializer.Deserialize<Einstellungen>(File.ReadAllText(Datei)) ?? new Einstellungen();
        }
        catch { }
        return new Einstellungen();
    }

    public void Sichern()
    {
        try
        {
            // The folder is created on each save because it may not exist yet; write errors are
            // ignored.
            Directory.CreateDirectory(Ordner);
            File.WriteAllText(Datei, System.Text.Json.JsonSerializer.Serialize(this,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
