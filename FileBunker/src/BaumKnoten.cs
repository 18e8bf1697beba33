/*
 * Turns the folder and file lists of a backup version into one tree per source and keeps a
 * three-state check mark on every node. Setting a mark pushes the value down through all
 * descendants, then walks up recomputing each ancestor from its children, and only then raises the
 * static selection event once. Property change notifications fire only for nodes whose value
 * actually changed.
 */
using System.ComponentModel;

namespace FileBunker;

///<summary>Ein Ordner oder eine Datei aus einer Sicherung, mit dreistufigem Haken. Der Haken eines Ordners folgt seinen Kindern.</summary>
public class BaumKnoten : INotifyPropertyChanged
{
    private bool _offen;
    private bool? _gewaehlt = false;

    public BaumKnoten(string name, int quelle, string pfad, bool istOrdner, BaumKnoten? eltern, Kern.DateiEintrag? datei = null)
    { Name = name; Quelle = quelle; Pfad = pfad; IstOrdner = istOrdner; Eltern = eltern; Datei = datei; }

    ///<summary>Was im Infobereich des Knotens steht: die Dateianzahl des Ordners, die Größe der Datei.</summary>
    public string Zusatz { get; set; } = "";

    ///<summary>Ob der Knoten im Baum aufgeklappt ist.</summary>
    public bool Offen
    {
        get => _offen;
        set { if (_offen != value) { _offen = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Offen))); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    ///<summary>Wird ausgelöst, wenn sich in einem Baum die Auswahl ändert.</summary>
    public static event Action? AuswahlGeaendert;

    public string Name { get; }
    public int Quelle { get; }
    public string Pfad { get; }
    public bool IstOrdner { get; }
    public BaumKnoten? Eltern { get; }
    public List<BaumKnoten> Kinder { get; } = new();
    public Kern.DateiEintrag? Datei { get; }

    public bool? Gewaehlt
    {
        get => _gewaehlt;
        set
        {
            bool wert = value ?? true;   // ein Klick ohne Wert wählt an
            // Descendants must be set before the parent recomputes, because the parent derives its
            // state from its children's fields; the event comes last so listeners see the finished
            // tree.
            KinderSetzen(wert);
            Eltern?.NeuBerechnen();
            AuswahlGeaendert?.Invoke();
        }
    }

    private void KinderSetzen(bool wert)
    {
        Setzen(wert);
        foreach (var k in Kinder) k.KinderSetzen(wert);
    }

    private void NeuBerechnen()
    {
        // All children true gives true, all false gives false, and any mix gives null; for
        // example, children true and false make the folder indeterminate. An empty child list
        // would give true, since All holds on no elements.
        bool? neu = Kinder.All(k => k._gewaehlt == true) ? true
                  : Kinder.All(k => k._gewaehlt == false) ? false : null;
        // Stops the upward walk as soon as an ancestor keeps its state.
        if (neu == _gewaehlt) return;
        Setzen(neu);
        Eltern?.NeuBerechnen();
    }

    private void Setzen(bool? wert)
    {
        if (wert == _gewaehlt) return;
        _gewaehlt = wert;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Gewaehlt)));
    }

    public IEnumerable<BaumKnoten> Alle()
    {
        // Yields depth-first in pre-order, each node before its subtree.
        yield return this;
        foreach (var k in Kinder)
            foreach (var x in k.Alle()) yield return x;
    }

    ///<summary>Baut den Baum aus dem Index. Für jede Sicherungsquelle eine Wurzel.</summary>
    public static List<BaumKnoten> Bauen(Kern.SicherungsVersion version)
    {
        var wurzeln = new List<BaumKnoten>();
        var wurzelnamen = Kern.Archiv.Wurzelnamen(version.Quellen);
        var ordner = new Dictionary<(int, string), BaumKnoten>();

        BaumKnoten Ordner(int v, string pfad)
        {
            // Keys are (source index, relative path), and missing ancestors are created
            // recursively: for example, "a/b" finds parent "a", whose parent is the root at "".
            // This relies on each source's root being registered under "" before the first lookup.
            if (ordner.TryGetValue((v, pfad), out var gefunden)) return gefunden;
            int sl = pfad.LastIndexOf('/');
            var eltern = Ordner(v, sl < 0 ? "" : pfad[..sl]);
            var neu = new BaumKnoten(pfad[(sl + 1)..], v, pfad, true, eltern);
            eltern.Kinder.Add(neu);
            ordner[(v, pfad)] = neu;
            return neu;
        }

        for (int i = 0; i < version.Quellen.Count; i++)
        {
            var w = new BaumKnoten(wurzelnamen[i], i, "", true, null) { Zusatz = version.Quellen[i], Offen = true };
            wurzeln.Add(w);
            ordner[(i, "")] = w;
        }
        // Folder entries are created before files, so folders without files still get a node.
        foreach (var o in version.Ordner) Ordner(o.Quelle, o.Pfad);
        foreach (var d in version.Dateien)
        {
            int sl = d.Pfad.LastIndexOf('/');
            var eltern = Ordner(d.Quelle, sl < 0 ? "" : d.Pfad[..sl]);
            eltern.Kinder.Add(new BaumKnoten(d.Pfad[(sl + 1)..], d.Quelle, d.Pfad, false, eltern, d) { Zusatz = Anbindung.Groesse(d.Groesse) });
        }

        foreach (var k in wurzeln.SelectMany(w => w.Alle()).Where(k => k.IstOrdner))
        {
            // Folders sort before files, and within each group names compare case-insensitively by
            // the current culture.
            k.Kinder.Sort((a, b) => a.IstOrdner != b.IstOrdner ? (a.IstOrdner ? -1 : 1)
                                                               : StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name));
            if (k.Eltern is not null)   // die Wurzel nennt ihren Pfad selbst
                k.Zusatz = Sprache.T("baum_dateien", k.Alle().Count(n => !n.IstOrdner));
        }
        return wurzeln;
    }
}
