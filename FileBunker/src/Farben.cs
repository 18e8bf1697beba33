/*
 * Holds a light and a dark colour table and applies the chosen one to the running Avalonia
 * application as named brush resources, aligning Avalonia's accent colours and theme variant with
 * it. Applying always stores the design name first and, when an application exists, then updates
 * resources and finally raises the change event.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace FileBunker;

///<summary>Die Farben der beiden Designs, hell und dunkel.</summary>
public static class Farben
{
    ///<summary>Die Farben des hellen Designs.</summary>
    public static readonly IReadOnlyDictionary<string, string> Hell = new Dictionary<string, string>
    {
        ["kopf"] = "#1E3A5F", ["kopf_text"] = "#FFFFFF", ["kopf_unter"] = "#A9C4E0", ["kopf_linie"] = "#1E3A5F",
        ["titel"] = "#1E3A5F",
        ["hintergrund"] = "#F4F6F9", ["flaeche"] = "#FFFFFF", ["rand"] = "#DCE4EE",
        ["akzent"] = "#2B7A78", ["akzent_hover"] = "#22615F", ["akzent_text"] = "#FFFFFF",
        ["knopf"] = "#DCE4EE", ["knopf_hover"] = "#C9D5E3", ["streifen"] = "#EEF3F8",
        ["auswahl"] = "#2B7A78", ["auswahl_text"] = "#FFFFFF",
        ["text"] = "#1F2933", ["grau"] = "#6B7785",

        ["gruen"] = "#2B7A78", ["rot"] = "#C62828", ["gelb"] = "#9A6B00", ["gold"] = "#B07D12",

        ["wh"] = "#1E3A5F", ["sync"] = "#2B7A78",
    };

    /// <summary>
    /// Uses the same keys as the light table, so switching design overwrites every "Farbe."
    /// resource and leaves none from the other design.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Dunkel = new Dictionary<string, string>
    {
        ["kopf"] = "#0A1424", ["kopf_text"] = "#EAF1F8", ["kopf_unter"] = "#8FA8C4", ["kopf_linie"] = "#1E3350",
        ["titel"] = "#8CC4F2",
        ["hintergrund"] = "#0E1A2B", ["flaeche"] = "#16263D", ["rand"] = "#2A4060",
        ["akzent"] = "#3D7FC1", ["akzent_hover"] = "#5594D3", ["akzent_text"] = "#FFFFFF",
        ["knopf"] = "#22344F", ["knopf_hover"] = "#2D4466", ["streifen"] = "#1B2D47",
        ["auswahl"] = "#3D7FC1", ["auswahl_text"] = "#FFFFFF",
        ["text"] = "#DDE5EE", ["grau"] = "#8D9BAE",

        ["gruen"] = "#8CC4F2", ["rot"] = "#F07A7A", ["gelb"] = "#E3B55B", ["gold"] = "#E3B55B",

        ["wh"] = "#3D7FC1", ["sync"] = "#8CC4F2",
    };

    public static string Design { get; private set; } = "hell";
    public static bool IstDunkel => Design == "dunkel";

    ///<summary>Wird ausgelöst, wenn ein Design angewendet wurde.</summary>
    public static event Action? Geaendert;

    public static void Anwenden(string design)
    {
        // Any value other than "dunkel", including null, becomes "hell".
        Design = design == "dunkel" ? "dunkel" : "hell";
        // Without a running application only the name is stored: no resources change and no event
        // is raised.
        if (Application.Current is not { } app) return;
        var sammlung = IstDunkel ? Dunkel : Hell;
        foreach (var (name, wert) in sammlung)
            app.Resources["Farbe." + name] = new SolidColorBrush(Color.Parse(wert));
        // Die Akzentfarben von Avalonia folgen dem Design.
        var akzent = Color.Parse(sammlung["akzent"]);
        // All seven accent shades get the same colour, so controls using any of them match the
        // design's accent.
        foreach (string n in new[] { "SystemAccentColor", "SystemAccentColorDark1",
                                     "SystemAccentColorDark2", "SystemAccentColorDark3",
                                     "SystemAccentColorLight1", "SystemAccentColorLight2",
                                     "SystemAccentColorLight3" })
            app.Resources[n] = akzent;
        // Puts Avalonia's built-in styles into light or dark mode to match the chosen table.
        app.RequestedThemeVariant = IstDunkel ? ThemeVariant.Dark : ThemeVariant.Light;
        Geaendert?.Invoke();
    }
}
