using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace FileBunker;

// ═══════════════════════════════════════════════════════════════════════════
//  AUTOSTART — FileBunker beim Anmelden im Hintergrund starten
//
//  Ein Eintrag im Ausführen-Bereich der Benutzerablage. Er gilt für das
//  laufende Windows-Konto und braucht keine Rechtestufe über der eigenen.
//  Ihn zu streichen entfernt nur diesen Start, nichts im Programm wird
//  angetastet.
//
//  Der Eintrag reicht den Schalter --hintergrund (Schalter) mit.
// ═══════════════════════════════════════════════════════════════════════════

public static class Autostart {
    public const string Schalter = "--hintergrund";

    /// <summary>
    /// This is under the current user's hive, so writing it needs no elevated rights and affects
    /// only this account.
    /// </summary>
    const string Schluessel = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // Für Tests: ersetzt die Benutzerablage
    public static Dictionary<string, string>? TestSpeicher { get; set; }

    static string Befehl {
        get {
            // The process path is preferred so that the entry names the file actually running.
            var prog = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "FileBunker.exe");
            // Pfad in Anführungszeichen, damit Leerzeichen darin den
            // Schalter nicht vom Programmpfad abtrennen
            return "\"" + prog + "\" " + Schalter;
        }
    }

    /// Im Store-Bau nicht verfügbar.
    /// Tests setzen TestSpeicher, in dem Fall gilt die Eigenschaft als
    /// verfügbar, sonst entscheidet das Betriebssystem über die Eigenschaft.
    public static bool Moeglich => TestSpeicher != null
        || (OperatingSystem.IsWindows() && !StoreVersion.Aktiv);

    public static bool IstAn {
        get {
            // The test store counts any stored command as switched on.
            if (TestSpeicher != null) return TestSpeicher.ContainsKey("FileBunker");
            if (!OperatingSystem.IsWindows()) return false;
            try {
                using var schluessel = Registry.CurrentUser.OpenSubKey(Schluessel);
                // Only a string value counts as on, and a value of another type reads as off.
                return schluessel?.GetValue("FileBunker") is string;
            } catch { return false; }
        }
    }

    public static bool Setzen(bool an) {
        if (TestSpeicher != null) {
            if (an) TestSpeicher["FileBunker"] = Befehl;
            else TestSpeicher.Remove("FileBunker");
            return true;
        }
        if (!OperatingSystem.IsWindows()) return false;
        try {
            // CreateSubKey opens the key for writing and creates it if it is missing.
            using var schluessel = Registry.CurrentUser.CreateSubKey(Schluessel, true);
            if (an) schluessel.SetValue("FileBunker", Befehl);
            else if (schluessel.GetValue("FileBunker") != null) schluessel.DeleteValue("FileBunker");
            return true;
        } catch { return false; }
    }

    /// Zeigt der Eintrag noch auf die alte Stelle, wird er nachgeführt.
    /// So reicht es, die Datei an einen anderen Ort zu legen: beim
    /// nächsten Start wird der Eintrag auf den neuen Weg gesetzt.
    public static void Nachfuehren() {
        // Runs only where Setzen would write to the real registry.
        if (TestSpeicher != null || !OperatingSystem.IsWindows() || StoreVersion.Aktiv) return;
        try {
            using var schluessel = Registry.CurrentUser.OpenSubKey(Schluessel, true);
            var alt = schluessel?.GetValue("FileBunker") as string;
            // This only rewrites an existing entry and never creates one, so an autostart the user
            // turned off stays off. Any difference in the path or the switch triggers the rewrite.
            if (alt != null && alt != Befehl) schluessel!.SetValue("FileBunker", Befehl);
        } catch { }
    }
}
