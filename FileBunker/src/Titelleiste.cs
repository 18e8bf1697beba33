using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace FileBunker;

/// <summary>
/// Die Windows-Titelleiste bekommt dieselben Farben wie die eigene
/// Kopfzeile.
///
/// Windows malt die Leiste über DWM. Weil die Leiste unter Avalonia
/// keine eigene Leiste ist, färben wir sie nach der Anzeige nach.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "SYSLIB1054", Justification = "Platform invoke is Windows-only and guarded.")]
public static class Titelleiste
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attribut, ref int wert, int groesse);

    private const int DunklerModus = 20;   // seit Windows 10 20H1
    private const int DunklerModusAlt = 19;
    private const int Grundfarbe = 35;     // seit Windows 11
    private const int Schriftfarbe = 36;   // seit Windows 11
    private const int Randfarbe = 34;      // seit Windows 11

    public static void Einrichten()
    {
        if (!OperatingSystem.IsWindows())
            return;

        // Jedes neue Fenster bekommt die Farben.
        Window.WindowOpenedEvent.AddClassHandler<Window>((fenster, _) => Faerben(fenster), RoutingStrategies.Direct);

        // When the palette changes, all open windows are recoloured, not just new ones.
        Farben.Geaendert += AlleFaerben;
    }

    private static void AlleFaerben()
    {
        if (Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime leben)
        {
            // Only desktop lifetimes expose a window list. Under any other lifetime nothing is
            // recoloured.
            foreach (var fenster in leben.Windows)
                Faerben(fenster);
        }
    }

    /// <summary>Färbt die Titelleiste eines gezeigten Fensters nach der
    /// aktuellen Palette.</summary>
    public static void Faerben(Window fenster)
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            var handle = fenster.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            // Before the window is shown there is no handle. The WindowOpened handler colours it
            // once it exists.
            if (handle == IntPtr.Zero) return; // noch nicht gezeigt

            var palette = Farben.IstDunkel ? Farben.Dunkel : Farben.Hell;

            int dunkel = 1;
            // Builds before attribute 20 only know the older number 19, so 19 is tried when 20 is
            // rejected.
            if (DwmSetWindowAttribute(handle, DunklerModus, ref dunkel, sizeof(int)) != 0)
                DwmSetWindowAttribute(handle, DunklerModusAlt, ref dunkel, sizeof(int));

            int kopf = Colorref(palette["kopf"]);
            int schrift = Colorref(palette["kopf_text"]);
            // Return codes are ignored. Where these attributes are unknown, the bar simply keeps
            // its default colours.
            DwmSetWindowAttribute(handle, Grundfarbe, ref kopf, sizeof(int));
            DwmSetWindowAttribute(handle, Schriftfarbe, ref schrift, sizeof(int));
            DwmSetWindowAttribute(handle, Randfarbe, ref kopf, sizeof(int));
        }
        catch
        {
            // Auf älteren Windows-Versionen ist die Titelleiste einfach
            // so hell wie immer. Das Programm läuft trotzdem.
        }
    }

    /// <summary>Die Leiste will die Farbe andersherum: #RRGGBB → 0x00BBGGRR.</summary>
    private static int Colorref(string hex)
    {
        // The value must be exactly "#RRGGBB". A shorter string throws, and the exception is
        // swallowed in Faerben.
        int r = Convert.ToInt32(hex.Substring(1, 2), 16);
        int g = Convert.ToInt32(hex.Substring(3, 2), 16);
        int b = Convert.ToInt32(hex.Substring(5, 2), 16);
        // Example: "#1A2B3C" becomes 0x003C2B1A, with red in the lowest byte.
        return (b << 16) | (g << 8) | r;
    }
}
