/*
 * Edits exclusion rules as multiline text in a dialog. The constructor writes the given rules one
 * per line. The suggestion button merges a fixed set of suggestions into the current text. OK
 * closes the dialog with the parsed rule list, and Cancel closes it with null.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using static FileBunker.Sprache;

namespace FileBunker;

// ═══════════════════════════════════════════════════════════════════════════
//  AUSNAHMENFENSTER
//
//  Kleines Textfenster, in dem die Regeln eingetragen werden.
//  Eine Regel je Zeile.
// ═══════════════════════════════════════════════════════════════════════════

public partial class AusnahmenFenster : Window {
    public static readonly string[] Vorschlaege = {
        "*.tmp", "~$*", "Thumbs.db", "desktop.ini", "$RECYCLE.BIN",
        "node_modules", "AppData/Local/Temp",
        "AppData/Local/Microsoft/Windows/INetCache"
    };

    public AusnahmenFenster() : this(System.Array.Empty<string>()) { }

    public AusnahmenFenster(IEnumerable<string> regeln) {
        InitializeComponent();
        Title             = T("ausnahmen_titel");
        KopfTitel.Text    = T("ausnahmen_titel");
        ErklaerText.Text  = T("ausnahmen_text");
        BeispielText.Text = T("ausnahmen_beispiele");
        VorschlaegeKnopf.Content = T("ausnahmen_vorschlaege");
        AbbrechenKnopf.Content   = T("abbrechen");
        OkKnopf.Content          = T("uebernehmen");

        // Joined with Environment.NewLine; any "\r" left over from splitting on '\n' is removed by
        // the trim in Regeln.
        RegelFeld.Text = string.Join(System.Environment.NewLine, regeln);

        VorschlaegeKnopf.Click += (_, _) => VorschlaegeEinfuegen();
        AbbrechenKnopf.Click   += (_, _) => Close(null);
        // Regeln is read at click time, so the result holds the edited text, trimmed and
        // deduplicated ignoring case.
        OkKnopf.Click          += (_, _) => Close(Regeln);
    }

    // Feldinhalt in eine Liste aus getrimmten, nicht leeren Zeilen zerlegen
    public List<string> Regeln => (RegelFeld.Text ?? "")
        .Split('\n')
        .Select(z => z.Trim())
        .Where(z => z.Length > 0)
        .Distinct(System.StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Rebuilding the text from Regeln also cleans the existing entries, so " a\n\nA" becomes "a".
    /// A suggestion is appended only when no case-insensitive match is already present.
    /// </summary>
    public void VorschlaegeEinfuegen() {
        var vorhanden = Regeln;
        foreach (var v in Vorschlaege)
            if (!vorhanden.Contains(v, System.StringComparer.OrdinalIgnoreCase)) vorhanden.Add(v);
        RegelFeld.Text = string.Join(System.Environment.NewLine, vorhanden);
    }
}
