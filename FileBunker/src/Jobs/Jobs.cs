/*
 * Holds the settings of backup jobs and keeps them as one indented JSON list in a folder, with
 * enums written as names. JobSpeicher loads the list with Laden, writes it whole with Sichern and
 * derives a cache folder per job from its Id. Entfernen saves the list before it clears history
 * and cache. Passwortschutz stores a password as a prefixed string, and Lesen picks the decoder by
 * that prefix.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileBunker.Kern;
namespace FileBunker.Jobs;

public class BackupJob
{
	/// <summary>
	/// This is 32 hex digits without hyphens, and it names the job's cache folder, so changing it
	/// loses the link to that folder.
	/// </summary>
	public string Id { get; set; } = Guid.NewGuid().ToString("N");
	public string Name { get; set; } = "";
	public JobArt Art { get; set; }
	// Was der Spiegel mit an der Quelle gelöschten Dateien tut.
	public SpiegelLoeschen SyncLoeschen { get; set; }
	[JsonIgnore] public bool IstSync => Art == JobArt.Sync;
	public int PapierkorbTage { get; set; } = 30;
	public List<string> Quellen { get; set; } = [];
	public string Ziel { get; set; } = "";
	public string PasswortGeschuetzt { get; set; } = ""; // dpapi:... oder test:...
	public List<string> Ausnahmen { get; set; } = [];

	public Aufbewahrung? Staffel { get; set; }

	/// <summary>
	/// Without Staffel, Versionen (default 30) drives a count rule; otherwise Gestaffelt is set on
	/// the object Kopie returns rather than on Staffel itself.
	/// </summary>
	public Aufbewahrung Regel()
	{
		if (Staffel is null) return Aufbewahrung.NachAnzahl(Versionen);
		var regel = Staffel.Kopie();
		regel.Gestaffelt = true;
		return regel;
	}
	public int Versionen { get; set; } = 30;
	public Zeitplan Zeitplan { get; set; } = new();

	public bool BeimEinstecken { get; set; }

	public string ZielKennung { get; set; } = "";
	public string ZielRelativ { get; set; } = "";
	public DateTime? LetzteSicherung { get; set; }
	public JobStatus LetzterStatus { get; set; }
	public string LetzteMeldung { get; set; } = "";
}

public class JobSpeicher
{
	public string Ordner { get; }
	public List<BackupJob> Jobs { get; private set; } = [];

	public JobSpeicher(string? ordner = null) => Ordner = ordner ?? Einstellungen.Ordner;

	private string Datei => Path.Combine(Ordner, "jobs.json");
	public string CacheBasis => Path.Combine(Ordner, "cache");

	private static readonly JsonSerializerOptions Optionen = new()
	{
		WriteIndented = true,
		Converters = { new JsonStringEnumConverter() },
	};

	/// <summary>
	/// A missing file leaves Jobs as it was, and a JSON null gives an empty list. On a read or
	/// parse error the file is first copied to jobs.json.defekt, because the next Sichern would
	/// overwrite it with the now empty list.
	/// </summary>
	public void Laden()
	{
		try
		{
			if (File.Exists(Datei))
				Jobs = JsonSerializer.Deserialize<List<BackupJob>>(File.ReadAllText(Datei), Optionen) ?? [];
		}
		catch
		{
			try { File.Copy(Datei, Datei + ".defekt", true); } catch { }
			Jobs = [];
		}
	}

	public void Sichern()
	{
		Directory.CreateDirectory(Ordner);
		// Writing to a side file and then replacing jobs.json keeps a crash mid-write from leaving
		// a truncated list.
		var neu = Datei + ".neu";
		File.WriteAllText(neu, JsonSerializer.Serialize(Jobs, Optionen));
		File.Move(neu, Datei, true);
	}

	public string CacheOrdner(BackupJob job) => Path.Combine(CacheBasis, job.Id);

	/// <summary>Entfernt den Job aus der Liste, den Verlaufs-Dateien und dem Cache. Die Sicherung selbst bleibt, die will man danach oft noch lesen.</summary>
	public void Entfernen(BackupJob job)
	{
		Jobs.Remove(job);
		Sichern();
		Verlauf.Loeschen(this, job);
		try { Directory.Delete(CacheOrdner(job), true); } catch { }
	}
}

public static class Passwortschutz
{
	private static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("FileBunker");

	public static string Schuetzen(string passwort)
	{
		var bytes = Encoding.UTF8.GetBytes(passwort);
		if (OperatingSystem.IsWindows())
			return "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(bytes, Zusatz, DataProtectionScope.CurrentUser));
		return "test:" + Convert.ToBase64String(bytes);
	}

	public static string Lesen(string geschuetzt)
	{
		if (geschuetzt.StartsWith("dpapi:") && OperatingSystem.IsWindows())
			return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(geschuetzt[6..]), Zusatz, DataProtectionScope.CurrentUser));
		if (geschuetzt.StartsWith("test:"))
			return Encoding.UTF8.GetString(Convert.FromBase64String(geschuetzt[5..]));
		throw new InvalidOperationException("Passwort kann auf diesem PC nicht gelesen werden.");
	}
}
