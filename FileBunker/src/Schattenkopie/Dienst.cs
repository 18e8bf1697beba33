using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using FileBunker.Kern;
namespace FileBunker.Schattenkopie;

/// <summary>
/// Windows-Dienst, der Schattenkopien im Auftrag der GUI anlegt.
/// Systemweite Schattenkopien braucht Administratorrechte, die eine GUI
/// laufender Sicherungen nicht ständig haben soll. Deshalb macht das der
/// Dienst (der als LocalSystem läuft), auf Anfrage einer angemeldeten GUI
/// über eine lokale Leitung. Geliehene Kopien gehören der GUI; der Dienst
/// schließt sie beim Beenden.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class Dienst : ServiceBase
{
	/// <summary>
	/// Cap on shadow copies one connection may hold at once; the ninth "erstellen" on the same
	/// connection is refused until one is deleted.
	/// </summary>
	private const int HoechstensProVerbindung = 8;
	/// <summary>
	/// Guards the list file, which every connection task and the start/stop cleanup read and
	/// rewrite.
	/// </summary>
	private static readonly object Sperre = new();

	private CancellationTokenSource? _stop;
	private Task? _lauf;

	public Dienst() => ServiceName = Protokoll.DienstName;

	private static string Ordner => AppContext.BaseDirectory;
	/// <summary>
	/// One shadow-copy ID per line, kept on disk so that copies outlive a crash of the service and
	/// can be removed at the next start.
	/// </summary>
	private static string Liste => Path.Combine(Ordner, "schattenkopien.txt");

	protected override void OnStart(string[] args)
	{
		// Runs before the pipe accepts anyone, so only leftovers from an earlier run are in the
		// list at this point.
		Aufraeumen(); // alles, was ein abgestürzter Dienst zurückgelassen hat, weg
		_stop = new CancellationTokenSource();
		// The accept loop runs off the service-control thread so that OnStart can return.
		_lauf = Task.Run(() => AnnehmenAsync(_stop.Token));
	}

	protected override void OnStop()
	{
		_stop?.Cancel();
		// Waits at most ten seconds for the accept loop; the cleanup below runs even if it has not
		// finished.
		try { _lauf?.Wait(TimeSpan.FromSeconds(10)); } catch { }
		// Removes everything still listed, including copies of connections whose tasks were still
		// running.
		Aufraeumen();
	}

	// --- Leitung ---------------------------------------------------------

	private static async Task AnnehmenAsync(CancellationToken stop)
	{
		while (!stop.IsCancellationRequested)
		{
			NamedPipeServerStream? server = null;
			try
			{
				server = NeuerServer();
				// Each pass creates a fresh server instance, and MaxAllowedServerInstances lets
				// several connections be open at the same time.
				await server.WaitForConnectionAsync(stop); // mehrere GUIs gleichzeitig
				var verbunden = server;
				// Ownership passes to the connection task; clearing the variable keeps the finally
				// block from disposing a live connection.
				server = null;
				_ = Task.Run(() => BedienenAsync(verbunden, stop)); // nächste Verbindung kann kommen
			}
			catch (OperationCanceledException) { break; }
			catch (Exception e) { Protokollieren("Annehmen: " + e.Message); await Task.Delay(1000, CancellationToken.None); }
			finally { server?.Dispose(); }
			server = null;
		}
	}

	/// <summary>Neue Leitung, lesbar und beschreibbar für angemeldete Nutzer.</summary>
	private static NamedPipeServerStream NeuerServer()
	{
		// Any authenticated user may read and write; only LocalSystem and Administrators get full
		// control of the pipe.
		var alle = new PipeSecurity();
		alle.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
		alle.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
		alle.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
		return NamedPipeServerStreamAcl.Create(Protokoll.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
			PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, alle);
	}

	/// <summary>Bedient eine Verbindung und merkt sich, welche Kopien sie angelegt hat. Bricht sie ab, sind sie weg.</summary>
	private static async Task BedienenAsync(NamedPipeServerStream pipe, CancellationToken stop)
	{
		// IDs this connection created; only these may be deleted through it, and all of them go
		// when it ends.
		var eigene = new List<string>();
		try
		{
			using var leser = new StreamReader(pipe, new System.Text.UTF8Encoding(false), false, 4096, leaveOpen: true);
			using var schreiber = new StreamWriter(pipe, new System.Text.UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
			while (!stop.IsCancellationRequested)
			{
				var zeile = await leser.ReadLineAsync(stop);
				if (zeile is null) break; // die GUI hat sich verabschiedet
				// A bad line only produces an error reply; the session stays open.
				Antwort ergebnis = Ausfuehren(zeile, eigene); // Fehler gehen in die Antwort, sonst schließt die Sitzung
				await schreiber.WriteLineAsync(JsonSerializer.Serialize(ergebnis).AsMemory());
			}
		}
		catch (Exception e) { Protokollieren("Sitzung: " + e.Message); }
		finally
		{
			// Runs on a clean end, a broken pipe or cancellation alike, so borrowed copies never
			// outlive their connection.
			foreach (var id in eigene) Weg(id); // die GUI ist weg, die Kopien gehören ihr
			await pipe.DisposeAsync();
		}
	}

	private static Antwort Ausfuehren(string zeile, List<string> eigene)
	{
		try
		{
			// A JSON null turns into an empty request, which falls through to the default branch.
			var anfrage = JsonSerializer.Deserialize<Anfrage>(zeile) ?? new Anfrage();
			switch (anfrage.Befehl)
			{
				case "erstellen":
					// Only accepts the form "X:\"; anything else is rejected before the drive is
					// queried.
					if (!Wmi.GueltigesLaufwerk(anfrage.Laufwerk)) return new Antwort { Fehler = "Ungültiges Laufwerk." };
					if (eigene.Count >= HoechstensProVerbindung) return new Antwort { Fehler = "Zu viele Schattenkopien." }; // Halt gegen Vollmüll
					var typ = new DriveInfo(anfrage.Laufwerk).DriveType;
					// Network, optical and other drive types get no shadow copy.
					if (typ is not (DriveType.Fixed or DriveType.Removable)) return new Antwort { Fehler = "Für dieses Laufwerk gibt es keine Schattenkopie." };
					var (id, geraet) = Wmi.Erstellen(anfrage.Laufwerk);
					eigene.Add(id);
					// Recorded on disk right away so that a crash after this point still lets the
					// next start remove it.
					Merken(id, dazu: true);
					return new Antwort { Ok = true, Id = id, Geraet = geraet };
				case "loeschen":
					// A connection cannot delete IDs created by another connection or left in the
					// list.
					if (!eigene.Contains(anfrage.Id, StringComparer.OrdinalIgnoreCase)) return new Antwort { Fehler = "Unbekannte Schattenkopie." };
					eigene.RemoveAll(i => string.Equals(i, anfrage.Id, StringComparison.OrdinalIgnoreCase));
					Weg(anfrage.Id);
					return new Antwort { Ok = true };
				default:
					// Unknown or empty commands succeed with nothing done, so a client can use one
					// to check the connection.
					return new Antwort { Ok = true }; // Hallo
			}
		}
		catch (Exception e) { Protokollieren("Ausführen: " + e.Message); return new Antwort { Fehler = e.Message }; }
	}

	// --- Aufräumen -------------------------------------------------------

	private static void Weg(string id)
	{
		// The ID is dropped from the list even if deletion fails, so a failed delete is not
		// retried at the next start.
		try { Wmi.Loeschen(id); } catch (Exception e) { Protokollieren($"Löschen {id}: {e.Message}"); }
		Merken(id, dazu: false);
	}

	private static void Merken(string id, bool dazu)
	{
		lock (Sperre)
		{
			try
			{
				Directory.CreateDirectory(Ordner);
				// Read-modify-write of the entire file inside the lock; concurrent updates would
				// otherwise lose entries.
				var alle = File.Exists(Liste) ? File.ReadAllLines(Liste).ToList() : [];
				alle.RemoveAll(i => string.Equals(i, id, StringComparison.OrdinalIgnoreCase));
				if (dazu) alle.Add(id);
				// Write failures are swallowed; the shadow copy itself stays valid, only the
				// cleanup record is missing.
				File.WriteAllLines(Liste, alle);
			}
			catch { }
		}
	}

	/// <summary>Vom Start und vom Stopp: was die Liste sagt und noch lebt, wird gelöscht.</summary>
	private static void Aufraeumen()
	{
		string[] alle;
		lock (Sperre)
		{
			// An unreadable list aborts the cleanup without touching anything.
			try { alle = File.Exists(Liste) ? File.ReadAllLines(Liste) : []; }
			catch { return; }
		}
		// Blank lines are skipped; Weg takes its own lock, which is why the loop runs outside this
		// one.
		foreach (var id in alle.Where(i => i.Length > 0)) Weg(id);
	}

	public static void Protokollieren(string text)
	{
		try
		{
			Directory.CreateDirectory(Ordner);
			var datei = Path.Combine(Ordner, "dienst.log");
			// Once the log passes about 1 MB it is deleted and started over, not rotated.
			if (File.Exists(datei) && new FileInfo(datei).Length > 1_000_000) File.Delete(datei); // keine Jahrbücher über Nacht
			File.AppendAllText(datei, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
		}
		catch { }
	}
}

/// <summary>Einrichten und Entfernen des Dienstes. Aufgerufen als FileBunker.exe --dienst-einrichten (braucht Administratorrechte).</summary>
public static class Einrichtung
{
	public const string SchalterDienst = "--dienst";
	public const string SchalterEinrichten = "--dienst-einrichten";
	public const string SchalterEntfernen = "--dienst-entfernen";

	/// <summary>Prüfstelle für Tests.</summary>
	public static Func<bool>? TestStatus { get; set; }

	/// <summary>
	/// Install location under Program Files; the service runs the copy placed here.
	/// </summary>
	public static string Ordner => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "FileBunker", "Schattenkopie-Dienst");

	/// <summary>Nur unter Windows und nicht in der Store-Version.</summary>
	public static bool Moeglich => TestStatus is not null || (OperatingSystem.IsWindows() && !StoreVersion.Aktiv);

	/// <summary>Ob der Dienst eingerichtet ist.</summary>
	public static bool IstEingerichtet => TestStatus is not null ? TestStatus() : OperatingSystem.IsWindows() && DienstStatus() is not null;

	/// <summary>Status des Dienstes, oder null, wenn er nicht eingerichtet ist.</summary>
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	private static ServiceControllerStatus? DienstStatus()
	{
		try
		{
			using var c = new ServiceController(Protokoll.DienstName);
			return c.Status;
		}
		catch (InvalidOperationException) { return null; }
	}

	/// <summary>Einrichten oder Entfernen mit Erhöhung. false, wenn nicht Administrator oder die Erhöhung abgelehnt wurde.</summary>
	public static async Task<bool> MitAdminrechtenAsync(string schalter)
	{
		if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe) return false;
		try
		{
			// "runas" through the shell triggers the UAC prompt; the elevated child runs this same
			// executable with the switch.
			var start = new ProcessStartInfo(exe, schalter) { UseShellExecute = true, Verb = "runas" };
			using var p = Process.Start(start);
			if (p is null) return false;
			await p.WaitForExitAsync();
			// The child's exit code is the return value of Einrichten or Entfernen, where 0 means
			// success.
			return p.ExitCode == 0;
		}
		catch (System.ComponentModel.Win32Exception) { return false; } // UAC abgelehnt
	}

	/// <summary>Vom elevierten Prozess: installiert den Dienst für dieses Programm.</summary>
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	public static int Einrichten()
	{
		try
		{
			// Keeps the folder, because the running application may itself be the copy in it.
			Entfernen(ordnerLoeschen: false); // vorhandenen, evtl. alten Dienst weg, dann neu
			// Die Anwendung wird in den Dienstordner kopiert, falls sie nicht schon dort liegt.
			var quelle = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
			// Copying is skipped when running from the install folder, since that would copy files
			// onto themselves.
			if (!string.Equals(quelle, Path.TrimEndingDirectorySeparator(Ordner), StringComparison.OrdinalIgnoreCase))
				Kopieren(quelle, Ordner);
			var exe = Path.Combine(Ordner, "FileBunker.exe");
			// sc.exe needs a space after each "option=", and the path is quoted inside the quoted
			// binPath.
			Sc($"create {Protokoll.DienstName} binPath= \"\\\"{exe}\\\" {SchalterDienst}\" start= delayed-auto obj= LocalSystem DisplayName= \"{Protokoll.AnzeigeName}\"");
			Sc($"description {Protokoll.DienstName} \"Erstellt für FileBunker Schattenkopien, damit auch geöffnete Dateien gesichert werden.\"");
			// Restart after one minute on failure, with the failure count reset daily; either way
			// it may fail without failing the setup.
			Sc($"failure {Protokoll.DienstName} reset= 86400 actions= restart/60000", pflicht: false);
			Sc($"start {Protokoll.DienstName}", pflicht: false);
			return 0;
		}
		catch (Exception e) { Dienst.Protokollieren("Einrichten: " + e); return 1; }
	}

	/// <summary>Vom elevierten Prozess: Dienst weg und der Ordner auch. 1 (mit Log) bei Fehlern.</summary>
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	public static int Entfernen(bool ordnerLoeschen = true)
	{
		try
		{
			var status = DienstStatus();
			if (status is not null)
			{
				if (status != ServiceControllerStatus.Stopped)
				{
					using var c = new ServiceController(Protokoll.DienstName);
					c.Stop();
					// Throws a timeout if the service has not stopped within 30 seconds, and that
					// lands in the catch below.
					c.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
				}
				Sc($"delete {Protokoll.DienstName}");
				// sc delete only marks the service; this waits up to about five seconds until it
				// is really gone.
				for (var i = 0; i < 20 && DienstStatus() is not null; i++) Thread.Sleep(250); // warten, bis der Dienst wirklich weg ist
			}
			if (ordnerLoeschen && Directory.Exists(Ordner))
			{
				for (var i = 0; ; i++)
				{
					// Files may still be held after the service stops; the eleventh failure is
					// thrown and ends in the log.
					try { Directory.Delete(Ordner, recursive: true); break; }
					catch (Exception) when (i < 10) { Thread.Sleep(500); }
				}
				var eltern = Path.GetDirectoryName(Ordner); // den übergeordneten Ordner nur weg, wenn er leer ist
				if (Directory.Exists(eltern) && !Directory.EnumerateFileSystemEntries(eltern).Any()) Directory.Delete(eltern);
			}
			return 0;
		}
		catch (Exception e) { Dienst.Protokollieren("Entfernen: " + e); return 1; }
	}

	private static void Kopieren(string von, string nach)
	{
		Directory.CreateDirectory(nach);
		foreach (var datei in Directory.EnumerateFiles(von, "*", SearchOption.AllDirectories))
		{
			var relativ = Path.GetRelativePath(von, datei);
			var ziel = Path.Combine(nach, relativ);
			Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
			File.Copy(datei, ziel, overwrite: true);
		}
	}

	/// <summary>
	/// With pflicht set, a non-zero exit code throws and carries sc.exe's output in the message.
	/// </summary>
	private static void Sc(string argumente, bool pflicht = true)
	{
		var start = new ProcessStartInfo("sc.exe", argumente) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
		using var p = Process.Start(start)!;
		// Output is read to the end before waiting, so a full pipe buffer cannot block the child.
		var ausgabe = p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		if (pflicht && p.ExitCode != 0) throw new InvalidOperationException($"sc {argumente}: Code {p.ExitCode}. {ausgabe.Trim()}");
	}
}
