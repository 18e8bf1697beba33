namespace FileBunker.Jobs;

/// <summary>
/// Was der Job ist. Backup sichert, Sync spiegelt.
/// </summary>
public enum JobArt
{
    /// <summary>
    /// Backup is value zero, so a job without a set kind is a backup.
    /// </summary>
    Backup,
    Sync
}
