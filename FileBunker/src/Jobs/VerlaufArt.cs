namespace FileBunker.Jobs;

/// <summary>
/// Was in den Verlauf geschrieben wird.
/// </summary>
public enum VerlaufArt
{
    /// <summary>
    /// Backup is value zero, so an unset history entry counts as a backup.
    /// </summary>
    Backup,
    Wiederherstellung,
    Sync,
}
