/*
 * Fixed Windows locations under one ProgramData root for settings, log and status files, and two
 * database files, all built as compile-time constants.
 */
namespace RestoreMD;

public static class RestoreMDPaths
{
    public const string RootPath = @"C:\ProgramData\RestoreMD";
    public const string LogPath = @"C:\ProgramData\RestoreMD\Logs";
    public const string DbPath = @"C:\ProgramData\RestoreMD\DB";
    public const string AppSettingsFilePath = @"C:\ProgramData\RestoreMD\appsettings.json";
    /// <summary>
    /// Joining constants yields another constant, so changing LogPath moves every log-folder file
    /// with it.
    /// </summary>
    public const string StatusFilePath = LogPath + @"\StatusFile.json";
    public const string ProgressFilePath = LogPath + @"\CurrentProgress.json";
    public const string SuccessfulDownloadsLogPath = LogPath + @"\SuccessfulDownloads.json";
    public const string SuccessfulRestoreLogsPath = LogPath + @"\SuccessfulRestoreLogs.json";
    public const string SerilogLogFilePath = LogPath + @"\Log_.txt";
    /// <summary>
    /// Both database files sit under DbPath.
    /// </summary>
    public const string WolverineDbPath = DbPath + @"\wolverine_messages.db";
    public const string HangfireDbPath = DbPath + @"\RestoreMD.db3";
}
