/*
 * Builds an about dialog whose texts come from Sprache.T lookups and whose background and logo
 * follow the Farben light or dark setting; its buttons open the license dialog modally, open the
 * support web page or close the window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace FileBunker;

public partial class UeberFenster : Window
{
    public UeberFenster()
    {
        // Must run first, since the named controls set below only exist after the markup is
        // loaded.
        InitializeComponent();

        Title = Sprache.T("ueber_titel");

        // Hintergrund passend zur gewählten Farbstimmung
        if (!Farben.IstDunkel)
            Background = new Avalonia.Media.SolidColorBrush(
                Avalonia.Media.Color.Parse(Farben.Hell["flaeche"]));

        // Logo in der passenden Variante (dunkel-Hintergrund oder hell-Hintergrund)
        var variante = Farben.IstDunkel ? "dunkel" : "hell";
        string sprache = Sprache.Aktuell == "en" ? "-en" : "";
        using var stream = AssetLoader.Open(
            new Uri($"avares://FileBunker/Assets/logo-claim-{variante}{sprache}@2x.png"));
        // The stream stays open until the constructor ends, after the bitmap has been read.
        Logo.Source = new Bitmap(stream);

        VersionText.Text = Sprache.T("version", AppInfo.Version);
        Beschreibung.Text = Sprache.T("beschreibung");
        UnterstuetzenText.Text = Sprache.T("unterstuetzen_text");
        CopyrightText.Text = "© 2026 Muster Entwicklung"; // Eigenname, nicht übersetzt
        UnterstuetzenKnopf.Content = Sprache.T("knopf_unterstuetzen");
        SchliessenKnopf.Content = Sprache.T("schliessen");
        LizenzenKnopf.Content = Sprache.T("lizenzen_knopf");
        // Passing this makes the about window the owner, so the license dialog is modal to it.
        LizenzenKnopf.Click += async (_, _) => await new LizenzFenster().ShowDialog(this);
        UnterstuetzenKnopf.Click += (_, _) => HauptFenster.WebseiteOeffnen(AppInfo.UnterstuetzenUrl);
        SchliessenKnopf.Click += (_, _) => Close();
    }
}
