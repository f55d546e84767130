/*
 * Configures Wolverine for RestoreMD over RabbitMQ on both sides. On the consumer side, each call
 * picks one endpoint by round-robin over a process-wide counter and connects to it with TLS and
 * automatic recovery. It declares a durable quorum listener for each of the thirteen RestoreMD
 * queues, then adds Newtonsoft serialization and retry-then-error-queue policies. On the publisher
 * side, connection and storage setup are delegated to the shared utilities, and each RestoreMD
 * message type is routed to its own queue with the same quorum declaration, buffered in memory.
 */
using System.Reflection;
using JasperFx;
using JasperFx.Core;
using Microsoft.Extensions.Logging;
using RestoreMD.Messages;
using TelteFen.RabbitMQ.Utilities.Wolverine;
using Wolverine;
using Wolverine.ErrorHandling;
using Wolverine.Newtonsoft;
using Wolverine.RabbitMQ;

namespace TelteFen.RabbitMQ.RestoreMD.Contracts;

public static class WolverineRabbitMQExtensions
{
    /// <summary>
    /// Shared by every call in the process, so successive consumer configurations step through the
    /// endpoint list. Reads and increments happen together under _rotationLock.
    /// </summary>
    private static int _endpointRotationIndex = 0;
    private static readonly object _rotationLock = new();

    public static WolverineOptions ConfigureRestoreMDConsumer(
        this WolverineOptions opts,
        List<string> rabbitEndpoints,
        string userName,
        string password,
        Action<string, object[]>? logger = null,
        Assembly? messageTypeAssembly = null,
        RestoreMDConsumerOptions? consumerOptions = null)
    {
        consumerOptions ??= new RestoreMDConsumerOptions();
        // Null and empty lists both fall back to the same two defaults that
        // AddRestoreMDRabbitMQServices uses.
        rabbitEndpoints ??= new List<string> { "rabbitmq1.broker.example:443", "rabbitmq2.broker.example:443" };

        if (rabbitEndpoints.Count == 0)
            rabbitEndpoints = new List<string> { "rabbitmq1.broker.example:443", "rabbitmq2.broker.example:443" };

        string selectedEndpoint;
        lock (_rotationLock)
        {
            // Round-robin example: with two endpoints, successive calls see counter values 0, 1
            // and 2 and pick entries 0, 1 and 0.
            selectedEndpoint = rabbitEndpoints[_endpointRotationIndex % rabbitEndpoints.Count];
            _endpointRotationIndex++;
        }

        var endpointParts = selectedEndpoint.Split(':');
        var hostname = endpointParts[0];
        // "host:5671" gives port 5671, while "host" or "host:abc" falls back to 443.
        int port = endpointParts.Length > 1 && int.TryParse(endpointParts[1], out var p) ? p : 443;

        if (logger != null)
            logger("Connecting to RabbitMQ load balancer: {Host}:{Port}", [hostname, port]);

        opts.UseRuntimeCompilation();

        // Sends a heartbeat every 60 s. After a dropped connection the client retries every 10 s
        // and redeclares its topology, and a connection attempt times out after 30 s. TLS is
        // always on, with the server name set to the chosen hostname so certificate checks match
        // that endpoint.
        opts.UseRabbitMq(rabbit =>
        {
            rabbit.HostName = hostname;
            rabbit.Port = port;
            rabbit.UserName = userName;
            rabbit.Password = password;
            rabbit.RequestedHeartbeat = TimeSpan.FromSeconds(60);
            rabbit.AutomaticRecoveryEnabled = true;
            rabbit.NetworkRecoveryInterval = TimeSpan.FromSeconds(10);
            rabbit.TopologyRecoveryEnabled = true;
            rabbit.RequestedConnectionTimeout = TimeSpan.FromSeconds(30);
            rabbit.Ssl.Enabled = true;
            rabbit.Ssl.ServerName = hostname;
        }).AutoProvision().EnableWolverineControlQueues();

        ConfigureQueueListeners(opts, consumerOptions, logger);

        if (messageTypeAssembly != null)
            opts.Discovery.IncludeAssembly(messageTypeAssembly);

        opts.UseNewtonsoftForSerialization();
        ConfigureErrorHandlingPolicies(opts);

        return opts;
    }

    /// <summary>
    /// Registers only the listeners and message discovery. Unlike ConfigureRestoreMDConsumer, it
    /// sets up no connection, serialization or error policies.
    /// </summary>
    public static WolverineOptions AddRestoreMDQueueListeners(
        this WolverineOptions opts,
        RestoreMDConsumerOptions? consumerOptions = null,
        Action<string, object[]>? logger = null,
        Assembly? messageTypeAssembly = null)
    {
        ConfigureQueueListeners(opts, consumerOptions ?? new RestoreMDConsumerOptions(), logger);
        if (messageTypeAssembly != null)
            opts.Discovery.IncludeAssembly(messageTypeAssembly);
        return opts;
    }

    private static void ConfigureErrorHandlingPolicies(WolverineOptions opts)
    {
        // A payload that cannot be deserialized goes straight to the error queue without retries.
        opts.Policies.OnException<Newtonsoft.Json.JsonSerializationException>().MoveToErrorQueue();
        // Five retries with cooldowns from 250 ms up to 15 s, then the message moves to the error
        // queue. InvalidOperationException below uses the same schedule.
        opts.Policies.OnException<Microsoft.Data.SqlClient.SqlException>().RetryWithCooldown(
            TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)).Then.MoveToErrorQueue();
        opts.Policies.OnException<InvalidOperationException>().RetryWithCooldown(
            TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)).Then.MoveToErrorQueue();
        // Any other exception gets longer cooldowns, from 1 s up to 1 minute, before the error
        // queue.
        opts.Policies.OnException<Exception>().RetryWithCooldown(
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1)).Then.MoveToErrorQueue();

        // Logs the start of every handled message at Debug level.
        opts.Policies.LogMessageStarting(LogLevel.Debug);
    }

    /// <summary>
    /// Covers the same thirteen queues as RestoreMDQueues.GetAllQueues, and every queue gets
    /// identical listener settings.
    /// </summary>
    private static void ConfigureQueueListeners(WolverineOptions opts, RestoreMDConsumerOptions options, Action<string, object[]>? logger)
    {
        ConfigureQueue(opts, RestoreMDQueues.ServiceStarted, options, logger);
        ConfigureQueue(opts, RestoreMDQueues.Heartbeat, options, logger);
        ConfigureQueue(opts, RestoreMDQueues.JobResult, options, logger);
        ConfigureQueue(opts, RestoreMDQueues.DownloadStarted, options, logger);
        ConfigureQueue(opts, RestoreMDQueues.DownloadProgress, options, logger);
        ConfigureQueue(opts, RestoreMDQueues.DownloadCompleted, options, logger);
        ConfigureQueue(opts, RestoreMDQueues.DownloadFailed, options, logger);
        ConfigureQueue(opts, RestoreMDQueues.RestoreSessionStarted, options, logger);
        ConfigureQueue(opts, RestoreMDQueues.RestoreSessionCompleted, options, logger);
        ConfigureQueue(opts, RestoreMDQueues.RestoreFile, options, logger);
        ConfigureQueue(opts, RestoreMDQueues.RestoreProgress, options, logger);
        ConfigureQueue(opts, RestoreMDQueues.Pruned, options, logger);
        ConfigureQueue(opts, RestoreMDQueues.Exception, options, logger);
    }

    private static void ConfigureQueue(WolverineOptions opts, string queueName, RestoreMDConsumerOptions options, Action<string, object[]>? logger)
    {
        // The ushort cast below wraps values above 65535; for example, 65536 becomes 0.
        opts.ListenToRabbitQueue(queueName, q =>
        {
            q.IsDurable = true;
            q.AutoDelete = false;
            q.IsExclusive = false;
            // Quorum queues must be durable and non-exclusive, which the three flags above ensure.
            // The publisher declares the same arguments, because RabbitMQ rejects a redeclaration
            // of an existing queue with a different type.
            q.Arguments["x-queue-type"] = "quorum";
        })
        .MaximumParallelMessages(options.MaxParallelMessages)
        .ListenerCount(options.ListenerCount)
        .PreFetchCount((ushort)options.PreFetchCount);

        if (logger != null)
            logger("Configured RabbitMQ listener for queue: {QueueName}", [queueName]);
    }

    /// <summary>
    /// Runs the shared publisher setup from the utilities first, then layers the RestoreMD routes
    /// on top.
    /// </summary>
    public static WolverineOptions ConfigureRestoreMDPublisherFull(
        this WolverineOptions opts,
        List<RabbitMqEndpoint> endpoints,
        string? sqliteDbPath,
        System.Reflection.Assembly? includeAssembly = null)
    {
        opts.UseRuntimeCompilation();
        opts.ConfigureWolverinePublisher(endpoints, sqliteDbPath, includeAssembly);
        opts.ConfigureRestoreMDPublisher();

        return opts;
    }

    /// <summary>
    /// Routes each message type to exactly one queue; a type not listed here gets no RestoreMD
    /// route from this method.
    /// </summary>
    public static WolverineOptions ConfigureRestoreMDPublisher(this WolverineOptions opts)
    {
        PublishToQueue<RestoreMDServiceStartedMessage>(opts, RestoreMDQueues.ServiceStarted);
        PublishToQueue<RestoreMDHeartbeatMessage>(opts, RestoreMDQueues.Heartbeat);
        PublishToQueue<RestoreMDJobResultMessage>(opts, RestoreMDQueues.JobResult);
        PublishToQueue<RestoreMDDownloadStartedMessage>(opts, RestoreMDQueues.DownloadStarted);
        PublishToQueue<RestoreMDDownloadProgressMessage>(opts, RestoreMDQueues.DownloadProgress);
        PublishToQueue<RestoreMDDownloadCompletedMessage>(opts, RestoreMDQueues.DownloadCompleted);
        PublishToQueue<RestoreMDDownloadFailedMessage>(opts, RestoreMDQueues.DownloadFailed);
        PublishToQueue<RestoreMDRestoreSessionStartedMessage>(opts, RestoreMDQueues.RestoreSessionStarted);
        PublishToQueue<RestoreMDRestoreSessionCompletedMessage>(opts, RestoreMDQueues.RestoreSessionCompleted);
        PublishToQueue<RestoreMDRestoreFileMessage>(opts, RestoreMDQueues.RestoreFile);
        PublishToQueue<RestoreMDRestoreProgressMessage>(opts, RestoreMDQueues.RestoreProgress);
        PublishToQueue<RestoreMDPrunedMessage>(opts, RestoreMDQueues.Pruned);
        PublishToQueue<RestoreMDExceptionMessage>(opts, RestoreMDQueues.Exception);

        opts.UseNewtonsoftForSerialization();

        return opts;
    }

    private static void PublishToQueue<T>(WolverineOptions opts, string queueName)
    {
        // BufferedInMemory sends from an in-memory buffer rather than a persisted outbox, so
        // messages still buffered when the process stops are not sent.
        opts.PublishMessage<T>()
            .ToRabbitQueue(queueName, q =>
            {
                q.IsDurable = true;
                // Uses the same durable, non-exclusive quorum declaration as the listeners, so the
                // queue is declared the same way whichever side creates it first.
                q.AutoDelete = q.IsExclusive = false;
                q.Arguments["x-queue-type"] = "quorum";
            })
            .BufferedInMemory();
    }
}
