namespace RestoreMD;

/// <summary>
/// Counters and times of the current download and restore sessions, written as "Summary"
/// into StatusFile.json (the UI's Status tab reads the same names).
/// </summary>
public class RestoreSessionSummary
{
    /// <summary>
    /// The UI reads these properties by name from StatusFile.json, so renaming one breaks the
    /// Status tab.
    /// </summary>
    public int FilesDownloaded { get; set; }
    public int FilesRestored { get; set; }
    public DateTime? DownloadStartTime { get; set; }
    public DateTime? DownloadEndTime { get; set; }
    public bool DownloadIsActive { get; set; }
    public DateTime? RestoreStartTime { get; set; }
    public DateTime? RestoreEndTime { get; set; }
    public bool RestoreIsActive { get; set; }
}
