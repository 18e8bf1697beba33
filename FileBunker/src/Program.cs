using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace FileBunker;

static class Program
{
    /// <summary>
    /// Einstiegspunkt des Programms: unter Windows steuern Argumente den Schattenkopien-Dienst,
    /// sonst startet die Oberfläche, sofern keine andere Instanz läuft.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Schattenkopien-Dienst: ausführen, einrichten oder entfernen
        if (OperatingSystem.IsWindows() && args.Length > 0)
        {
            // Unknown arguments fall through to the normal interface start.
            switch (args[0])
            {
                case Schattenkopie.Einrichtung.SchalterDienst:
                    // Blocks until the service control manager stops the service; the interface
                    // never starts in this mode.
                    System.ServiceProcess.ServiceBase.Run(new Schattenkopie.Dienst());
                    return;
                case Schattenkopie.Einrichtung.SchalterEinrichten:
                    // The return value of the setup becomes the process exit code.
                    Environment.Exit(Schattenkopie.Einrichtung.Einrichten());
                    return;
                case Schattenkopie.Einrichtung.SchalterEntfernen:
                    Environment.Exit(Schattenkopie.Einrichtung.Entfernen(true));
                    return;
            }
        }
        // läuft schon eine Instanz, endet ein zweiter Start hier
        if (!EinzigeInstanz.Beanspruchen())
            return;
        // Passes the arguments on; on Windows only the service switches above are consumed.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
