using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using System.Text.Json;

namespace TelteFen.RabbitMQ.Utilities.DLQ;

/// <summary>
/// Configuration for DLQ reprocessing
/// </summary>
public class DLQReprocessingOptions
{
    /// <summary>
    /// RabbitMQ host name
    /// </summary>
    public string HostName { get; set; } = "localhost";

    /// <summary>
    /// RabbitMQ port
    /// </summary>
    public int Port { get; set; } = 5672;

    /// <summary>
    /// RabbitMQ username for authentication
    /// </summary>
    public string UserName { get; set; } = "guest";

    /// <summary>
    /// RabbitMQ password for authentication
    /// </summary>
    public string Password { get; set; } = "guest";

    /// <summary>
    /// Whether to use SSL/TLS for RabbitMQ connection
    /// </summary>
    public bool UseSsl { get; set; }

    /// <summary>
    /// SSL server name for certificate validation (if using SSL)
    /// </summary>
    public string? SslServerName { get; set; }

    /// <summary>
    /// List of queue names to process for DLQ reprocessing
    /// </summary>
    public List<string>? QueueNames { get; set; }

    /// <summary>
    /// Maximum number of delivery attempts before giving up
    /// </summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>
    /// Delay between processing messages in milliseconds
    /// </summary>
    public int ProcessingDelayMs { get; set; } = 10;
}

/// <summary>
/// DLQ processing statistics
/// </summary>
public class DLQProcessingStats
{
    /// <summary>
    /// Queue name for this stats entry
    /// </summary>
    public string QueueName { get; set; } = string.Empty;

    /// <summary>
    /// Number of messages successfully processed
    /// </summary>
    public int Processed { get; set; }

    /// <summary>
    /// Number of messages requeued for retry
    /// </summary>
    public int Requeued { get; set; }

    /// <summary>
    /// Number of messages deleted (max retries exceeded or permanent failure)
    /// </summary>
    public int Deleted { get; set; }

    /// <summary>
    /// Number of messages skipped
    /// </summary>
    public int Skipped { get; set; }

    /// <summary>
    /// Formats only the four counters and leaves out QueueName, so the text reads the same for the
    /// global entry and for any per-queue entry; a caller that logs per queue must add the name
    /// itself. For example, Processed 5, Requeued 2, Deleted 1 and Skipped 0 give "Processed: 5,
    /// Requeued: 2, Deleted: 1, Skipped: 0".
    /// </summary>
    public override string ToString() =>
        $"Processed: {Processed}, Requeued: {Requeued}, Deleted: {Deleted}, Skipped: {Skipped}";
}

/// <summary>
/// Summary of DLQ processing stats across all queues
/// </summary>
public class DLQProcessingSummary
{
    /// <summary>
    /// Global DLQ stats
    /// </summary>
    public DLQProcessingStats GlobalDLQStats { get; set; } = new();

    /// <summary>
    /// Per-queue DLQ stats
    /// </summary>
    public Dictionary<string, DLQProcessingStats> QueueDLQStats { get; set; } = new();

    /// <summary>
    /// Total processed across all DLQs
    /// </summary>
    public int TotalProcessed => GlobalDLQStats.Processed +
                                 QueueDLQStats.Values.Sum(s => s.Processed);

    /// <summary>
    /// Total requeued across all DLQs
    /// </summary>
    public int TotalRequeued => GlobalDLQStats.Requeued +
                                QueueDLQStats.Values.Sum(s => s.Requeued);

    /// <summary>
    /// Total deleted across all DLQs
    /// </summary>
    public int TotalDeleted => GlobalDLQStats.Deleted +
                               QueueDLQStats.Values.Sum(s => s.Deleted);

    /// <summary>
    /// Total skipped across all DLQs
    /// </summary>
    public int TotalSkipped => GlobalDLQStats.Skipped +
                               QueueDLQStats.Values.Sum(s => s.Skipped);
}

/// <summary>
/// Information about a DLQ
/// </summary>
public class DLQInfo
{
    /// <summary>
    /// DLQ queue name
    /// </summary>
    public string QueueName { get; set; } = string.Empty;

    /// <summary>
    /// Original queue name this DLQ serves
    /// </summary>
    public string? OriginalQueueName { get; set; }

    /// <summary>
    /// Number of messages in the DLQ
    /// </summary>
    public uint MessageCount { get; set; }

    /// <summary>
    /// Number of consumers
    /// </summary>
    public uint ConsumerCount { get; set; }
}
