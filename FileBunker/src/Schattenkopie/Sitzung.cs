using System.IO.Pipes;
using System.Text.Json;
namespace FileBunker.Schattenkopie;

/// <summary>
/// Eine Sitzung hält die Leitung zum Dienst und leiht sich von ihm eine Schattenkopie je Laufwerk.
/// Die bleiben bis zum Ende der Sitzung. Bricht die Leitung ab, löscht der Dienst alles Geliehene.
/// </summary>
public sealed class Sitzung : IAsyncDisposable
{
	private NamedPipeClientStream? _pipe;
	private StreamReader? _leser;
	private StreamWriter? _schreiber;
	/// <summary>
	/// A null value marks a drive that already failed, so it is not asked for again during this
	/// session.
	/// </summary>
	private readonly Dictionary<string, Antwort?> _kopien = new(StringComparer.OrdinalIgnoreCase);

	public List<string> Probleme { get; } = [];

	/// <summary>Öffnet eine Datei aus der Schattenkopie, oder null, wenn das Laufwerk keine bekommt.</summary>
	public async Task<Stream?> OeffnenAsync(string pfad, CancellationToken abbruch)
	{
		var wurzel = Path.GetPathRoot(pfad) ?? "";
		// Only paths like "C:\..." qualify; UNC paths and other roots get no copy.
		if (wurzel.Length != 3 || wurzel[1] != ':') return null;
		if (!_kopien.TryGetValue(wurzel, out var kopie))
		{
			kopie = await ErstellenAsync(wurzel, abbruch);
			_kopien[wurzel] = kopie;
		}
		if (kopie is null) return null;
		// The path below the drive root is appended to the snapshot device; opening with wide
		// sharing leaves other readers and writers undisturbed.
		return new FileStream(kopie.Geraet.TrimEnd('\\') + @"\" + pfad[wurzel.Length..], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);
	}

	private async Task<Antwort?> ErstellenAsync(string laufwerk, CancellationToken abbruch)
	{
		try
		{
			var ergebnis = await FragenAsync(new Anfrage { Befehl = "erstellen", Laufwerk = laufwerk }, abbruch);
			if (ergebnis.Ok && ergebnis.Geraet.Length > 0) return ergebnis;
			Probleme.Add(Sprache.T("schatten_fehler", laufwerk, ergebnis.Fehler));
		}
		catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException or JsonException)
		{
			Probleme.Add(Sprache.T("schatten_kein_dienst", e.Message));
		}
		return null;
	}

	private async Task<Antwort> FragenAsync(Anfrage anfrage, CancellationToken abbruch)
	{
		if (_pipe is null)
		{
			var pipe = new NamedPipeClientStream(".", Protokoll.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
			// Connects lazily on first use and gives up after five seconds if the service is not
			// there; only a connected pipe is kept, so the next drive tries again.
			await pipe.ConnectAsync(5000, abbruch);
			_pipe = pipe;
			_leser = new StreamReader(_pipe, new System.Text.UTF8Encoding(false), false, 4096, leaveOpen: true);
			_schreiber = new StreamWriter(_pipe, new System.Text.UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
		}
		await _schreiber!.WriteLineAsync(JsonSerializer.Serialize(anfrage).AsMemory(), abbruch);
		using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
		// Only the reply read is bounded by this three-minute limit; the write before it is not.
		frist.CancelAfter(TimeSpan.FromMinutes(3)); // Löschen darf dauern, Erstellen nicht ewig
		var zeile = await _leser!.ReadLineAsync(frist.Token) ?? throw new IOException("Dienst hat die Verbindung beendet.");
		return JsonSerializer.Deserialize<Antwort>(zeile) ?? throw new IOException("Leere Antwort.");
	}

	public async ValueTask DisposeAsync()
	{
		// An explicit delete is sent for each copy, though the service would also delete them once
		// the pipe closes.
		foreach (var kopie in _kopien.Values.Where(k => k is not null))
		{
			try { await FragenAsync(new Anfrage { Befehl = "loeschen", Id = kopie!.Id }, CancellationToken.None); }
			catch { }
		}
		_leser?.Dispose();
		if (_schreiber is not null) await _schreiber.DisposeAsync();
		if (_pipe is not null) await _pipe.DisposeAsync();
	}
}
