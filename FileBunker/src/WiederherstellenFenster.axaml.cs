/*
 * Lets the user pick a version of an archive, tick files in that version's tree and restore them,
 * either to where they came from or into another folder. When the window opens, LadenAsync opens
 * the archive through the caller's delegate and lists the versions newest first. VersionAnzeigen
 * then builds _wurzeln, and tree selection changes flow through AuswahlAnzeigen into
 * KnoepfeAktualisieren. Start calls Wiederherstellen, which runs ZurueckholenAsync in the
 * background, shows progress and a result panel, and reports a VerlaufEintrag through Erledigt. A
 * filename search over all versions temporarily swaps the tree for a hit list. The _laeuft flag
 * locks the controls, turns Start into Cancel and defers closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using FileBunker.Kern;
using FileBunker.Jobs;
using Avalonia.Platform.Storage;

namespace FileBunker;

/// <summary>Wählt eine Version des Archivs und setzt sie zurück.</summary>
public partial class WiederherstellenFenster : Window
{
    // Das Archiv öffnet das aufrufende Fenster, das den Schlüssel hat.
    private readonly Func<CancellationToken, Task<Archiv?>> _oeffnen;
    /// <summary>
    /// Set once by Laden; null until the opener has returned, and every action that reads the
    /// archive checks for that first.
    /// </summary>
    private Archiv? _archiv;
    /// <summary>
    /// The version whose tree is currently shown. It stays null when loading failed or no version
    /// has loaded yet, which also keeps Start disabled.
    /// </summary>
    private SicherungsVersion? _version;
    /// <summary>
    /// One root node per source of the shown version; TrefferOeffnen looks a root up by its
    /// position, and the restore selection indexes it by source number.
    /// </summary>
    private List<BaumKnoten> _wurzeln = new();
    /// <summary>
    /// Exists only while a restore runs and is cleared in Wiederherstellen's finally block; Start
    /// and Closing cancel through it.
    /// </summary>
    private CancellationTokenSource? _abbruch;
    /// <summary>
    /// True from just before ZurueckholenAsync starts until its finally block; KnoepfeAktualisieren
    /// and the Closing handler both read it.
    /// </summary>
    private bool _laeuft;
    /// <summary>
    /// Set when the user closes during a run; Wiederherstellen calls Close again once the run is
    /// over.
    /// </summary>
    private bool _schliessenNachAbbruch;
    /// <summary>
    /// Suppresses the SelectionChanged handler while TrefferOeffnen sets the version itself, so
    /// VersionAnzeigen is awaited there instead of being started twice.
    /// </summary>
    private bool _auswahlSetzen;
    /// <summary>
    /// Folder behind the open-folder button; null hides the button, and a failed run resets it to
    /// null.
    /// </summary>
    private string? _ergebnisOrdner;

    /// <summary>Lädt das Archiv im Hintergrund; Start und Durchsuchen
    /// warten darauf.</summary>
    private Task? _laden;

    /// <summary>
    /// The opener here always throws, so a window made with this constructor ends in Laden's catch
    /// and shows the error text instead of versions.
    /// </summary>
    public WiederherstellenFenster()
        : this("", "", _ => throw new InvalidOperationException()) { }

    public WiederherstellenFenster(string titel, string ort,
        Func<CancellationToken, Task<Archiv?>> oeffnen)
    {
        InitializeComponent();
        _oeffnen = oeffnen;

        Title = Sprache.T("wh_fenster_titel", titel);
        KopfUnter.Text = ort;
        KopfTitel.Text = Sprache.T("wh_titel", titel);
        VersionLabel.Text = Sprache.T("wh_version");
        WohinLabel.Text = Sprache.T("wh_wohin");
        OriginalOrt.Content = Sprache.T("wh_original");
        AndererOrt.Content = Sprache.T("wh_anderer");
        OrdnerKnopf.Content = Sprache.T("durchsuchen");
        VorhandenLabel.Text = Sprache.T("wh_vorhanden");
        VorhandenAuswahl.ItemsSource = new[]
            { Sprache.T("wh_umbenennen"), Sprache.T("wh_ersetzen"), Sprache.T("wh_ueberspringen") };
        VorhandenAuswahl.SelectedIndex = 0;
        SchliessenKnopf.Content = Sprache.T("schliessen");
        StartKnopf.Content = Sprache.T("wh_start");
        LeerText.Text = Sprache.T("wh_laden");
        Baum.IsVisible = false;

        SuchFeld.PlaceholderText = Sprache.T("suche_platzhalter");
        // Enter starts a search. Escape only clears the text, and the resulting TextChanged event
        // ends the search.
        SuchFeld.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; await SuchenAsync(SuchFeld.Text ?? ""); }
            // Escape leert die Suche und zeigt wieder den ganzen Baum.
            else if (e.Key == Key.Escape && !string.IsNullOrEmpty(SuchFeld.Text))
            { e.Handled = true; SuchFeld.Text = ""; }
        };
        // Clearing the box, or leaving only spaces in it, returns to the tree without needing
        // Enter.
        SuchFeld.TextChanged += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(SuchFeld.Text)) SucheBeenden();
        };
        TrefferListe.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter && TrefferListe.SelectedItem is Treffer treffer)
            { e.Handled = true; await TrefferOeffnen(treffer); }
        };
        // Tapping opens the hit that is selected at that moment, the same as pressing Enter in the
        // list.
        TrefferListe.Tapped += async (_, _) =>
        {
            if (TrefferListe.SelectedItem is Treffer treffer)
                await TrefferOeffnen(treffer);
        };

        // Every user change of version reloads the tree; changes made in code behind
        // _auswahlSetzen are skipped here.
        VersionAuswahl.SelectionChanged += async (_, _) =>
        {
            if (!_auswahlSetzen) await VersionAnzeigen();
        };

        // Sobald der Zielordner von Hand geschrieben wird, ist es der
        // gemeinte Fall.
        OrdnerFeld.TextChanged += (_, _) =>
        {
            // Typing any text switches to the other-folder option, so a typed path is never
            // silently ignored while the original location is still selected.
            if (!string.IsNullOrEmpty(OrdnerFeld.Text)) AndererOrt.IsChecked = true;
        };
        OrdnerKnopf.Click += async (_, _) => await OrdnerWaehlen();
        SchliessenKnopf.Click += (_, _) => Close();

        WeitereKnopf.Content = Sprache.T("wh_weitere");
        OrdnerOeffnenKnopf.Content = Sprache.T("wh_ordner_oeffnen");

        // Das Ergebnis macht die Auswahl wieder sichtbar.
        WeitereKnopf.Click += (_, _) => ErgebnisSchliessen();
        // Der fertige Ordner öffnet sich im Dateimanager.
        OrdnerOeffnenKnopf.Click += (_, _) =>
        {
            if (_ergebnisOrdner != null) OrdnerOeffnen(_ergebnisOrdner);
        };

        // While a run is going the button means Cancel. It is disabled right after cancelling, so
        // it cannot be pressed twice, until the finally block re-enables it.
        StartKnopf.Click += async (_, _) =>
        {
            if (_laeuft)
            {
                _abbruch?.Cancel();
                StartKnopf.IsEnabled = false;
            }
            else
            {
                await Wiederherstellen();
            }
        };
        // Subscribed through the type, so the handler must be detached on Closed, or the closed
        // window would keep receiving selection updates.
        BaumKnoten.AuswahlGeaendert += AuswahlAnzeigen;
        Opened += async (_, _) => await LadenAsync();
        // Closing is refused while a run is active: the run is cancelled, and Wiederherstellen
        // closes the window after its finally block has cleared _laeuft, so the second Close
        // passes.
        Closing += (_, e) =>
        {
            if (!_laeuft) return;
            // Erst abbrechen; geschlossen wird, wenn der Lauf geendet hat.
            e.Cancel = true;
            _schliessenNachAbbruch = true;
            _abbruch?.Cancel();
        };
        Closed += (_, _) => BaumKnoten.AuswahlGeaendert -= AuswahlAnzeigen;

        // Sets the initial state of the buttons and controls: Start stays disabled because no
        // version is loaded yet.
        KnoepfeAktualisieren();
    }

    /// <summary>Der Baum, den der Aufrufer auswertet.</summary>
    public IReadOnlyList<BaumKnoten> Wurzeln => _wurzeln;

    /// <summary>Die verfügbaren Versionen, die neueste zuerst.</summary>
    public IReadOnlyList<VersionZeile> Versionen =>
        VersionAuswahl.ItemsSource as IReadOnlyList<VersionZeile> ?? [];

    // ---- Prüfpunkte ----------------------------------------------

    /// <summary>Der Inhalt der Statuszeile, damit Tests sehen, was das
    /// Fenster zeigt.</summary>
    public string Status => StatusText.Text ?? "";
    /// <summary>
    /// Read-only views of the result panel for callers that check what the window shows.
    /// </summary>
    public bool ErgebnisSichtbar => ErgebnisFlaeche.IsVisible;
    public string ErgebnisTitelText => ErgebnisTitel.Text ?? "";
    /// <summary>Der Ordner, in den die letzte Wiederherstellung
    /// geschrieben hat — beim Original der gemeinsame Ordner der
    /// Dateien.</summary>
    public string? ErgebnisOrdner => _ergebnisOrdner;

    /// <summary>Wählt einen anderen Zielordner.</summary>
    public void AnderenOrtSetzen(string ordner)
    {
        OrdnerFeld.Text = ordner;
        AndererOrt.IsChecked = true;
    }

    public void OriginalSetzen() => OriginalOrt.IsChecked = true;
    /// <summary>
    /// The cast ties the combo box order (rename, replace, skip) to the numeric values of
    /// Vorhandene, and Wiederherstellen casts the index back the same way.
    /// </summary>
    public void VorhandeneSetzen(Vorhandene v) => VorhandenAuswahl.SelectedIndex = (int)v;

    /// <summary>Wartet auf das Archiv; Start und Durchsuchen setzen das
    /// voraus.</summary>
    public Task LadenAsync() => _laden ??= Laden();

    /// <summary>
    /// The first caller of LadenAsync starts this; later callers and the Opened handler get the
    /// same task, so the archive is opened at most once.
    /// </summary>
    private async Task Laden()
    {
        StatusText.Text = Sprache.T("wh_laden");
        try
        {
            // The opener runs on a worker thread with no cancellation, so the window stays
            // responsive while the key is used and the archive is read.
            _archiv = await Task.Run(() => _oeffnen(CancellationToken.None));
            // The list is reversed and only the first entry after reversal gets the newest label,
            // so the result is newest first. The first combo box entry is therefore the most
            // recent version.
            var versionen = (await _archiv!.VersionenAsync())
                .AsEnumerable()
                .Reverse()
                .Select((e, i) => new VersionZeile(e, VersionText(e, i == 0)))
                .ToList();
            // An empty archive leaves the tree hidden and no version selected, so Start stays
            // disabled.
            if (versionen.Count == 0)
            {
                LeerText.Text = Sprache.T("wh_keine_versionen");
                StatusText.Text = "";
                return;
            }
            VersionAuswahl.ItemsSource = versionen;
            // Die neueste Version gleich zeigen.
            VersionAuswahl.SelectedIndex = 0;
            await VersionAnzeigen();
        }
        catch (Exception ex)
        {
            LeerText.Text = Anbindung.FehlerText(ex);
            StatusText.Text = "";
        }
        // Runs after success, after the empty case's return is skipped, and after errors, so the
        // buttons always match the final state.
        KnoepfeAktualisieren();
    }

    /// <summary>
    /// The file name without its extension, with leading 'v' and '-' characters removed, must match
    /// an eight-digit date, 'T', nine digits of time down to milliseconds and 'Z'. It is parsed as
    /// UTC and shown in local time. Any other name is shown unchanged.
    /// </summary>
    private static string VersionText(ZielEintrag e, bool neueste)
    {
        // Der Stempel steht in UTC im Dateinamen; gezeigt wird die Ortszeit.
        var name = Path.GetFileNameWithoutExtension(e.Name).TrimStart('v', '-');
        var wann = DateTime.TryParseExact(
                name, "yyyyMMdd'T'HHmmssfff'Z'",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal
                    | System.Globalization.DateTimeStyles.AdjustToUniversal, out var t)
            ? t.ToLocalTime().ToString("dd.MM.yyyy  HH:mm:ss") : name;
        return neueste ? Sprache.T("wh_neueste", wann) : wann;
    }

    // ---- Suche ----------------------------------------------------

    private CancellationTokenSource? _suche;
    private List<Treffer> _treffer = new();
    public IReadOnlyList<Treffer> TrefferAktuell => _treffer;

    /// <summary>Höchstens so viele Treffer kommen in die Liste — bei
    /// einem alltäglichen Stichwort wären es sonst Tausende, und genau
    /// das legt die Liste lahm. Die Liste ist nach Ordner, Name und
    /// Änderungszeit geordnet.</summary>
    public const int HoechstensTreffer = 500;

    /// <summary>Sucht über alle Versionen nach einem Stichwort im
    /// Dateinamen.</summary>
    public async Task SuchenAsync(string begriff)
    {
        // Any older search is cancelled first, so only the newest search writes to the list.
        _suche?.Cancel();
        begriff = begriff.Trim();
        // Empty terms, an archive that has not loaded yet, and searches during a running restore
        // all just return to the tree.
        if (begriff.Length == 0 || _archiv == null || _laeuft)
        {
            SucheBeenden();
            return;
        }
        var suche = new CancellationTokenSource();
        _suche = suche;
        StatusText.Text = Sprache.T("suche_laeuft", begriff);
        var archiv = _archiv;
        // A snapshot of the version rows, so the background loop does not touch the combo box from
        // another thread.
        var zeilen = Versionen.ToList();
        try
        {
            // Die Versionen werden im Hintergrund gelesen.
            var treffer = await Task.Run(async () =>
            {
                // Dieselbe Fassung einer Datei aus mehreren Versionen
                // ergibt nur einen Treffer; gezählt wird, in wie vielen
                // Versionen sie steckt.
                var fassungen = new Dictionary<(string Ort, long Groesse, long Geaendert), Treffer>();
                foreach (var zeile in zeilen)
                {
                    // Checked once per version, so a new search or an end of the search stops the
                    // scan between versions.
                    suche.Token.ThrowIfCancellationRequested();
                    SicherungsVersion version;
                    try { version = await archiv.VersionLadenAsync(zeile.Eintrag, suche.Token); }
                    catch (BeschaedigtException) { continue; }
                    foreach (var datei in version.Dateien)
                    {
                        // Only the last path segment is matched. For "docs/a.txt" the index of '/'
                        // plus one points at "a.txt"; without a slash, -1 plus 1 gives 0 and the
                        // whole path is used.
                        var name = datei.Pfad[(datei.Pfad.LastIndexOf('/') + 1)..];
                        if (!name.Contains(begriff, StringComparison.OrdinalIgnoreCase)) continue;
                        var ort = version.OriginalPfad(datei);
                        // The key ignores case in the original path, so the same file at the same
                        // size and modification time collapses into one hit. Since versions come
                        // newest first, the stored Version is the newest one that contains it.
                        var schluessel = (ort.ToLowerInvariant(), datei.Groesse, datei.Geaendert);
                        if (fassungen.TryGetValue(schluessel, out var vorhanden))
                        {
                            vorhanden.Versionen++;
                            continue;
                        }
                        fassungen[schluessel] = new Treffer
                        {
                            Version = zeile,
                            Quelle = datei.Quelle,
                            Pfad = datei.Pfad, // intern: Archivpfad
                            Name = name,
                            Ordner = Path.GetDirectoryName(ort) ?? "",
                            Geaendert = new DateTime(datei.Geaendert,
                                DateTimeKind.Utc).ToLocalTime(),
                            Groesse = datei.Groesse,
                            Versionen = 1,
                        };
                    }
                }
                return fassungen.Values.ToList();
            }, suche.Token);
            // A search replaced or ended while the scan ran leaves the list alone.
            if (suche.IsCancellationRequested) return;
            // Sorted before cutting, so the 500 kept are the first by folder and name. The status
            // uses the uncut count: 730 hits show 500 entries with the many-hits message.
            _treffer = treffer
                .OrderBy(t => t.Ordner, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenByDescending(t => t.Geaendert)
                .Take(HoechstensTreffer)
                .ToList();
            foreach (var t in _treffer)
                t.Info = Sprache.T("suche_info",
                    t.Geaendert.ToString("dd.MM.yyyy HH:mm"),
                    Anbindung.Groesse(t.Groesse), t.Versionen, t.Version.Text);
            TrefferListe.ItemsSource = _treffer;
            TrefferListe.IsVisible = _treffer.Count > 0;
            Baum.IsVisible = false;
            LeerText.IsVisible = _treffer.Count == 0;
            LeerText.Text = Sprache.T("suche_nichts", begriff);
            StatusText.Text = _treffer.Count == 0
                ? ""
                : Sprache.T(treffer.Count > HoechstensTreffer ? "suche_treffer_viele" : "suche_treffer",
                    _treffer.Count);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StatusText.Text = Anbindung.FehlerText(ex);
        }
    }

    /// <summary>Kehrt zum ganzen Baum zurück.</summary>
    private void SucheBeenden()
    {
        // Read before the Cancel below, because after it every search token would look cancelled.
        var lief = _suche is { IsCancellationRequested: false };
        _suche?.Cancel();
        // Returns early when no search was running and neither the hit list nor a search's empty
        // text is showing, so an ordinary edit of the search box doesn't reset the status line.
        if (!lief && !TrefferListe.IsVisible && !(LeerText.IsVisible && _version != null)) return;
        TrefferListe.IsVisible = false;
        TrefferListe.ItemsSource = null;
        _treffer = new List<Treffer>();
        // Only one of tree and empty text is visible; which one depends on whether a version is
        // loaded.
        Baum.IsVisible = _version != null;
        LeerText.IsVisible = _version == null;
        AuswahlAnzeigen();
        if (_version != null)
            StatusText.Text = Sprache.T("wh_version_info", _version.Dateien.Count,
                Anbindung.Groesse(_version.Bytes));
    }

    /// <summary>Bringt einen Treffer im Baum zum Vorschein und wählt
    /// die Datei aus.</summary>
    public async Task TrefferOeffnen(Treffer t)
    {
        // The flag is only up for the assignment, because the SelectionChanged handler runs
        // synchronously inside it.
        _auswahlSetzen = true;
        VersionAuswahl.SelectedItem = t.Version;
        _auswahlSetzen = false;
        await VersionAnzeigen();
        // Die Wurzel der Quelle, darin die Datei mit demselben Pfad.
        var wurzel = _wurzeln.ElementAtOrDefault(t.Quelle);
        // Hits store the archive path, so the match is on Pfad among the leaf nodes of that
        // source's root. A hit that no longer resolves leaves the view unchanged.
        var knoten = wurzel?.Alle().FirstOrDefault(k => !k.IstOrdner && k.Pfad == t.Pfad);
        if (knoten == null) return;
        // All other ticks are cleared, so after jumping to a hit only that file is selected for
        // restoring.
        foreach (var w in _wurzeln) w.Gewaehlt = false;
        knoten.Gewaehlt = true;
        // Alle Vorfahren aufklappen, damit der Knoten zu sehen ist.
        for (var p = knoten.Eltern; p != null; p = p.Eltern) p.Offen = true;
        // Switches from hit list to tree without going through SucheBeenden, which would overwrite
        // the status and selection text.
        _suche?.Cancel();
        TrefferListe.IsVisible = false;
        _treffer = new List<Treffer>();
        SuchFeld.Text = "";
        Baum.IsVisible = true;
        LeerText.IsVisible = false;
        Baum.SelectedItem = knoten;
        AuswahlAnzeigen();
    }

    /// <summary>
    /// Loads the selected version, replaces _wurzeln and the tree, and shows the file count and
    /// size, plus a warning count if the version has warnings. Failures empty the tree and show the
    /// error text in its place.
    /// </summary>
    private async Task VersionAnzeigen()
    {
        if (_archiv == null || VersionAuswahl.SelectedItem is not VersionZeile zeile) return;
        // Trefferliste aus, der Baum der gewählten Version kommt.
        TrefferListe.IsVisible = false;
        try
        {
            StatusText.Text = Sprache.T("wh_laden");
            var version = await _archiv.VersionLadenAsync(zeile.Eintrag);
            // Eine inzwischen anders gewählte Version hat Vorrang vor dieser, die spät kommt.
            if (VersionAuswahl.SelectedItem != zeile) return;
            _version = version;
            _wurzeln = BaumKnoten.Bauen(_version).ToList();
            Baum.ItemsSource = _wurzeln;
            Baum.IsVisible = true;
            LeerText.IsVisible = false;
            StatusText.Text = Sprache.T("wh_version_info", _version.Dateien.Count,
                Anbindung.Groesse(_version.Bytes));
            if (_version.Warnungen.Count > 0)
                StatusText.Text += " · " + Sprache.T("wh_version_warnungen", _version.Warnungen.Count);
        }
        catch (Exception ex)
        {
            // A failure for a version that is no longer selected is dropped, so it cannot clear
            // the tree of the newer choice.
            if (VersionAuswahl.SelectedItem != zeile) return;
            _version = null;
            _wurzeln = new List<BaumKnoten>();
            Baum.ItemsSource = null;
            Baum.IsVisible = false;
            LeerText.IsVisible = true;
            LeerText.Text = Anbindung.FehlerText(ex);
            StatusText.Text = "";
        }
        AuswahlAnzeigen();
    }

    /// <summary>
    /// Only leaf files that are fully ticked (true, not null) count; folders count only through
    /// their files.
    /// </summary>
    private IEnumerable<BaumKnoten> GewaehlteDateien =>
        _wurzeln.SelectMany(w => w.Alle()).Where(k => !k.IstOrdner && k.Gewaehlt == true);

    private void AuswahlAnzeigen()
    {
        var gewaehlt = GewaehlteDateien.ToList();
        // The summed size comes from each file's Datei.Groesse, so the text matches exactly what a
        // restore would write.
        AuswahlText.Text = gewaehlt.Count == 0
            ? Sprache.T("wh_nichts_gewaehlt")
            : Sprache.T("wh_gewaehlt", gewaehlt.Count,
                Anbindung.Groesse(gewaehlt.Sum(d => d.Datei.Groesse)));
        KnoepfeAktualisieren();
    }

    private void KnoepfeAktualisieren()
    {
        StartKnopf.Content = _laeuft ? Sprache.T("abbrechen") : Sprache.T("wh_start");
        // During a run the button stays enabled as Cancel. Otherwise a version must be loaded and
        // at least one root must not be fully unticked; a partly ticked root (null) is enough.
        StartKnopf.IsEnabled = _laeuft
            || (_version != null && _wurzeln.Any(w => w.Gewaehlt != false));
        VersionAuswahl.IsEnabled = !_laeuft;
        Baum.IsEnabled = !_laeuft;
        OriginalOrt.IsEnabled = AndererOrt.IsEnabled = OrdnerFeld.IsEnabled =
            OrdnerKnopf.IsEnabled = VorhandenAuswahl.IsEnabled = !_laeuft;
        // Closing the result panel during a run would hide the only progress view, so its buttons
        // are hidden until the run ends.
        ErgebnisKnoepfe.IsVisible = !_laeuft;
        // Der Ordner-Knopf gehört zum fertigen Ergebnis, und erst dann.
        OrdnerOeffnenKnopf.IsVisible = _ergebnisOrdner != null;
        Balken.IsVisible = _laeuft;
    }

    /// <summary>Färbt Kreis und Titel des Ergebnisses und zeigt die
    /// Ergebnisfläche.</summary>
    private void ErgebnisFaerben(string zustand, string symbol, string titel)
    {
        // All six state classes are removed before one is added, so kreis and title carry exactly
        // one state style at a time.
        foreach (var klassen in new[] { ErgebnisKreis.Classes, ErgebnisTitel.Classes })
        {
            foreach (var c in new[] { "laeuft", "ok", "akzent", "warnung", "fehler", "neutral" })
                klassen.Remove(c);
            klassen.Add(zustand);
        }
        ErgebnisSymbol.Text = symbol;
        // Die Prozentanzeige ist breiter als ein einzelnes Zeichen.
        ErgebnisSymbol.FontSize = symbol.Contains('%') ? 18 : 30;
        ErgebnisTitel.Text = titel;
        ErgebnisFlaeche.IsVisible = true;
        // Die Statuszeile verschwindet im Ergebnis; ihr Inhalt steht
        // dort schon.
        StatusText.IsVisible = false;
    }

    // ---- Ergebnis -------------------------------------------

    /// <summary>Blendet das Ergebnis wieder aus, die normale Ansicht
    /// kommt zurück.</summary>
    public void ErgebnisSchliessen()
    {
        // Brings back the status line that ErgebnisFaerben hid, and shows the version summary
        // again when a version is loaded.
        ErgebnisFlaeche.IsVisible = false;
        StatusText.IsVisible = true;
        // Die Statuszeile wieder in den Grundzustand bringen, sonst
        // stünde der Fertigtext noch dort.
        if (_version != null)
            StatusText.Text = Sprache.T("wh_version_info", _version.Dateien.Count,
                Anbindung.Groesse(_version.Bytes));
    }

    /// <summary>Der gemeinsame Ordner der Wiederhergestellten — der
    /// Knopf öffnet genau diesen.</summary>
    public static string? GemeinsamerOrdner(IEnumerable<string> pfade)
    {
        // Compares the directory parts of all paths without regard to case and keeps the longest
        // shared prefix. With a backslash separator, "C:\a\x" and "C:\b\y" share only "C:", which
        // becomes "C:\". Paths on different drives, or relative paths with different first parts,
        // share nothing and give null. No paths give null as well.
        string[]? gemeinsam = null;
        var verwurzelt = false;
        foreach (var pfad in pfade)
        {
            var teile = (Path.GetDirectoryName(pfad) ?? "")
                .Split(Path.DirectorySeparatorChar);
            // Whether the path is rooted is taken only from the first path.
            if (gemeinsam == null) { gemeinsam = teile; verwurzelt = Path.IsPathRooted(pfad); }
            else
            {
                var i = 0;
                while (i < gemeinsam.Length && i < teile.Length
                    && string.Equals(gemeinsam[i], teile[i], StringComparison.OrdinalIgnoreCase)) i++;
                gemeinsam = gemeinsam[..i];
            }
        }
        if (gemeinsam == null || gemeinsam.Length == 0) return null;
        var ordner = string.Join(Path.DirectorySeparatorChar, gemeinsam);
        // An empty join from rooted Unix paths, whose first part is empty, means "/": { "", "" }
        // for a file in the root, { "" } for files under different top-level folders.
        if (ordner.Length == 0)
            return gemeinsam.Length > 1 || verwurzelt ? Path.DirectorySeparatorChar.ToString() : null;
        // A bare drive such as "C:" gets its separator back, so it names the drive root rather
        // than the current folder on that drive.
        return ordner.EndsWith(':') ? ordner + Path.DirectorySeparatorChar : ordner;
    }

    /// <summary>Öffnet den fertigen Ordner im Dateimanager.</summary>
    private static void OrdnerOeffnen(string ordner)
    {
        try
        {
            // Shell execute lets the system open the folder with its default handler. Any failure
            // is swallowed, and the result stays as shown.
            Process.Start(new ProcessStartInfo(ordner) { UseShellExecute = true });
        }
        catch { }
    }

    private async Task OrdnerWaehlen()
    {
        var ergebnis = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Sprache.T("wh_anderer"),
        });
        // A folder that has no local path gives null and leaves the target unchanged.
        var pfad = ergebnis.FirstOrDefault()?.TryGetLocalPath();
        if (pfad != null) AnderenOrtSetzen(pfad);
    }

    /// <summary>Meldet den Verlaufseintrag, wenn ein Lauf geendet
    /// hat.</summary>
    public Action<VerlaufEintrag>? Erledigt { get; set; }

    /// <summary>Baut den Zurück-Auftrag und setzt die gewählten Dateien
    /// zurück.</summary>
    public async Task<ZurueckBericht?> Wiederherstellen()
    {
        // Returns null without changes when nothing is loaded, a run is already active, or a
        // required folder is missing.
        if (_archiv == null || _version == null || _laeuft) return null;
        var anderer = AndererOrt.IsChecked == true;
        var ordner = OrdnerFeld.Text?.Trim() ?? "";
        if (anderer && ordner.Length == 0)
        {
            StatusText.Text = Sprache.T("wh_fehler_ordner");
            return null;
        }
        // A selected index of -1 is raised to 0, so with no choice the first option, rename, is
        // used.
        var vorhandene = (Vorhandene)Math.Max(0, VorhandenAuswahl.SelectedIndex);
        // Replacing files in their original place needs confirmation, but only while the window is
        // shown; a window that is not visible proceeds without asking.
        if (!anderer && vorhandene == Vorhandene.Ersetzen && IsVisible)
        {
            var antwort = await FrageFenster.Fragen(this,
                Sprache.T("wh_ersetzen_titel"), Sprache.T("wh_ersetzen_frage"),
                Sprache.T("wh_ja_ersetzen"));
            if (!antwort) return null;
        }

        // Gewählt sind die Knoten unter den Wurzeln; eine gewählte
        // Wurzel zählt über den leeren Pfad.
        var gewaehlt = _wurzeln.SelectMany(w => w.Alle())
            .Where(k => k.Gewaehlt == true && k.Eltern != null)
            .Select(k => (k.Quelle, k.Pfad)).ToHashSet();
        // The selection is handed over as a predicate over (source, path); a ticked root matches
        // the empty path of its source.
        var optionen = new ZurueckOptionen
        {
            ZielOrdner = anderer ? ordner : null,
            Vorhandene = vorhandene,
            Zusatz = Sprache.T("wh_zusatz"),
            Auswahl = (q, p) => gewaehlt.Contains((q, p))
                || (p.Length == 0 && _wurzeln[q].Gewaehlt == true),
        };
        var gewaehlteDateien = GewaehlteDateien.ToList();

        // Wohin die Dateien gekommen sind: der eigene Ordner beim
        // anderen Ort, sonst der gemeinsame Ursprungsordner.
        var pfade = gewaehlteDateien.Select(k => _version!.OriginalPfad(k.Datei));
        // This is computed before the run, from the tree's ticks, so the result line can name the
        // target while the restore is still in progress.
        _ergebnisOrdner = anderer ? ordner : GemeinsamerOrdner(pfade);

        // From here on the window is locked; the finally block below undoes this on success,
        // cancel and error alike.
        _laeuft = true;
        _abbruch = new CancellationTokenSource();
        Balken.Value = 0;
        KnoepfeAktualisieren();
        StatusText.Text = Sprache.T("wh_laeuft");
        ErgebnisFaerben("laeuft", "0 %", Sprache.T("wh_laeuft"));
        ErgebnisText.Text = "";
        ErgebnisOrt.Text = _ergebnisOrdner == null ? "" : Sprache.T("wh_nach", _ergebnisOrdner);
        // The Progress is created on the UI thread, so its reports arrive there. Reports that come
        // in after the run has ended are dropped so they cannot overwrite the result. An Anteil of
        // 0.427 shows "43 %".
        var fortschritt = new Progress<KernFortschritt>(f =>
        {
            if (!_laeuft) return;
            Balken.Value = f.Anteil;
            ErgebnisSymbol.Text = $"{Math.Clamp(f.Anteil, 0, 1) * 100:0} %";
            ErgebnisText.Text = Sprache.T("wh_karte_details", f.Dateien, f.DateienGesamt,
                Anbindung.Groesse(f.Bytes));
            StatusText.Text = Sprache.T("wh_laeuft_details", f.Dateien, f.DateienGesamt,
                Anbindung.Groesse(f.Bytes));
        });
        ZurueckBericht? bericht = null;
        var start = DateTime.Now;
        // Der Eintrag für die Auftragsliste.
        var eintrag = new VerlaufEintrag
        {
            Art = VerlaufArt.Wiederherstellung,
            Start = start,
        };
        try
        {
            // Copied into locals so the background task does not read fields that the UI thread
            // changes.
            var archiv = _archiv;
            var version = _version!;
            var token = _abbruch.Token;
            bericht = await Task.Run(() =>
                archiv.ZurueckholenAsync(version, optionen, fortschritt,
                    token));
            // With errors, both the status line and the result show the first error text next to
            // the total error count.
            StatusText.Text = bericht.Fehler.Count == 0
                ? Sprache.T("wh_fertig", bericht.Dateien, bericht.Uebersprungen)
                : Sprache.T("wh_fertig_fehler", bericht.Dateien, bericht.Fehler.Count,
                    bericht.Fehler[0]);
            eintrag.Dateien = bericht.Dateien;
            eintrag.Bytes = bericht.Bytes;
            eintrag.Warnungen = bericht.Fehler.Count;
            eintrag.Status = bericht.Fehler.Count == 0 ? JobStatus.Ok : JobStatus.Warnung;
            eintrag.Meldung = bericht.Fehler.Count == 0
                ? Sprache.T("verlauf_wh_ok", bericht.Dateien)
                : Sprache.T("verlauf_wh_fehler", bericht.Dateien, bericht.Fehler.Count);
            // Only the first 50 errors go into the history entry.
            eintrag.Details = bericht.Fehler.Take(50).ToList();
            // Der Abschluss kommt auch ins Ergebnis, damit man sieht,
            // dass die Wiederherstellung geendet hat.
            if (bericht.Fehler.Count == 0)
            {
                ErgebnisFaerben("akzent", "✔", Sprache.T("wh_karte_fertig"));
                ErgebnisText.Text = Sprache.T("wh_karte_fertig_text", bericht.Dateien, bericht.Uebersprungen);
            }
            else
            {
                ErgebnisFaerben("warnung", "!", Sprache.T("wh_karte_fehler"));
                ErgebnisText.Text = Sprache.T("wh_karte_fehler_text", bericht.Dateien, bericht.Fehler.Count, bericht.Fehler[0]);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled run still produces a history entry, reported below like every other
            // outcome.
            eintrag.Status = JobStatus.Abgebrochen;
            eintrag.Meldung = Sprache.T("verlauf_wh_abgebrochen");
            StatusText.Text = Sprache.T("ergebnis_abgebrochen");
            ErgebnisFaerben("neutral", "■", Sprache.T("ergebnis_abgebrochen"));
            ErgebnisText.Text = "";
        }
        catch (Exception ex)
        {
            eintrag.Status = JobStatus.Fehler;
            eintrag.Meldung = Sprache.T("verlauf_wh_misslungen", Anbindung.FehlerText(ex));
            StatusText.Text = Anbindung.FehlerText(ex);
            // A failed run has no reliable target folder, so the open-folder button is hidden.
            _ergebnisOrdner = null;
            ErgebnisFaerben("fehler", "✖", Sprache.T("wh_karte_misslungen"));
            ErgebnisText.Text = Anbindung.FehlerText(ex);
            ErgebnisOrt.Text = "";
        }
        finally
        {
            _laeuft = false;
            _abbruch = null;
            KnoepfeAktualisieren();
        }
        // The duration covers confirmation-free run time from start to after cleanup. Erledigt is
        // called for success, cancel and failure alike.
        eintrag.Sekunden = (DateTime.Now - start).TotalSeconds;
        Erledigt?.Invoke(eintrag);
        if (_schliessenNachAbbruch) Close();
        return bericht;
    }

    /// <summary>Eine Zeile der Versionsliste.</summary>
    public record VersionZeile(ZielEintrag Eintrag, string Text)
    {
        /// <summary>
        /// Returns Text so the version list shows the formatted label instead of the record's
        /// default member listing.
        /// </summary>
        public override string ToString() => Text;
    }
}
