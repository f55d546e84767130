/*
 * Holds the RestoreMD queue names used by both publishers and consumers. It lists them all for
 * registration and maps a queue name to a display group, using the text before its first dot.
 */
namespace TelteFen.RabbitMQ.RestoreMD.Contracts;

/// <summary>
/// Well-known queue names for RestoreMD RabbitMQ communication.
/// </summary>
public static class RestoreMDQueues
{
    // Lifecycle
    public const string ServiceStarted = "restoremd.servicestarted";
    public const string Heartbeat = "restoremd.heartbeat";
    public const string JobResult = "restoremd.jobresult";

    // Downloads
    public const string DownloadStarted = "restoremd.downloadstarted";
    public const string DownloadProgress = "restoremd.downloadprogress";
    public const string DownloadCompleted = "restoremd.downloadcompleted";
    public const string DownloadFailed = "restoremd.downloadfailed";

    // Restores
    public const string RestoreSessionStarted = "restoremd.restoresessionstarted";
    public const string RestoreSessionCompleted = "restoremd.restoresessioncompleted";
    public const string RestoreFile = "restoremd.restorefile";
    public const string RestoreProgress = "restoremd.restoreprogress";

    // Pruning
    public const string Pruned = "restoremd.pruned";

    // Errors
    public const string Exception = "restoremd.exception";

    /// <summary>
    /// Returns all RestoreMD queue names.
    /// </summary>
    public static IEnumerable<string> GetAllQueues()
    {
        // There are thirteen names. WolverineRabbitMQExtensions configures a listener and a
        // publish route for each one by hand, so a queue added here needs matching entries there.
        return
        [
            ServiceStarted,
            Heartbeat,
            JobResult,
            DownloadStarted,
            DownloadProgress,
            DownloadCompleted,
            DownloadFailed,
            RestoreSessionStarted,
            RestoreSessionCompleted,
            RestoreFile,
            RestoreProgress,
            Pruned,
            Exception
        ];
    }

    /// <summary>
    /// Returns the queue group/category for a given queue name.
    /// </summary>
    public static string GetQueueGroup(string queueName)
    {
        // Split takes the text before the first dot, and a name with no dot yields the whole name.
        // For example, "restoremd.heartbeat" maps to RestoreMD, while "RestoreMD.x" and
        // "other.queue" map to Unknown because the match is case-sensitive. A null name throws.
        var prefix = queueName.Split('.')[0];
        return prefix switch
        {
            "restoremd" => "RestoreMD",
            _ => "Unknown"
        };
    }
}
