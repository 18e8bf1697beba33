/*
 * Wraps one history entry for the history window: the start time (with a clock mark for automatic
 * runs), duration, formatted counts and sizes, and flags for colouring the row by result.
 */
using FileBunker.Jobs;

namespace FileBunker;

/// <summary>Eine Zeile des Verlaufsfensters – Zahlen formatiert, Farbe nach Ergebnis.</summary>
public class VerlaufZeile(VerlaufEintrag e)
{
    public VerlaufEintrag Eintrag { get; } = e;
    public string Zeit { get; } =
        e.Start.ToString("dd.MM.yyyy  HH:mm") + (e.Automatisch ? "  ⏱" : "");
    public string Dauer { get; } = VerlaufFenster.DauerText(e.Sekunden);
    public string Ergebnis { get; } = e.Meldung;
    /// <summary>
    /// A count of zero or less shows as an empty cell instead of "0".
    /// </summary>
    public string Dateien { get; } = e.Dateien > 0 ? e.Dateien.ToString("N0") : "";
    public string Groesse { get; } = e.Bytes > 0 ? Anbindung.Groesse(e.Bytes) : "";
    /// <summary>Läufe: wieviel neu gesichert wurde.</summary>
    public string Neu { get; } = e.Art != VerlaufArt.Wiederherstellung && (e.Status == JobStatus.Ok || e.Status == JobStatus.Warnung)
        ? "+" + Anbindung.Groesse(e.NeueBytes) : "";
    public bool IstWiederherstellung =>
        Eintrag.Art == VerlaufArt.Wiederherstellung && Eintrag.Status == JobStatus.Ok;
    /// <summary>
    /// A successful restore sets IstWiederherstellung instead, so the two flags never both hold.
    /// </summary>
    public bool IstOk => Eintrag.Art != VerlaufArt.Wiederherstellung && Eintrag.Status == JobStatus.Ok;
    public bool IstWarnung => Eintrag.Status == JobStatus.Warnung;
    /// <summary>
    /// Cancelled runs are coloured like errors.
    /// </summary>
    public bool IstFehler => Eintrag.Status is JobStatus.Fehler or JobStatus.Abgebrochen;
}
