/*
 * A themed start window shows the logo with its claim, the signet, the version and a label,
 * colouring them from the dark or light palette and choosing the images by colour mode and
 * language. A click anywhere closes it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace FileBunker;

public partial class StartFenster : Window
{
    public static readonly TimeSpan Dauer = TimeSpan.FromMilliseconds(3500);

    public StartFenster()
    {
        InitializeComponent();

        var palette = Farben.IstDunkel ? Farben.Dunkel : Farben.Hell;

        // Dark mode uses "hintergrund" as background, light mode uses "flaeche".
        Background = new SolidColorBrush(
            Color.Parse(Farben.IstDunkel ? palette["hintergrund"] : palette["flaeche"]));
        Rahmen.BorderBrush = new SolidColorBrush(Color.Parse(palette["rand"]));

        var grau = new SolidColorBrush(Color.Parse(palette["grau"]));
        var farbmodus = Farben.IstDunkel ? "dunkel" : "hell";
        var sprachEndung = Sprache.Aktuell == "en" ? "-en" : "";

        Logo.Source = Bild($"logo-claim-{farbmodus}{sprachEndung}@2x.png");
        Signet.Source = Bild($"signet-{farbmodus}.png");

        VersionText.Text = Sprache.T("version", AppInfo.Version);
        VersionText.Foreground = grau;
        LabelText.Text = AppInfo.Label;
        LabelText.Foreground = grau;

        PointerPressed += (_, _) => Close();
    }

    /// <summary>Was das Fenster als Version anzeigt.</summary>
    public string VersionAnzeige => VersionText.Text ?? "";

    private static Bitmap Bild(string name)
    {
        // The stream is disposed once the Bitmap constructor has returned.
        using var quelle = AssetLoader.Open(new Uri($"avares://FileBunker/Assets/{name}"));
        return new Bitmap(quelle);
    }
}
