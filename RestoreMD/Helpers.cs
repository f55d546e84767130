using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Mail;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Baksteen.Extensions.DeepCopy;
using Hangfire;
using Hangfire.Storage;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestoreMD.Messages;
using Rabbit = TelteFen.RabbitMQ;
using Serilog;
using TelteFen.RabbitMQ.Utilities.Wolverine;

namespace RestoreMD;

/// <summary>
/// Process-wide state for the service: current settings, status log, session summary, and the job
/// wrappers Hangfire invokes.
/// </summary>
public static class Helpers
{
    /// <summary>
    /// ReadConfigFile replaces this dictionary as a whole. Code still holding the old reference
    /// keeps reading the previous settings.
    /// </summary>
    public static ConcurrentDictionary<string, string> dicConfig = new ConcurrentDictionary<string, string>();
    public static string ConnectionString = string.Empty;

    /// <summary>
    /// Keyed by timestamp. A second message with the same timestamp is dropped by TryAdd in
    /// AddToStatusFile.
    /// </summary>
    public static ConcurrentDictionary<DateTime, string> dicStatus = new ConcurrentDictionary<DateTime, string>();
    public static RestoreSessionSummary SessionSummary = new RestoreSessionSummary();

    /// <summary>
    /// Lets only one status-file write run at a time across async callers.
    /// </summary>
    private static readonly SemaphoreSlim statusFileSemaphore = new SemaphoreSlim(1, 1);
    private static readonly object configLock = new();
    /// <summary>
    /// Guards every field of SessionSummary. Read or change them only while holding this lock.
    /// </summary>
    private static readonly object sessionLock = new();

    /// <summary>
    /// The settings that must be filled in before tracked jobs will do any work.  Until
    /// the operator has done that, jobs are skipped rather than running half-configured.
    /// </summary>
    private static readonly string[] RequiredSettings = new[]
    {
        "ZipDownloadPath", "UnZipPath", "ZipFilePrefix",
        "AzureBlobURL", "AzureBlobContainer",
        "RestoreSQLServer", "RestoreDatabase"
    };

    /// <summary>
    /// When false (the default) no realtime events are published.
    /// </summary>
    public static bool RabbitMQEnabled { get; private set; } = false;

    /// <summary>Turns RabbitMQ publishing on.</summary>
    public static void EnableRabbitMQPublishing()
    {
        RabbitMQEnabled = true;
    }

    /// <summary>
    /// Publishes a realtime event through the message bus.  Does nothing when RabbitMQ
    /// publishing isn't switched on.
    /// </summary>
    public static Task PublishRealtimeEvent<T>(T message)
    {
        if (!RabbitMQEnabled)
        {
            return Task.CompletedTask;
        }

        return WolverineMessageBus.PublishAsync(message);
    }

    /// <summary>
    /// Names any RequiredSettings that are missing/blank, or null if everything's present.
    /// </summary>
    public static string? MissingRequiredSettings()
    {
        // With ZipFilePrefix and RestoreDatabase blank and the rest filled, this returns
        // "ZipFilePrefix, RestoreDatabase".
        string[] missing = RequiredSettings.Where(k => !dicConfig.TryGetValue(k, out string? v) || string.IsNullOrWhiteSpace(v)).ToArray();
        return missing.Length > 0 ? string.Join(", ", missing) : null;
    }

    /// <summary>
    /// Executes one instance of a recurring job's body and reports how it ended
    /// (success, or the failure message) as a RestoreMDJobResultMessage -
    /// one event per execution, whichever way it goes.  The *_Tracked wrappers below
    /// all route through this.
    /// </summary>
    /// <param name="requiresConfig">When true, the job is skipped (and still reported as
    /// skipped) until RequiredSettings are present.</param>
    public static async Task RunTrackedJob(string jobName, Func<Task> body, bool requiresConfig = false)
    {
        DateTime startedAt = DateTime.UtcNow;

        string? missing = requiresConfig ? MissingRequiredSettings() : null;
        if (missing != null)
        {
            Log.Warning("{JobName} skipped - not configured yet, blank settings: {Missing}", jobName, missing);
            // The publish task is not awaited, so the job does not wait on the broker.
            // dicConfig["SiteName"] throws until the config has been loaded once.
            PublishRealtimeEvent<RestoreMDJobResultMessage>(new RestoreMDJobResultMessage(
                Environment.MachineName,
                dicConfig["SiteName"],
                jobName,
                false,
                "Not configured - blank settings: " + missing,
                startedAt,
                DateTime.UtcNow
            ));
            return;
        }

        try
        {
            await body();

            PublishRealtimeEvent<RestoreMDJobResultMessage>(new RestoreMDJobResultMessage(
                Environment.MachineName,
                dicConfig["SiteName"],
                jobName,
                true,
                null,
                startedAt,
                DateTime.UtcNow
            ));
        }
        catch (Exception ex)
        {
            PublishRealtimeEvent<RestoreMDJobResultMessage>(new RestoreMDJobResultMessage(
                Environment.MachineName,
                dicConfig["SiteName"],
                jobName,
                false,
                ex.Message,
                startedAt,
                DateTime.UtcNow
            ));
            // Rethrown so Hangfire records the failure. With Attempts = 0 the job is deleted
            // rather than retried.
            throw;
        }
    }

    /// <summary>
    /// Hangfire lets a recurring job whose run takes longer than its CronSchedule start an
    /// overlapping second instance.  The timeout is how long a second instance waits for
    /// the running one before giving up.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 900)]
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    public static Task SendHeartbeat_Tracked() => RunTrackedJob("SendHeartbeat", Processor.SendHeartbeat);

    /// <summary>
    /// 900 seconds is a 15-minute wait for the running instance.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 900)]
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    public static Task ProcessLogFilesForRestore_Tracked() => RunTrackedJob("ProcessLogFilesForRestore", Processor.ProcessLogFilesForRestore, requiresConfig: true);

    /// <summary>
    /// Downloads can run long, so a second instance waits up to 14400 seconds (4 hours).
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 14400)]
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    public static Task DownloadZipFiles_Tracked() => RunTrackedJob("DownloadZipFiles", Processor.DownloadZipFiles, requiresConfig: true);

    [DisableConcurrentExecution(timeoutInSeconds: 900)]
    [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    public static Task SendStatusEmail_Tracked() => RunTrackedJob("SendStatusEmail", Processor.SendStatusEmail);

    /// <summary>
    /// Not gated on RequiredSettings, since this job is what loads them. It carries no concurrency
    /// or retry attributes.
    /// </summary>
    public static Task ReadConfigFile_Tracked() => RunTrackedJob("ReadConfigFile", ReadConfigFile);

    /// <summary>
    /// Removes old .zip files from ZipDownloadPath.  Skipped (via requiresConfig:true)
    /// until configuration has been completed.
    /// </summary>
    public static Task PruneZipDownloads_Tracked() => RunTrackedJob("PruneZipDownloads", Processor.PruneZipDownloads, requiresConfig: true);

    /// <summary>
    /// File version of the named file in the application's own folder.  Returns
    /// "not installed alongside" when the file doesn't exist, or "unknown" when its
    /// version can't be read.
    /// </summary>
    public static string GetInstalledVersion(string exeFileName)
    {
        try
        {
            string exePath = Path.Combine(AppContext.BaseDirectory, exeFileName);
            if (!File.Exists(exePath)) return "not installed alongside";

            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(exePath);
            return versionInfo.FileVersion ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    public static void LoadSQLConnectionString()
    {
        SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
        sb.Pooling = true;
        sb.ApplicationName = "RestoreMD";
        sb.TrustServerCertificate = true;
        sb.InitialCatalog = "master";
        // Only "domain" (any case) gives integrated security. Any other value, blank included,
        // uses SQL login with SQLServerUser and SQLServerPassword.
        sb.IntegratedSecurity = (dicConfig["SQLAuthType"].ToString().ToLower() == "domain" ? true : false);
        sb.UserID = (dicConfig["SQLAuthType"].ToString().ToLower() == "domain" ? string.Empty : dicConfig["SQLServerUser"].ToString());
        sb.Password = (dicConfig["SQLAuthType"].ToString().ToLower() == "domain" ? string.Empty : dicConfig["SQLServerPassword"].ToString());
        sb.DataSource = dicConfig["RestoreSQLServer"].ToString();
        sb.PersistSecurityInfo = true;

        ConnectionString = sb.ConnectionString;
    }

    /// <summary>
    /// Where SQL Server should write the UNDO file for a STANDBY restore.  Uses
    /// StandbyUndoFile from config when set, otherwise ROLLBACK_UNDO_&lt;db&gt;.BAK in the
    /// parent folder of UnZipPath.
    /// </summary>
    public static string GetStandbyUndoFile()
    {
        // A blank or whitespace setting counts as unset.
        string configured = dicConfig.TryGetValue("StandbyUndoFile", out var v) ? (v?.Trim() ?? string.Empty) : string.Empty;

        if (configured.Length > 0) return configured;

        // The trailing separator is trimmed so GetDirectoryName returns the parent, not UnZipPath
        // itself. For "D:\Restore\Unzip\" and database Sales, the result is
        // "D:\Restore\ROLLBACK_UNDO_Sales.BAK".
        string unZipPath = dicConfig["UnZipPath"].ToString().TrimEnd('\\', '/');
        // GetDirectoryName returns null for a root path, in which case UnZipPath itself is used.
        string parentDir = Path.GetDirectoryName(unZipPath) ?? unZipPath;

        return Path.Combine(parentDir, "ROLLBACK_UNDO_" + dicConfig["RestoreDatabase"] + ".BAK");
    }

    /// <summary>
    /// Re-reads every setting from appsettings.json into dicConfig, writing defaults back
    /// for any key that is missing, then rebuilds ConnectionString.  When the file can't
    /// be read, the current settings are kept; it only throws when nothing has been
    /// loaded yet.
    /// </summary>
    public static Task ReadConfigFile()
    {
        /// Parse into a fresh dictionary (seeded with defaults) first, so a malformed
        /// appsettings.json can't leave dicConfig partially overwritten or empty.
        ConcurrentDictionary<string, string> dicTemp = new ConcurrentDictionary<string, string>();

        // Runs inside the file lock, so reading, applying defaults and writing back happen as one
        // step within this process.
        try
        {
            AppSettingsFile.Update(root =>
            {
                var jobs = AppSettingsFile.GetOrCreateSection(root);

                foreach (var prop in jobs.Properties())
                {
                    // Only non-null scalars are copied. Nested objects such as Jobs are skipped,
                    // and null values count as missing, so they get defaults.
                    if (prop.Value is JValue jv && jv.Value is not null)
                    {
                        // Converted with InvariantCulture, so a JSON 21 becomes "21" and true
                        // becomes "True" whatever the machine's culture.
                        dicTemp[prop.Name] = Convert.ToString(jv.Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                    }
                }

                ApplyConfigDefaults(dicTemp);

                foreach (var kvp in dicTemp)
                {
                    // Only differing keys are changed. A JSON number 21 casts to "21" and is left
                    // as is. The file is still rewritten on every call.
                    if ((string?)jobs[kvp.Key] != kvp.Value) jobs[kvp.Key] = kvp.Value;
                }
            });
        }
        catch (Exception ex)
        {
            /// Keep using the last successful load; only throw when there is nothing
            /// to fall back on.
            if (dicConfig.IsEmpty)
            {
                throw;
            }

            Log.Error(ex, "ReadConfigFile: could not read {File} - keeping the current settings", RestoreMDPaths.AppSettingsFilePath);
            return Task.CompletedTask;
        }

        lock (configLock)
        {
            dicConfig = dicTemp;
        }

        // Rebuilt after the swap so the connection string matches the new settings.
        LoadSQLConnectionString();

        Log.Debug("ZipDownloadPath - {zipDownloadPath}", dicConfig["ZipDownloadPath"]);
        Log.Debug("UnZipPath - {unZipPath}", dicConfig["UnZipPath"]);
        Log.Debug("ZipFilePrefix - {zipFilePrefix}", dicConfig["ZipFilePrefix"]);
        Log.Debug("DaysToRetainZipFile - {daysToRetainZipFile}", dicConfig["DaysToRetainZipFile"]);
        Log.Debug("RestoreSQLServer - {restoreSQLServer}", dicConfig["RestoreSQLServer"]);
        Log.Debug("RestoreDatabase - {restoreDatabase}", dicConfig["RestoreDatabase"]);
        Log.Debug("SQLServerUser - {sqlServerUser}", dicConfig["SQLServerUser"]);
        // The password is never logged, only whether it is blank.
        Log.Debug("SQLServerPassword - {sqlServerPassword}", string.IsNullOrEmpty(dicConfig["SQLServerPassword"]) ? "(blank)" : "********");
        Log.Debug("SQLAuthType - {sqlAuthType}", dicConfig["SQLAuthType"]);
        Log.Debug("AzureBlobURL - {azureBlobURL}", dicConfig["AzureBlobURL"]);
        Log.Debug("AzureBlobContainer - {azureBlobContainer}", dicConfig["AzureBlobContainer"]);

        return Task.CompletedTask;
    }

    /// <summary>Missing keys get a blank value, or a default where one exists
    /// (DaysToRetainZipFile 21, SQLAuthType Domain, ListenPort 62018).</summary>
    static void ApplyConfigDefaults(ConcurrentDictionary<string, string> cfg)
    {
        cfg.TryAdd("SiteName", string.Empty);
        cfg.TryAdd("ZipDownloadPath", string.Empty);
        cfg.TryAdd("UnZipPath", string.Empty);
        cfg.TryAdd("ZipFilePrefix", string.Empty);
        cfg.TryAdd("DaysToRetainZipFile", "21");
        cfg.TryAdd("RestoreSQLServer", string.Empty);
        cfg.TryAdd("RestoreDatabase", string.Empty);
        cfg.TryAdd("StandbyUndoFile", string.Empty);
        cfg.TryAdd("SQLServerUser", string.Empty);
        cfg.TryAdd("SQLServerPassword", string.Empty);
        cfg.TryAdd("SQLAuthType", "Domain");
        cfg.TryAdd("AzureBlobURL", string.Empty);
        cfg.TryAdd("AzureBlobContainer", string.Empty);
        cfg.TryAdd("SlackBotToken", string.Empty);
        cfg.TryAdd("SlackChannel", string.Empty);
        cfg.TryAdd("ListenPort", "62018");
        cfg.TryAdd("RabbitMQEndpoints", string.Empty);
        cfg.TryAdd("RabbitMQUserName", string.Empty);
        cfg.TryAdd("RabbitMQPassword", string.Empty);
    }



    public static string StatusFilePath(bool bFilenameOnly = false)
    {
        string path = RestoreMDPaths.StatusFilePath;
        return bFilenameOnly ? Path.GetFileName(path) : path;
    }

    /// <summary>
    /// Replaces dicStatus with a deep copy of what was read, and the summary under sessionLock.
    /// </summary>
    public static async Task LoaddicStatus()
    {
        var (logEntries, summary) = await ReadStatusFile();
        dicStatus = logEntries.DeepCopy();
        lock (sessionLock)
        {
            SessionSummary = summary;
        }
    }

    public static async Task<(ConcurrentDictionary<DateTime, string> logEntries, RestoreSessionSummary summary)> ReadStatusFile()
    {
        try
        {
            // A missing or unreadable file gives an empty log and summary instead of throwing, so
            // the next write starts fresh.
            if (!File.Exists(StatusFilePath()))
            {
                return (new ConcurrentDictionary<DateTime, string>(), new RestoreSessionSummary());
            }
            string status = await File.ReadAllTextAsync(StatusFilePath());

            JObject root = JObject.Parse(status);

            // The current shape is {Summary, Log}. A file with neither key is read as the older
            // flat map of timestamp to message.
            if (root.ContainsKey("Log") || root.ContainsKey("Summary"))
            {
                var logEntries = root["Log"]?.ToObject<ConcurrentDictionary<DateTime, string>>()
                    ?? new ConcurrentDictionary<DateTime, string>();
                var summary = root["Summary"]?.ToObject<RestoreSessionSummary>()
                    ?? new RestoreSessionSummary();
                return (logEntries, summary);
            }

            ConcurrentDictionary<DateTime, string> legacyLog = root.ToObject<ConcurrentDictionary<DateTime, string>>()
                ?? new ConcurrentDictionary<DateTime, string>();
            return (legacyLog, new RestoreSessionSummary());
        }
        catch
        {
            return (new ConcurrentDictionary<DateTime, string>(), new RestoreSessionSummary());
        }
    }

    public static async Task WriteStatusFile()
    {
        await statusFileSemaphore.WaitAsync();
        try
        {
            // Entries are written oldest first.
            var sorted = dicStatus.OrderBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            RestoreSessionSummary summarySnapshot;
            lock (sessionLock)
            {
                // The copy is taken under the lock, so serialisation never sees a summary that is
                // half updated.
                summarySnapshot = new RestoreSessionSummary
                {
                    FilesDownloaded = SessionSummary.FilesDownloaded,
                    FilesRestored = SessionSummary.FilesRestored,
                    DownloadStartTime = SessionSummary.DownloadStartTime,
                    DownloadEndTime = SessionSummary.DownloadEndTime,
                    DownloadIsActive = SessionSummary.DownloadIsActive,
                    RestoreStartTime = SessionSummary.RestoreStartTime,
                    RestoreEndTime = SessionSummary.RestoreEndTime,
                    RestoreIsActive = SessionSummary.RestoreIsActive
                };
            }

            var output = new { Summary = summarySnapshot, Log = sorted };
            // The format keeps microsecond precision and the UTC offset on every date.
            string json = JsonConvert.SerializeObject(output, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                DateFormatString = "yyyy-MM-ddTHH:mm:ss.ffffffzzz"
            });

            await WriteAllTextWithRetryAsync(StatusFilePath(), json);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to write StatusFile.json");
        }
        finally
        {
            statusFileSemaphore.Release();
        }
    }

    public static void RecordFileDownloaded()
    {
        lock (sessionLock) { SessionSummary.FilesDownloaded++; }
    }

    public static void RecordFileRestored()
    {
        lock (sessionLock) { SessionSummary.FilesRestored++; }
    }

    /// <summary>
    /// Opens a new restore session (resetting the Start/End timestamps and FilesRestored)
    /// when pending work exists and no session is already open.
    /// </summary>
    public static bool BeginRestoreSessionIfNeeded(bool hasPendingWork)
    {
        lock (sessionLock)
        {
            if (!hasPendingWork || SessionSummary.RestoreIsActive) return false;

            SessionSummary.RestoreIsActive = true;
            SessionSummary.RestoreStartTime = DateTime.UtcNow;
            SessionSummary.RestoreEndTime = null;
            // FilesRestored restarts at each restore session. Starting a download session leaves
            // FilesDownloaded unchanged.
            SessionSummary.FilesRestored = 0;
            return true;
        }
    }

    /// <summary>
    /// Closes the open restore session once nothing is pending, leaving Start/End
    /// timestamps and FilesRestored in place.
    /// </summary>
    public static bool EndRestoreSessionIfDrained(bool anyPendingWork)
    {
        lock (sessionLock)
        {
            if (anyPendingWork || !SessionSummary.RestoreIsActive) return false;

            SessionSummary.RestoreIsActive = false;
            SessionSummary.RestoreEndTime = DateTime.UtcNow;
            return true;
        }
    }

    /// <summary>Closes an open restore session after a failure.</summary>
    public static void EndRestoreSessionOnFailure()
    {
        lock (sessionLock)
        {
            if (SessionSummary.RestoreIsActive)
            {
                SessionSummary.RestoreIsActive = false;
                SessionSummary.RestoreEndTime = DateTime.UtcNow;
            }
        }
    }

    public static bool BeginDownloadSessionIfNeeded(bool hasPendingWork)
    {
        lock (sessionLock)
        {
            if (!hasPendingWork || SessionSummary.DownloadIsActive) return false;

            SessionSummary.DownloadIsActive = true;
            SessionSummary.DownloadStartTime = DateTime.UtcNow;
            SessionSummary.DownloadEndTime = null;
            return true;
        }
    }

    public static bool EndDownloadSessionIfDrained(bool anyPendingWork)
    {
        lock (sessionLock)
        {
            if (anyPendingWork || !SessionSummary.DownloadIsActive) return false;

            SessionSummary.DownloadIsActive = false;
            SessionSummary.DownloadEndTime = DateTime.UtcNow;
            return true;
        }
    }

    public static void EndDownloadSessionOnFailure()
    {
        lock (sessionLock)
        {
            if (SessionSummary.DownloadIsActive)
            {
                SessionSummary.DownloadIsActive = false;
                SessionSummary.DownloadEndTime = DateTime.UtcNow;
            }
        }
    }

    /// <summary>
    /// Clears a finished session's counters/timestamps so the next session is reported
    /// on its own rather than as a running total.
    /// </summary>
    public static void ResetSessionSummaryIfNotPending(bool anyPendingRestoreWork)
    {
        lock (sessionLock)
        {
            /// Only reset restore-side counters once nothing is pending there.
            if (!anyPendingRestoreWork && !SessionSummary.RestoreIsActive)
            {
                // Restore-side values are cleared only when no restore is pending or active.
                // Download-side values are always cleared.
                SessionSummary.FilesRestored = 0;
                SessionSummary.RestoreStartTime = null;
                SessionSummary.RestoreEndTime = null;
            }

            SessionSummary.FilesDownloaded = 0;
            SessionSummary.DownloadStartTime = null;
            SessionSummary.DownloadEndTime = null;
        }
    }

    private static async Task WriteAllTextWithRetryAsync(string path, string contents, int maxAttempts = 5)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // FileMode.Create truncates the file. FileShare.Read lets the UI open it
                // mid-write, and the UI ignores partial content that fails to parse.
                using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
                using var writer = new StreamWriter(stream);
                await writer.WriteAsync(contents);
                return;
            }
            catch (IOException) when (attempt < maxAttempts)
            {
                // Waits 25, 50, 75 and 100 ms between attempts, 250 ms in all. The fifth failure
                // propagates to the caller.
                await Task.Delay(25 * attempt);
            }
        }
    }

    public static async Task AddToStatusFile(DateTime logTime, string strText)
    {
        // The file is rewritten even when a duplicate timestamp means nothing was added.
        dicStatus.TryAdd(logTime, strText);
        await WriteStatusFile();
    }
}
