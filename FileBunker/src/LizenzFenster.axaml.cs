using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;

namespace FileBunker;

/// <summary>
/// Ein eigenes Fenster statt eines MessageBox-Hinweises: Fremd-Lizenztexte sind meterlang, und
/// eine eingebaute Bestätigung zeigt sie als winziges, scrollendes Textfeld.
/// </summary>
public partial class LizenzFenster : Window
{
    public LizenzFenster()
    {
        InitializeComponent();
        Title = Sprache.T("lizenzen_titel");
        KopfText.Text = Sprache.T("lizenzen_titel");
        SchliessenKnopf.Content = Sprache.T("schliessen");
        SchliessenKnopf.Click += (_, _) => Close();
        // The text is loaded when the window is built, so an unreadable resource fails while it is
        // opened.
        LizenzText.Text = Text();
    }

    public static string Text()
    {
        // The licence text is a resource built into the assembly, so it is read on every call and
        // needs no file on disk.
        using var stream = AssetLoader.Open(new Uri("avares://FileBunker/Assets/Lizenzen.txt"));
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
