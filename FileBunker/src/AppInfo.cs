/*
 * Holds fixed application identity constants and computes a display version from the running
 * assembly and a support link chosen by the current language.
 */
namespace FileBunker;

public static class AppInfo
{
    public const string Name = "FileBunker";
    public const string Label = "dalvonex software";
    public const string Jahr = "2026";

    public static string Version
    {
        get
        {
            System.Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new System.Version(0, 1, 0);
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public static string UnterstuetzenUrl =>
        Sprache.Aktuell == "en"
            ? "https://dalvonex.example/en/support/"
            : "https://dalvonex.example/unterstuetzen/";
}
