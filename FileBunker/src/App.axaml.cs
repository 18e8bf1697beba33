/*
 * Starts the desktop app by applying saved language, colours and title bar, then building the main
 * window. With the autostart switch it builds at once without a splash; otherwise a splash shows
 * first, and the main window replaces it once the splash's remaining time passes or the splash
 * closes. Aufbauen wires shutdown, tray icon, second-instance handling and the planner.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace FileBunker;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Einstellungen einstellungen = Einstellungen.Laden();
        // A null saved language falls back to the Windows language.
        Sprache.Setzen(einstellungen.Sprache ?? Sprache.WindowsSprache());
        Farben.Anwenden(einstellungen.Design);
        Titelleiste.Einrichten();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Das Startfenster geht zu, bevor das Hauptfenster steht - die App
            // darf dann nicht enden. Beendet wird ausdruecklich (BeendenAktion).
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Args may be null; comparing with true treats that as no switch.
            if (desktop.Args?.Contains(Autostart.Schalter) == true)
            {
                Aufbauen(desktop, einstellungen);
            }
            else
            {
                System.Diagnostics.Stopwatch uhr = System.Diagnostics.Stopwatch.StartNew();
                StartFenster start = new StartFenster();
                start.Show();
                // Aufbauen erst NACH dem Zeigen des Startfensters.
                Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                {
                    HauptFenster fenster = Aufbauen(desktop, einstellungen);
                    // If building took longer than StartFenster.Dauer, rest is zero or negative
                    // and nothing is awaited.
                    TimeSpan rest = StartFenster.Dauer - uhr.Elapsed;
                    if (rest > TimeSpan.Zero && start.IsVisible)
                    {
                        // nur warten, solange das Startfenster noch steht
                        TaskCompletionSource geschlossen = new TaskCompletionSource();
                        start.Closed += (_, _) => geschlossen.TrySetResult();
                        // Whichever comes first ends the wait, so closing the splash early shows
                        // the main window at once.
                        await Task.WhenAny(Task.Delay(rest), geschlossen.Task);
                    }
                    desktop.MainWindow = fenster;
                    fenster.Opened += async (_, _) => await fenster.WillkommenZeigen();
                    fenster.Show();
                    // Closing only after Show leaves no moment without a visible window.
                    start.Close();
                }, Avalonia.Threading.DispatcherPriority.Background);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    // Hauptfenster, Infobereich, Zweitstart-Haken, Planer - auch beim
    // Hintergrundstart.
    private HauptFenster Aufbauen(IClassicDesktopStyleApplicationLifetime desktop, Einstellungen einstellungen)
    {
        HauptFenster fenster = new HauptFenster(einstellungen);
        Infobereich? symbol = null;
        fenster.BeendenAktion = () =>
        {
            symbol?.Entfernen();
            desktop.Shutdown();
        };
        symbol = new Infobereich(this, fenster);
        EinzigeInstanz.BeiZweitemStart(() =>   // ein zweiter FileBunker oeffnet diesen
            Avalonia.Threading.Dispatcher.UIThread.Post(fenster.Zeigen));
        Autostart.Nachfuehren();
        fenster.PlanerStarten();
        return fenster;
    }
}
