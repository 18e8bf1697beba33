/*
 * A window that guides the user step by step through creating or editing a backup or sync job. The
 * constructor copies the job's sources and exclusions into working lists, fills the labels and
 * fields through Sprache.T, and wires the buttons. It then shows step 0. The steps are kept as a
 * list of key strings chosen by the job kind, and _index is the current position in that list.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using FileBunker.Jobs;
using FileBunker.Kern;

namespace FileBunker;

public partial class JobAssistent : Window
{
    // die Schritt-Kennungen
    private const string Art = "art",
        Quellen = "quellen",
        Ziel = "ziel",
        Passwort = "passwort",
        Plan = "plan",
        Zusammenfassung = "zusammenfassung";

    private const string SyncOrdnerSchritt = "sync_ordner", SyncLoeschen = "sync_loeschen";

    /// <summary>
    /// Position in _ablauf. AktuellerSchritt indexes the list with it, so it must stay between 0
    /// and Count - 1.
    /// </summary>
    private int _index;
    private List<string> _ablauf;
    /// <summary>
    /// Starts as _job.Art. Ablauf and IstSync read this field rather than the job.
    /// </summary>
    private JobArt _art;

    private readonly BackupJob _job;
    /// <summary>
    /// True when no existing job was passed in, so _job is a fresh BackupJob of the requested kind.
    /// </summary>
    private readonly bool _neu;
    /// <summary>
    /// Spread copies of the job's lists, so adding or removing folders here changes only these
    /// lists, not _job.Quellen or _job.Ausnahmen.
    /// </summary>
    private readonly List<string> _quellen;
    private List<string> _ausnahmen;

    /// <summary>
    /// Opens the wizard for a new Backup job without the kind question.
    /// </summary>
    public JobAssistent() : this(null) { }

    private bool _einsteckenBeruehrt;

    private readonly Dictionary<DayOfWeek, ToggleButton> _tagKnoepfe = new();

    /// <summary>
    /// A null (indeterminate) checkbox counts as false.
    /// </summary>
    public bool JetztSichern => JetztSichernHaken.IsChecked == true;

    public JobAssistent(BackupJob? bestehend, bool artWaehlen = false,
        JobArt art = JobArt.Backup)
    {
        InitializeComponent();
        _neu = bestehend is null;
        _job = bestehend ?? new BackupJob { Art = art };
        _art = _job.Art;
        _quellen = [.. _job.Quellen];
        _ausnahmen = [.. _job.Ausnahmen];
        // Die Art ist die erste Frage -- nur bei einem Job, dessen Art noch nicht feststeht.
        _ablauf = Ablauf(_neu && artWaehlen);

        NameLabel.Text = Sprache.T("job_name");
        NameFeld.PlaceholderText = Sprache.T("job_name_beispiel");
        NameFeld.Text = _job.Name;
        QuellenLabel.Text = Sprache.T("quellordner");
        OrdnerHinzuKnopf.Content = Sprache.T("ordner_hinzufuegen");
        OrdnerWegKnopf.Content = Sprache.T("entfernen");
        AusnahmenKnopf.Content = Sprache.T("ausnahmen_knopf");
        ZielLabel.Text = Sprache.T("zielordner");
        ZielSuchenKnopf.Content = Sprache.T("durchsuchen");
        ZielFeld.Text = _job.Ziel;
        ZielHinweis.Text = Sprache.T("ziel_hinweis");
        PasswortText.Text = Sprache.T("schritt3_text");
        PasswortLabel.Text = Sprache.T("passwort");
        Passwort2Label.Text = Sprache.T("passwort_wiederholen");
        NotiertHaken.Content = Sprache.T("passwort_notiert");
        PasswortFestText.Text = Sprache.T("passwort_fest");
        VersionenLabel.Text = Sprache.T("aufbewahrung");
        StaffelWahl.Content = Sprache.T("aufbewahrung_staffel");
        AnzahlWahl.Content = Sprache.T("aufbewahrung_anzahl");
        AlleTageText.Text = Sprache.T("aufbewahrung_alle_tage");
        TageText.Text = Sprache.T("tage");
        WochenText.Text = Sprache.T("wochen");
        MonateText.Text = Sprache.T("monate");
        JahreText.Text = Sprache.T("jahre");
        AnzahlText.Text = Sprache.T("aufbewahrung_anzahl_text");
        VersionenHinweis.Text = Sprache.T("aufbewahrung_hinweis");
        VersionenFeld.Value = _job.Versionen;
        // A job without a stored Staffel still gets these values in the tier fields, so switching
        // to tiered retention shows filled fields.
        var aufbewahrung = _job.Staffel ?? Aufbewahrung.Staffel(7, 4, 12, 0, 2);
        AlleTageFeld.Value = aufbewahrung.AlleTage;
        TageFeld.Value = aufbewahrung.Tage;
        WochenFeld.Value = aufbewahrung.Wochen;
        MonateFeld.Value = aufbewahrung.Monate;
        JahreFeld.Value = aufbewahrung.Jahre;
        // New jobs default to tiered retention. Existing jobs use it only if they already have a
        // Staffel. AnzahlWahl always takes the opposite state.
        StaffelWahl.IsChecked = _neu || _job.Staffel is not null;
        AnzahlWahl.IsChecked = !StaffelWahl.IsChecked.Value;
        // The handler is attached after IsChecked is set, so it does not fire for the initial
        // value. That is why AufbewahrungAnzeigen is called once directly.
        StaffelWahl.IsCheckedChanged += (_, _) => AufbewahrungAnzeigen();
        AufbewahrungAnzeigen();

        ZeitplanVorbereiten();
        SyncVorbereiten();

        AbbrechenKnopf.Content = Sprache.T("abbrechen");
        ZurueckKnopf.Content = Sprache.T("zurueck");
        // Nach der ersten Sicherung ist das Passwort längst gesetzt
        // (passwort_fest weiter unten) -- ein zweites Feld ist da Ballast.
        PasswortBereich.IsVisible = !_job.LetzteSicherung.HasValue;

        OrdnerHinzuKnopf.Click += async (_, _) => await OrdnerHinzufuegen();
        OrdnerWegKnopf.Click += (_, _) => OrdnerEntfernen();
        AusnahmenKnopf.Click += async (_, _) => await AusnahmenBearbeiten();
        // Both exclusion buttons open the same editor on the shared _ausnahmen list.
        SyncAusnahmenKnopf.Click += async (_, _) => await AusnahmenBearbeiten();
        ZielSuchenKnopf.Click += async (_, _) => await ZielWaehlen();
        ZielFeld.TextChanged += (_, _) => LaufwerkAnzeigen();
        SyncZielFeld.TextChanged += (_, _) => LaufwerkAnzeigen();
        AbbrechenKnopf.Click += (_, _) => Close();
        ZurueckKnopf.Click += (_, _) => Zeigen(_index - 1);
        WeiterKnopf.Click += (_, _) => Weiter();

        QuellenAnzeigen();
        AusnahmenSetzen(_ausnahmen);
        // Runs last, so every field and handler is ready before the first step appears.
        Zeigen(0);
    }

    /// <summary>Die Schritt-Folge. Bei einem vorhandenen Job bleibt die Art stehen --
    /// Backup und Abgleich haben in so gut wie allen Entscheidungen nichts miteinander zu tun.</summary>
    private List<string> Ablauf(bool mitArt)
    {
        var schritte = new List<string>();
        if (mitArt) schritte.Add(Art);
        // For example, a new Backup job with the kind question gives ["art"] followed by the
        // BackupAblauf keys.
        schritte.AddRange(_art == JobArt.Sync ? SyncAblauf : BackupAblauf);
        return schritte;
    }

    private bool IstSync => _art == JobArt.Sync;
    private string AktuellerSchritt => _ablauf[_index];
    /// <summary>
    /// Leaves out the kind step. For example, "art" plus five other steps counts as 5.
    /// </summary>
    private int AnzahlSchritte => _ablauf.Count(s => s != Art);
}
