/*
 * Builds a welcome dialog whose texts come from Sprache.T lookups and whose logo and background
 * follow Farben's dark or light setting and the current language. The constructor fills the
 * XAML-named controls, adds three numbered step rows and wires three buttons, each of which closes
 * the window with a WillkommenWahl value as its result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using System;

namespace FileBunker;

public partial class WillkommenFenster : Window
{
    public WillkommenFenster()
    {
        // Loads the XAML and assigns the named controls used below, so it must run first.
        InitializeComponent();

        Title = Sprache.T("willkommen_titel");
        // Only light mode sets the background; dark mode keeps whatever the XAML or theme gives.
        if (!Farben.IstDunkel)
            Background = new SolidColorBrush(Color.Parse(Farben.Hell["flaeche"]));

        // Logo passend zu Design und Sprache.
        string variante = Farben.IstDunkel ? "dunkel" : "hell";
        string sprach = Sprache.Aktuell == "en" ? "-en" : "";
        using var logoStream = AssetLoader.Open(new Uri($"avares://FileBunker/Assets/logo-claim-{variante}{sprach}@2x.png"));
        Logo.Source = new Bitmap(logoStream);

        TitelText.Text = Sprache.T("willkommen_titel");
        EinleitungText.Text = Sprache.T("willkommen_text");

        for (int i = 1; i <= 3; i++)
        {
            // Column 0 holds the 22-pixel number circle, column 1 takes the rest so the step text
            // can wrap.
            var zeile = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            var nr = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock
                {
                    Text = i.ToString(), FontWeight = FontWeight.Bold, FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                },
                VerticalAlignment = VerticalAlignment.Top
            };
            nr.Classes.Add("nummer");
            var text = new TextBlock
            {
                Text = Sprache.T($"willkommen_schritt{i}"),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(text, 1);
            zeile.Children.Add(nr);
            zeile.Children.Add(text);
            Schritte.Children.Add(zeile);
        }

        HaftungText.Text = Sprache.T("willkommen_haftung");
        LadenKnopf.Content = Sprache.T("menue_import");
        SpaeterKnopf.Content = Sprache.T("willkommen_spaeter");
        JobKnopf.Content = Sprache.T("willkommen_job");

        // Close(value) hands the choice back as the dialog result to whoever awaited it.
        LadenKnopf.Click += (_, _) => Close(WillkommenWahl.EinstellungenLaden);
        SpaeterKnopf.Click += (_, _) => Close(WillkommenWahl.Spaeter);
        JobKnopf.Click += (_, _) => Close(WillkommenWahl.NeuerJob);
    }
}
