using System.Text.Json.Serialization;
namespace FileBunker.Schattenkopie;

/// <summary>
/// Eine Anfrage an den Dienst, eine Zeile JSON über die lokale Leitung.
/// Der Dienst legt Schattenkopien im Auftrag anderer an, deshalb darf jeder auf dieser Leitung
/// nur diese beiden Befehle für ein einziges Laufwerk auslösen. Zu löschen ist nur,
/// was über dieselbe Verbindung entstanden ist.
/// </summary>
public class Anfrage
{
	/// <summary>
	/// Any other value is answered with Ok and does nothing.
	/// </summary>
	[JsonPropertyName("befehl")] public string Befehl { get; set; } = ""; // "erstellen" | "loeschen"
	[JsonPropertyName("laufwerk")] public string Laufwerk { get; set; } = "";
	[JsonPropertyName("id")] public string Id { get; set; } = "";
}

public class Antwort
{
	[JsonPropertyName("ok")] public bool Ok { get; set; }
	[JsonPropertyName("fehler")] public string Fehler { get; set; } = "";
	[JsonPropertyName("id")] public string Id { get; set; } = "";
	[JsonPropertyName("geraet")] public string Geraet { get; set; } = ""; // \\?\GLOBALROOT\...
	/// <summary>
	/// Always 1 as sent by the service.
	/// </summary>
	[JsonPropertyName("version")] public int Version { get; set; } = Protokoll.Version;
}
