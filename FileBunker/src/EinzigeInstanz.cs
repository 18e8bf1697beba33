using System.Threading;

namespace FileBunker;

///<summary>Sorgt dafür, dass je Anwender nur ein Start läuft. Ein zweiter Start meldet sich beim ersten.</summary>
public static class EinzigeInstanz
{
    private static Mutex? _mutex;
    private static Mutex? _setupMutex;
    public const string SetupMutex = "FileBunker.Laeuft";
    private static EventWaitHandle? _zeigen;

    private static string Name => "FileBunker." + Environment.UserName;

    ///<summary>True, wenn dies der einzige Start ist. Sonst ist schon einer geöffnet.</summary>
    public static bool Beanspruchen()
    {
        // Off Windows no single-copy check is made; every start counts as the only one.
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            // The mutex name carries the user name, so each user gets their own single copy.
            _mutex = new Mutex(initiallyOwned: true, name: @"Local\" + Name + ".Laeuft",
                               out bool einzig);
            if (einzig)
            {
                // A second, global name kept only while running; a failure here does not stop the
                // start.
                try { _setupMutex = new Mutex(false, SetupMutex); } catch { }
                _zeigen = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + Name + ".Zeigen");
                return true;
            }
            // Schon einer läuft – er soll sich melden
            if (EventWaitHandle.TryOpenExisting(@"Local\" + Name + ".Zeigen", out var signal))
            { signal.Set(); signal.Dispose(); }
            return false;
        }
        catch { return true; }
    }

    /// <summary>
    /// Only the first copy has _zeigen; there the background thread calls zeigen on each later
    /// start, and zeigen runs on that thread, not the UI thread.
    /// </summary>
    public static void BeiZweitemStart(Action zeigen)
    {
        if (_zeigen is null) return;
        new Thread(() =>
        {
            while (true)
            {
                try { _zeigen.WaitOne(); } catch { break; }
                zeigen();
            }
        }) { IsBackground = true, Name = "FileBunker.Zeigen" }.Start();
    }
}
