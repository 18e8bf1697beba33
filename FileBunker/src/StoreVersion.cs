using System;
using System.Runtime.InteropServices;

namespace FileBunker;

/// <summary>
/// Erkennt, ob dieses FileBunker aus dem Microsoft Store
/// (Windows-Paketversion) kommt.
///
/// Die Prüfung fragt Windows selbst, ob es ein installiertes Paket
/// gibt. Eine ausgepackte Zip-Version antwortet wie jedes andere
/// Windows-Programm mit "kein Paket" — ohne Internet, ohne
/// Registrierung und ohne login. Einmal beim Start gerechnet.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "SYSLIB1054", Justification = "Platform invoke is Windows-only and guarded elsewhere.")]
public static class StoreVersion
{
    /// <summary>
    /// Computed once when the type is first used. The setter can override the result afterwards.
    /// </summary>
    public static bool Aktiv { get; set; } = Pruefen();

    [DllImport("kernel32.dll")]
    private static extern int GetCurrentPackageFullName(ref uint laenge, IntPtr name);

    private const int KeinPaket = 15700; // APPMODEL_ERROR_NO_PACKAGE

    private static bool Pruefen()
    {
        // Only Windows has packages. The extern call is never reached elsewhere.
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            uint laenge = 0;
            // With length 0 and no buffer, a packaged process gets a "buffer too small" error
            // rather than 0. That is why anything other than 15700 counts as packaged.
            return GetCurrentPackageFullName(ref laenge, IntPtr.Zero) != KeinPaket;
        }
        catch
        {
            // Ohne Paket-API (älteres Windows): keine Store-Sicht.
            return false;
        }
    }
}
