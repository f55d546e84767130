using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text;

namespace TelteFen.RabbitMQ.Utilities.DLQ;

/// <summary>
/// Service for reprocessing dead letter queue messages
/// </summary>
public class DLQReprocessingService : IDisposable
{
    /// <summary>
    /// Written on every requeue and read back on the next pass. Once it reaches MaxRetries, the
    /// message is acked and dropped instead.
    /// </summary>
    private const string RetryCountHeaderKey = "x-retry-count";
    /// <summary>
    /// The last header tried when finding where a global DLQ message came from.
    /// </summary>
    private const string WolverineSourceQueueHeader = "wolverine-source-queue";
    /// <summary>
    /// Processed before the per-queue _error queues.
    /// </summary>
    private const string GlobalDLQName = "wolverine-dead-letter-queue";
    private readonly ILogger<DLQReprocessingService> _logger;
    private readonly DLQReprocessingOptions _options;
    /// <summary>
    /// Built once from the options at construction, so later option changes do not reach it.
    /// </summary>
    private readonly ConnectionFactory _factory;
    private IConnection? _connection;
    /// <summary>
    /// Calls on one instance must not overlap, because they share this channel and may replace it.
    /// </summary>
    private IChannel? _channel;

    public DLQReprocessingService(
        IOptions<DLQReprocessingOptions> options,
        ILogger<DLQReprocessingService> logger)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        
        _factory = new ConnectionFactory
        {
            HostName = _options.HostName,
            Port = _options.Port,
            UserName = _options.UserName,
            Password = _options.Password,
            RequestedHeartbeat = TimeSpan.FromSeconds(60),
            Ssl = new SslOption
            {
                Enabled = _options.UseSsl,
                ServerName = _options.SslServerName
            }
        };
    }

    private async Task EnsureChannelIsOpenAsync()
    {
        // When the connection is still open, only the channel is replaced.
        if (_channel == null || !_channel.IsOpen)
        {
            _logger.LogWarning("RabbitMQ channel is closed, recreating connection and channel");
            
            // Dispose old channel and connection
            if (_channel != null)
            {
                try { _channel.Dispose(); } catch { /* Ignore disposal errors */ }
            }
            
            if (_connection == null || !_connection.IsOpen)
            {
                if (_connection != null)
                {
                    try { _connection.Dispose(); } catch { /* Ignore disposal errors */ }
                }
                _connection = await _factory.CreateConnectionAsync();
            }
            
            // Confirms with tracking: a requeue the broker returns as unroutable throws instead of being lost
            _channel = await _connection.CreateChannelAsync(new CreateChannelOptions(publisherConfirmationsEnabled: true, publisherConfirmationTrackingEnabled: true));
        }
    }

    /// <summary>
    /// Processes messages from all registered DLQs
    /// </summary>
    /// <param name="queueNames">Optional list of queue names to process DLQs for. If null, processes all DLQs</param>
    /// <returns>Summary of processing results</returns>
    public async Task<DLQProcessingSummary> ProcessAllDLQsAsync(IEnumerable<string>? queueNames = null)
    {
        _logger.LogInformation("Starting DLQ reprocessing");

        // This is outside any try, so an unreachable broker throws to the caller here instead of
        // being logged.
        await EnsureChannelIsOpenAsync();

        var summary = new DLQProcessingSummary();

        // First, process the global Wolverine DLQ (no queue suffix)
        _logger.LogInformation("Processing global Wolverine DLQ: {GlobalDLQ}", GlobalDLQName);
        var globalDlqResult = await ProcessGlobalDLQAsync();
        summary.GlobalDLQStats = globalDlqResult;

        if (queueNames != null)
        {
            // Process queue-specific _error DLQs
            foreach (var queueName in queueNames)
            {
                var dlqName = GetDLQName(queueName);
                var result = await ProcessDLQAsync(dlqName, queueName);
                summary.QueueDLQStats[queueName] = result;
            }
        }

        _logger.LogInformation("DLQ reprocessing completed. Total Processed: {Processed}, Requeued: {Requeued}, Deleted: {Deleted}, Skipped: {Skipped}", 
            summary.TotalProcessed, summary.TotalRequeued, summary.TotalDeleted, summary.TotalSkipped);

        return summary;
    }

    /// <summary>
    /// Processes messages from a specific DLQ
    /// </summary>
    /// <param name="dlqName">Name of the dead letter queue</param>
    /// <param name="originalQueueName">Original queue name to requeue messages to</param>
    /// <returns>Processing statistics</returns>
    public async Task<DLQProcessingStats> ProcessDLQAsync(string dlqName, string originalQueueName)
    {
        var stats = new DLQProcessingStats { QueueName = dlqName };
        
        try
        {
            // Ensure channel is open
            await EnsureChannelIsOpenAsync();
            
            // Check if DLQ exists and get message count
            QueueDeclareOk dlqInfo;
            try
            {
                // A passive declare fails with 404 instead of creating the queue. The failure also
                // closes the channel, which the next EnsureChannelIsOpenAsync reopens.
                dlqInfo = await _channel!.QueueDeclarePassiveAsync(dlqName);
            }
            catch (OperationInterruptedException ex) when (ex.Message.Contains("404"))
            {
                _logger.LogDebug("DLQ {DLQName} does not exist", dlqName);
                return stats;
            }

            // This count is a snapshot: at most this many messages are taken, so messages
            // dead-lettered during the pass wait for the next run.
            var messageCount = dlqInfo.MessageCount;
            if (messageCount == 0)
            {
                _logger.LogDebug("DLQ {DLQName} is empty, skipping", dlqName);
                return stats;
            }

            _logger.LogInformation("Processing DLQ: {DLQName} for queue {OriginalQueue} with {MessageCount} messages", 
                dlqName, originalQueueName, messageCount);

            // Process messages one at a time; those left in the DLQ are nacked after the pass, so they are not fetched again in it
            var leftInDlq = new List<ulong>();
            for (int i = 0; i < messageCount; i++)
            {
                var result = await _channel.BasicGetAsync(dlqName, autoAck: false);
                // Null means the queue emptied before the count was reached.
                if (result == null) break;

                stats.Processed++;

                try
                {
                    // Check retry count from headers
                    var retryCount = GetRetryCount(result.BasicProperties);

                    // With MaxRetries 5, headers 0–4 are requeued as 1–5 and a message arriving
                    // with 5 is deleted.
                    if (retryCount >= _options.MaxRetries)
                    {
                        // Max retries exceeded, permanently delete the message
                        await _channel.BasicAckAsync(result.DeliveryTag, multiple: false);
                        stats.Deleted++;
                        _logger.LogWarning(
                            "Message deleted from DLQ {DLQName} after {RetryCount} retries. Message ID: {MessageId}",
                            dlqName, retryCount, result.BasicProperties?.MessageId ?? "N/A");
                    }
                    else
                    {
                        // Requeue the message to the original queue
                        await RequeueMessageAsync(originalQueueName, result, retryCount + 1);
                        // The ack comes only after the publish is confirmed. If publishing throws,
                        // the message stays unacked and is nacked back later. A failure between
                        // the two can duplicate the message but not lose it.
                        await _channel.BasicAckAsync(result.DeliveryTag, multiple: false);
                        stats.Requeued++;
                        _logger.LogInformation(
                            "Message requeued from DLQ {DLQName} to {OriginalQueue}. Retry count: {RetryCount}",
                            dlqName, originalQueueName, retryCount + 1);
                    }
                }
                catch (Exception ex)
                {
                    // If processing fails, NACK the message (after the pass) to put it back in the DLQ
                    leftInDlq.Add(result.DeliveryTag);
                    _logger.LogError(ex, "Error processing message from DLQ {DLQName}", dlqName);
                }

                // Small delay between messages to avoid overwhelming the system
                await Task.Delay(_options.ProcessingDelayMs);
            }

            // Until this point, these deliveries stay unacked and are not handed out again. If the
            // channel closes first, the broker returns them to the queue anyway.
            foreach (var deliveryTag in leftInDlq)
                await _channel.BasicNackAsync(deliveryTag, multiple: false, requeue: true);

            _logger.LogInformation("DLQ {DLQName} processing complete. Processed: {Processed}, Requeued: {Requeued}, Deleted: {Deleted}", 
                dlqName, stats.Processed, stats.Requeued, stats.Deleted);
        }
        catch (Exception ex)
        {
            // Errors end the pass without reaching the caller, and the stats show what was done up
            // to that point.
            _logger.LogError(ex, "Error processing DLQ {DLQName}", dlqName);
        }

        return stats;
    }

    /// <summary>
    /// Processes the global Wolverine DLQ
    /// </summary>
    /// <returns>Processing statistics</returns>
    private async Task<DLQProcessingStats> ProcessGlobalDLQAsync()
    {
        var stats = new DLQProcessingStats { QueueName = GlobalDLQName };

        try
        {
            await EnsureChannelIsOpenAsync();

            // Check if global DLQ exists and get message count
            QueueDeclareOk dlqInfo;
            try
            {
                dlqInfo = await _channel!.QueueDeclarePassiveAsync(GlobalDLQName);
            }
            catch (OperationInterruptedException ex) when (ex.Message.Contains("404"))
            {
                _logger.LogDebug("Global DLQ {GlobalDLQ} does not exist", GlobalDLQName);
                return stats;
            }

            var messageCount = dlqInfo.MessageCount;
            if (messageCount == 0)
            {
                _logger.LogDebug("Global DLQ {GlobalDLQ} is empty, skipping", GlobalDLQName);
                return stats;
            }

            _logger.LogInformation("Processing global DLQ: {GlobalDLQ} with {MessageCount} messages", 
                GlobalDLQName, messageCount);

            // Process messages one at a time; those left in the DLQ are nacked after the pass, so they are not fetched again in it
            var leftInDlq = new List<ulong>();
            for (int i = 0; i < messageCount; i++)
            {
                var result = await _channel.BasicGetAsync(GlobalDLQName, autoAck: false);
                if (result == null) break;

                stats.Processed++;

                try
                {
                    // Check retry count from headers
                    var retryCount = GetRetryCount(result.BasicProperties);

                    if (retryCount >= _options.MaxRetries)
                    {
                        // Max retries exceeded, permanently delete the message
                        await _channel.BasicAckAsync(result.DeliveryTag, multiple: false);
                        stats.Deleted++;
                        _logger.LogWarning(
                            "Message deleted from global DLQ after {RetryCount} retries. Message ID: {MessageId}",
                            retryCount, result.BasicProperties?.MessageId ?? "N/A");
                    }
                    else
                    {
                        // Try to get the original queue from the message headers
                        var originalQueue = GetOriginalQueueFromMessage(result.BasicProperties);
                        
                        // Without a known source queue the message cannot be routed back.
                        if (!string.IsNullOrEmpty(originalQueue))
                        {
                            // Requeue to the original queue
                            await RequeueMessageAsync(originalQueue, result, retryCount + 1);
                            await _channel.BasicAckAsync(result.DeliveryTag, multiple: false);
                            stats.Requeued++;
                            _logger.LogInformation(
                                "Message requeued from global DLQ to {OriginalQueue}. Retry count: {RetryCount}",
                                originalQueue, retryCount + 1);
                        }
                        else
                        {
                            // Leave the message in the DLQ for manual intervention
                            var msgId = result.BasicProperties?.MessageId ?? $"delivery-{result.DeliveryTag}";

                            // Log all headers for this message to aid investigation
                            LogMessageHeaders(result.BasicProperties, msgId);

                            // Nacked back after the pass with its retry header unchanged, so it is
                            // skipped again on every run until someone handles it.
                            leftInDlq.Add(result.DeliveryTag);
                            stats.Skipped++;
                            _logger.LogWarning(
                                "Message left in global DLQ - unable to determine original queue from headers. Message ID: {MessageId}",
                                result.BasicProperties?.MessageId ?? "N/A");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If processing fails, NACK the message (after the pass) to put it back in the DLQ
                    leftInDlq.Add(result.DeliveryTag);
                    _logger.LogError(ex, "Error processing message from global DLQ");
                }

                // Small delay between messages to avoid overwhelming the system
                await Task.Delay(_options.ProcessingDelayMs);
            }

            foreach (var deliveryTag in leftInDlq)
                await _channel.BasicNackAsync(deliveryTag, multiple: false, requeue: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing global DLQ {GlobalDLQ}", GlobalDLQName);
        }

        return stats;
    }

    /// <summary>
    /// Gets DLQ queues and their message counts
    /// </summary>
    /// <param name="queueNames">Optional list of queue names to get DLQ info for</param>
    /// <returns>Dictionary of DLQ names and their message counts</returns>
    public async Task<Dictionary<string, DLQInfo>> GetAllDLQStatsAsync(IEnumerable<string>? queueNames = null)
    {
        var stats = new Dictionary<string, DLQInfo>();

        // This is outside the try, so an unreachable broker throws to the caller.
        await EnsureChannelIsOpenAsync();

        // Get the global Wolverine DLQ
        try
        {
            var globalDlqInfo = await _channel!.QueueDeclarePassiveAsync(GlobalDLQName);
            stats[GlobalDLQName] = new DLQInfo
            {
                QueueName = GlobalDLQName,
                MessageCount = globalDlqInfo.MessageCount,
                ConsumerCount = globalDlqInfo.ConsumerCount
            };
        }
        catch (OperationInterruptedException ex) when (ex.Message.Contains("404"))
        {
            // Global DLQ doesn't exist, skip it
        }

        // Get queue-specific _error DLQs
        if (queueNames != null)
        {
            foreach (var queueName in queueNames)
            {
                var dlqName = GetDLQName(queueName);
                
                try
                {
                    // Reopens the channel if a 404 on the previous queue closed it.
                    await EnsureChannelIsOpenAsync();
                    var dlqInfo = await _channel!.QueueDeclarePassiveAsync(dlqName);
                    stats[dlqName] = new DLQInfo
                    {
                        QueueName = dlqName,
                        OriginalQueueName = queueName,
                        MessageCount = dlqInfo.MessageCount,
                        ConsumerCount = dlqInfo.ConsumerCount
                    };
                }
                catch (OperationInterruptedException ex) when (ex.Message.Contains("404"))
                {
                    // DLQ doesn't exist, skip it
                }
            }
        }

        return stats;
    }

    private async Task RequeueMessageAsync(string queueName, BasicGetResult message, int newRetryCount)
    {
        // Create properties with updated retry count
        var properties = new BasicProperties();
        // Copied into a new dictionary so the received message's headers are untouched. The new
        // count overwrites any earlier value.
        properties.Headers = new Dictionary<string, object?>(message.BasicProperties.Headers ?? new Dictionary<string, object?>());
        properties.Headers[RetryCountHeaderKey] = newRetryCount;
        
        // Copy essential properties
        if (message.BasicProperties.MessageId != null)
            properties.MessageId = message.BasicProperties.MessageId;
        if (message.BasicProperties.ContentType != null)
            properties.ContentType = message.BasicProperties.ContentType;
        if (message.BasicProperties.ContentEncoding != null)
            properties.ContentEncoding = message.BasicProperties.ContentEncoding;
        if (message.BasicProperties.Type != null)
            properties.Type = message.BasicProperties.Type;

        // Only the headers, MessageId, ContentType, ContentEncoding and Type carry over. The
        // default exchange routes by queue name. With mandatory set, a missing queue makes the
        // broker return the message.
        await _channel!.BasicPublishAsync(
            exchange: string.Empty,
            routingKey: queueName,
            mandatory: true,
            basicProperties: properties,
            body: message.Body);
    }

    private int GetRetryCount(IReadOnlyBasicProperties? properties)
    {
        if (properties?.Headers?.TryGetValue(RetryCountHeaderKey, out var retryObj) == true)
        {
            // A long is cut to int. A byte[] is read as four bytes in machine byte order, and
            // fewer than four bytes throws, which leaves the message in the DLQ. Any other type
            // counts as 0.
            return retryObj switch
            {
                int intValue => intValue,
                long longValue => (int)longValue,
                byte[] bytes => BitConverter.ToInt32(bytes, 0),
                _ => 0
            };
        }
        return 0;
    }

    /// <summary>
    /// Headers are tried in the order x-first-death-queue, x-last-death-queue,
    /// wolverine-source-queue, and the first non-blank value wins.
    /// </summary>
    private string? GetOriginalQueueFromMessage(IReadOnlyBasicProperties? properties)
    {
        if (properties?.Headers == null) return null;

        // Try x-first-death-queue first (this is set by RabbitMQ when dead-lettering through an exchange/DLX)
        if (properties.Headers.TryGetValue("x-first-death-queue", out var firstDeathQueue))
        {
            var queueValue = firstDeathQueue switch
            {
                string s => s,
                byte[] bytes => Encoding.UTF8.GetString(bytes),
                _ => null
            };
            if (!string.IsNullOrWhiteSpace(queueValue))
                return queueValue;
        }

        // Try x-last-death-queue (alternative RabbitMQ header)
        if (properties.Headers.TryGetValue("x-last-death-queue", out var lastDeathQueue))
        {
            var queueValue = lastDeathQueue switch
            {
                string s => s,
                byte[] bytes => Encoding.UTF8.GetString(bytes),
                _ => null
            };
            if (!string.IsNullOrWhiteSpace(queueValue))
                return queueValue;
        }

        // Try wolverine-source-queue header
        if (properties.Headers.TryGetValue(WolverineSourceQueueHeader, out var sourceQueue))
        {
            var queueValue = sourceQueue switch
            {
                string s => s,
                byte[] bytes => Encoding.UTF8.GetString(bytes),
                _ => null
            };
            if (!string.IsNullOrWhiteSpace(queueValue))
                return queueValue;
        }

        return null;
    }

    /// <summary>
    /// Logs all headers present on a DLQ message to aid in diagnosing requeue failures.
    /// </summary>
    private void LogMessageHeaders(IReadOnlyBasicProperties? properties, string messageId)
    {
        if (properties?.Headers == null || properties.Headers.Count == 0)
        {
            _logger.LogWarning("Global DLQ message {MessageId} has NO headers", messageId);
            return;
        }

        var headerDescriptions = properties.Headers.Select(kv =>
        {
            var val = kv.Value switch
            {
                byte[] bytes => Encoding.UTF8.GetString(bytes),
                string s => s,
                null => "(null)",
                _ => kv.Value.ToString()
            };
            return $"{kv.Key}={val}";
        });

        _logger.LogWarning(
            "Global DLQ message {MessageId} headers: {Headers}",
            messageId,
            string.Join(" | ", headerDescriptions));
    }

    /// <summary>
    /// A queue named "q" has the DLQ "q_error".
    /// </summary>
    private static string GetDLQName(string queueName) => $"{queueName}_error";

    /// <summary>
    /// Convenience method that processes DLQs for the configured queue names
    /// </summary>
    /// <returns>Summary of processing results</returns>
    public Task<DLQProcessingSummary> ProcessQueuesAsync() => ProcessAllDLQsAsync(_options.QueueNames);

    public void Dispose()
    {
        // The channel is disposed before the connection that owns it.
        _channel?.Dispose();
        _connection?.Dispose();
    }
}
