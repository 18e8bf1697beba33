/*
 * Shared base for the window tests, started as a headless Avalonia app. Each instance gets its own
 * temporary folder and points the settings profile into it. It also stores a source file and first
 * settings, and cuts off the network for update checks. The helpers write and read jobs, open the
 * main window, find controls by name, click buttons and poll the UI thread until a condition or a
 * dialog appears. Tests run one after another because the profile is switched through a
 * process-wide environment variable.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FileBunker.Jobs;

[assembly: AvaloniaTestApplication(typeof(FileBunker.Tests.Programm))]
// Die Einstellungen liegen im Profil, das die Tests je Test umstellen: nacheinander laufen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileBunker.Tests;

/// <summary>Die App des Programms ohne Bildschirm, und was die Fenstertests gemeinsam brauchen.</summary>
public class Programm : IDisposable
{
    /// <summary>
    /// Named by the AvaloniaTestApplication attribute as the app the headless tests run on.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// A new folder for each instance. xUnit creates one instance per test, so every test gets its
    /// own folder.
    /// </summary>
    protected readonly string Wurzel = Directory.CreateTempSubdirectory("fb-programm-").FullName;
    protected string Quelle => Path.Combine(Wurzel, "quelle");
    protected string Ziel => Path.Combine(Wurzel, "ziel");

    public Programm()
    {
        // Ein frisches Profil je Test: Einstellungen, Jobs und Verlauf landen darin.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Wurzel, "profil")).FullName);
        // Any update check made during a test fails unless the test replaces this loader.
        Updates.Laden = _ => throw new HttpRequestException("kein Netz im Test");
        HauptFenster.PlanerAbstand = TimeSpan.FromSeconds(30);
        Directory.CreateDirectory(Quelle);
        File.WriteAllText(Path.Combine(Quelle, "brief.txt"), "Hallo");
        // Saved before any window opens, so windows start from these settings.
        new Einstellungen { WillkommenGezeigt = true, UpdatesPruefen = false }.Sichern();
    }

    /// <summary>
    /// Removes the folder with all backups and the profile.
    /// </summary>
    public virtual void Dispose() => Directory.Delete(Wurzel, true);

    protected BackupJob Job(string name, JobArt art = JobArt.Backup) => new()
    {
        Name = name,
        Art = art,
        Quellen = [Quelle],
        Ziel = Ziel,
        PasswortGeschuetzt = Passwortschutz.Schuetzen("geheimgeheim"),
    };

    /// <summary>
    /// With no arguments it saves an empty job list.
    /// </summary>
    protected static void JobsSchreiben(params BackupJob[] jobs)
    {
        var speicher = new JobSpeicher();
        speicher.Jobs.AddRange(jobs);
        speicher.Sichern();
    }

    protected static List<BackupJob> JobsGespeichert()
    {
        var speicher = new JobSpeicher();
        speicher.Laden();
        return speicher.Jobs;
    }

    protected static HauptFenster Fenster()
    {
        var fenster = new HauptFenster(Einstellungen.Laden());
        fenster.Show();
        return fenster;
    }

    protected static T Element<T>(Window fenster, string name) where T : Control => fenster.FindControl<T>(name)!;

    protected static void Klick(Window fenster, string knopf)
        => Element<Button>(fenster, knopf).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Lässt die Oberfläche arbeiten, bis die Bedingung gilt (höchstens 20 s).</summary>
    protected static async Task Warten(Func<bool> bedingung)
    {
        // At most 1000 rounds of 20 ms, about 20 s. The condition is checked before each round, so
        // a condition that already holds costs nothing.
        for (var i = 0; i < 1000 && !bedingung(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(bedingung(), "Die Bedingung trat nicht ein.");
    }

    protected static async Task<T> Dialog<T>(Window besitzer) where T : Window
    {
        await Warten(() => besitzer.OwnedWindows.OfType<T>().Any());
        // Single fails if two dialogs of the same type are open at once.
        return besitzer.OwnedWindows.OfType<T>().Single();
    }

    /// <summary>Wartet, bis die Karte das Ergebnis eines Laufs zeigt.</summary>
    protected static Task LaufFertig(HauptFenster fenster) => Warten(() => Element<Border>(fenster, "Karte").IsVisible && Element<Button>(fenster, "ZuKnopf").IsVisible);

    /// <summary>
    /// Fails unless exactly one row has that name.
    /// </summary>
    protected static JobZeile Zeile(HauptFenster fenster, string name)
        => Element<ListBox>(fenster, "JobListe").Items.OfType<JobZeile>().Single(z => z.Name == name);
}
