/*
 * Creates and deletes Windows shadow copies through the WMI class Win32_ShadowCopy. Erstellen
 * checks the drive, calls Create and turns a non-zero ReturnValue into a message from Fehlertext.
 * It then looks the new copy up by ID to read its device path. Loeschen uses the same ID query and
 * deletes what it finds.
 */
using System.Management;
using System.Text.RegularExpressions;
namespace FileBunker.Schattenkopie;

/// <summary>WMI-Schattenkopien. Nur der Dienst legt an (braucht Administratorrechte); die Übertragung holt das Gerät von <c>\\?\GLOBALROOT</c> per Dateisystem.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static partial class Wmi
{
	[GeneratedRegex(@"^[A-Za-z]:\\$")]
	private static partial Regex LaufwerkMuster();

	/// <summary>
	/// Accepts only a bare root such as C:\ or d:\; C: and C:\Daten both fail.
	/// </summary>
	public static bool GueltigesLaufwerk(string laufwerk) => LaufwerkMuster().IsMatch(laufwerk);

	/// <summary>Legt eine Schattenkopie an. id und Gerätename.</summary>
	public static (string Id, string Geraet) Erstellen(string laufwerk)
	{
		if (!GueltigesLaufwerk(laufwerk)) throw new ArgumentException("Ungültiges Laufwerk.");
		using var klasse = new ManagementClass(@"\\.\root\cimv2", "Win32_ShadowCopy", null);
		using var parameter = klasse.GetMethodParameters("Create");
		parameter["Volume"] = laufwerk.ToUpperInvariant();
		parameter["Context"] = "ClientAccessible";
		using var ergebnis = klasse.InvokeMethod("Create", parameter, null)!;
		var code = Convert.ToUInt32(ergebnis["ReturnValue"]);
		if (code != 0) throw new InvalidOperationException(Fehlertext(code));
		var id = (string)ergebnis["ShadowID"];
		// The device path is read from the copy found by its ID; the first match is returned, and
		// no match throws.
		using var suche = new ManagementObjectSearcher(@"\\.\root\cimv2", "SELECT * FROM Win32_ShadowCopy WHERE ID='" + Pruefen(id) + "'");
		foreach (ManagementObject kopie in suche.Get())
			using (kopie) return (id, (string)kopie["DeviceObject"]);
		throw new InvalidOperationException("Schattenkopie wurde erstellt, aber nicht gefunden.");
	}

	public static void Loeschen(string id)
	{
		using var suche = new ManagementObjectSearcher(@"\\.\root\cimv2", "SELECT * FROM Win32_ShadowCopy WHERE ID='" + Pruefen(id) + "'");
		// If no copy has this ID, nothing happens and no error is raised.
		foreach (ManagementObject kopie in suche.Get()) using (kopie) kopie.Delete();
	}

	/// <summary>
	/// Only a string that parses as a GUID reaches the WQL text, reformatted braced and upper case,
	/// e.g. 3f2504e0-4f89-11d3-9a0c-0305e82c3301 becomes {3F2504E0-4F89-11D3-9A0C-0305E82C3301};
	/// anything else throws ArgumentException.
	/// </summary>
	private static string Pruefen(string id)
	{
		// die Kennung landet in der Abfrage, deshalb nur echte GUIDs
		if (!Guid.TryParse(id, out var guid)) throw new ArgumentException("Ungültige Kennung.");
		return guid.ToString("B").ToUpperInvariant();
	}

	/// <summary>
	/// Codes without their own text fall back to a generic message that still carries the number,
	/// e.g. code 2.
	/// </summary>
	private static string Fehlertext(uint code) => code switch
	{
		1 => "Zugriff verweigert (Code 1).",
		3 => "Laufwerk unterstützt keine Schattenkopien (Code 3).",
		5 => "Laufwerk unterstützt keine Schattenkopien (Code 5).",
		6 => "Zu wenig freier Platz für die Schattenkopie (Code 6).",
		8 => "Zu viele Schattenkopien auf dem Laufwerk (Code 8).",
		9 => "Es läuft schon eine Schattenkopie (Code 9). Später nochmals versuchen.",
		10 => "Der Schattenkopie-Anbieter hat abgelehnt (Code 10).",
		11 => "Schattenkopie-Dienst von Windows ist beschäftigt (Code 11).",
		12 => "Fehler im Schattenkopie-Anbieter (Code 12).",
		_ => $"Schattenkopie fehlgeschlagen (Code {code}).",
	};
}
