/*
 * Shows a modal dialog with a question and two buttons, returning true for the confirm button and
 * false for cancel.
 */
using Avalonia.Controls;

namespace FileBunker;

public partial class FrageFenster : Window
{
    public FrageFenster() : this("", "", "") { }

    public FrageFenster(string titel, string frage, string ja)
    {
        InitializeComponent();
        Title = titel;
        FrageText.Text = frage;
        JaKnopf.Content = ja;
        NeinKnopf.Content = Sprache.T("abbrechen");
        // The values passed to Close become the result awaited in Fragen.
        JaKnopf.Click += (_, _) => Close(true);
        NeinKnopf.Click += (_, _) => Close(false);
    }

    ///<summary>Ein Hinweis ist eine Frage, die nur OK kennt. So sieht er aus wie der Rest.</summary>
    public static Task Hinweisen(Window besitzer, string titel, string text)
    {
        var f = new FrageFenster(titel, text, "OK");
        // Hiding cancel leaves OK as the only button, and the returned task ignores the result.
        f.NeinKnopf.IsVisible = false;
        return f.ShowDialog(besitzer);
    }

    public static async Task<bool> Fragen(Window besitzer, string titel, string frage, string ja)
        => await new FrageFenster(titel, frage, ja).ShowDialog<bool>(besitzer);
}
