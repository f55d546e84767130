using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelteFen.RabbitMQ.Utilities.Health;

/// <summary>
/// Tracks message processing health and queue failures.
/// Monitors message processing success/failure rates and alerts on systematic issues.
/// </summary>
public static class QueueHealthTracker
{
    /// <summary>
    /// An entry is created on a queue's first recorded success or failure and removed only by
    /// ResetStats or ResetAllStats.
    /// </summary>
    private static readonly ConcurrentDictionary<string, QueueStats> _queueStats = new();
    /// <summary>
    /// A single lock guards the counters of every queue, so updates to different queues also wait
    /// on each other.
    /// </summary>
    private static readonly object _lock = new();
    private static ILogger? _logger;

    public class QueueStats
    {
        public string QueueName { get; set; } = string.Empty;
        public long TotalProcessed { get; set; }
        public long TotalFailed { get; set; }
        public long ConsecutiveFailures { get; set; }
        public DateTime? LastSuccess { get; set; }
        public DateTime? LastFailure { get; set; }
        public string? LastException { get; set; }
        /// <summary>
        /// TotalProcessed includes failures, so 3 failed out of 12 processed gives 25. The rate is
        /// 0 when nothing has been processed.
        /// </summary>
        public double FailureRate => 
            TotalProcessed > 0 ? (TotalFailed / (double)TotalProcessed) * 100 : 0;
    }

    /// <summary>
    /// Initialize the health tracker with a logger
    /// </summary>
    public static void Initialize(ILogger logger)
    {
        // Until this is called, the alerts in RecordFailure are not logged.
        _logger = logger;
    }

    /// <summary>
    /// Record a successful message processing
    /// </summary>
    public static void RecordSuccess(string queueName)
    {
        // GetOrAdd runs outside the lock, and under contention the factory may run twice. Only one
        // instance is ever stored.
        var stats = _queueStats.GetOrAdd(queueName, _ => new QueueStats { QueueName = queueName });
        
        lock (_lock)
        {
            stats.TotalProcessed++;
            stats.ConsecutiveFailures = 0; // Reset on success
            stats.LastSuccess = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Record a failed message processing
    /// </summary>
    public static void RecordFailure(string queueName, Exception ex)
    {
        var stats = _queueStats.GetOrAdd(queueName, _ => new QueueStats { QueueName = queueName });
        
        lock (_lock)
        {
            stats.TotalProcessed++;
            stats.TotalFailed++;
            stats.ConsecutiveFailures++;
            stats.LastFailure = DateTime.UtcNow;
            stats.LastException = $"{ex.GetType().Name}: {ex.Message}";
            
            // Alert if consecutive failures exceed threshold
            if (stats.ConsecutiveFailures >= 10)
            {
                // From the tenth consecutive failure on, every further failure logs an error. The
                // fifth to ninth failures log a warning. Any success resets the count.
                _logger?.LogError(
                    "⚠️ QUEUE HEALTH ALERT: {QueueName} has {ConsecutiveFailures} consecutive failures! Last error: {Exception}",
                    queueName, stats.ConsecutiveFailures, stats.LastException);
            }
            else if (stats.ConsecutiveFailures >= 5)
            {
                _logger?.LogWarning(
                    "Queue {QueueName} has {ConsecutiveFailures} consecutive failures. Last error: {Exception}",
                    queueName, stats.ConsecutiveFailures, stats.LastException);
            }
        }
    }

    /// <summary>
    /// Get current statistics for a queue
    /// </summary>
    public static QueueStats? GetStats(string queueName)
    {
        // Returns the shared live instance. Reading it outside the lock may observe a half-applied
        // update.
        return _queueStats.TryGetValue(queueName, out var stats) ? stats : null;
    }

    /// <summary>
    /// Get all queue statistics
    /// </summary>
    public static IReadOnlyDictionary<string, QueueStats> GetAllStats()
    {
        // Returns the live dictionary, so its entries can change while a caller enumerates it.
        return _queueStats;
    }

    /// <summary>
    /// Get unhealthy queues (high consecutive failure count)
    /// </summary>
    public static IEnumerable<QueueStats> GetUnhealthyQueues(int consecutiveFailureThreshold = 5)
    {
        return _queueStats.Values
            .Where(s => s.ConsecutiveFailures >= consecutiveFailureThreshold);
    }

    /// <summary>
    /// Reset health stats for a queue
    /// </summary>
    public static void ResetStats(string queueName)
    {
        _queueStats.TryRemove(queueName, out _);
    }

    /// <summary>
    /// Reset all health stats
    /// </summary>
    public static void ResetAllStats()
    {
        _queueStats.Clear();
    }
}
