namespace FileBunker.Jobs;

/// <summary>
/// Ein Eintrag im Verlauf: ein Lauf eines Jobs mit Zeit, Status und Umfang.
/// </summary>
public class VerlaufEintrag
{
	public int Warnungen { get; set; }
	public JobStatus Status { get; set; }

	public DateTime Start { get; set; }
	public double Sekunden { get; set; }
	public bool Automatisch { get; set; }
	public long Dateien { get; set; }
	public long Bytes { get; set; }
	/// <summary>
	/// Bytes newly written in this run, as opposed to the total Bytes.
	/// </summary>
	public long NeueBytes { get; set; }
	public string Meldung { get; set; } = "";
	public VerlaufArt Art { get; set; }
	public List<string> Details { get; set; } = [];
}
