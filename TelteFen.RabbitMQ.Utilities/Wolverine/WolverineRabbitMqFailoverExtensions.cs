using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using System.Net.Sockets;
using Wolverine;
using Wolverine.ErrorHandling;
using Wolverine.RabbitMQ;
using Wolverine.Sqlite;
using TelteFen.RabbitMQ.Utilities.Connection;

namespace TelteFen.RabbitMQ.Utilities.Wolverine;

public static class WolverineRabbitMqFailoverExtensions
{
    /// <summary>
    /// Configures Wolverine to use RabbitMQ with multi-endpoint failover support.
    /// Returns the RabbitMQ transport configuration for further setup.
    /// </summary>
    public static dynamic UseRabbitMqWithFailover(
        this WolverineOptions opts,
        List<RabbitMqEndpoint> endpoints,
        Action<ConnectionFactory>? configure = null)
    {
        // An empty list is rejected before UseRabbitMq runs, so no transport is configured.
        ArgumentNullException.ThrowIfNull(endpoints);
        if (endpoints.Count == 0)
        {
            throw new ArgumentException("At least one endpoint must be provided", nameof(endpoints));
        }

        // Configure RabbitMQ with multi-endpoint resolver
        return opts.UseRabbitMq(rabbit =>
        {
            // Use first endpoint credentials
            var first = endpoints[0];
            // Credentials come only from the first endpoint. The other endpoints' UserName and
            // Password are ignored, so every host must accept these.
            rabbit.UserName = first.UserName;
            rabbit.Password = first.Password;
            
            // Capture configured endpoints for the resolver factory
            var configuredEndpoints = endpoints.Select(e => (e.Host, e.Port)).ToList();
            
            // Install TLS-aware endpoint resolver to override RabbitMQ client 7.2.0's default AmqpUriSslProtocols behavior
            rabbit.EndpointResolverFactory = _ => new TlsAwareEndpointResolver(configuredEndpoints);
            
            // Enable automatic recovery - critical for reconnection
            rabbit.AutomaticRecoveryEnabled = true;
            // After a reconnect, the client redeclares the exchanges, queues and bindings it
            // declared before.
            rabbit.TopologyRecoveryEnabled = true;
            // The client waits 5 s between reconnection attempts.
            rabbit.NetworkRecoveryInterval = TimeSpan.FromSeconds(5);
            
            // Set appropriate timeouts
            rabbit.RequestedHeartbeat = TimeSpan.FromSeconds(15);
            rabbit.RequestedConnectionTimeout = TimeSpan.FromSeconds(30);
            // Limits how many channels one connection can open.
            rabbit.RequestedChannelMax = 2047;
            // Replies to protocol operations time out after 60 s, and the connection handshake
            // after 30 s. All these defaults are set before the caller's callback, so it can
            // override any of them.
            rabbit.ContinuationTimeout = TimeSpan.FromSeconds(60);
            rabbit.HandshakeContinuationTimeout = TimeSpan.FromSeconds(30);
            
            // Apply custom configuration
            configure?.Invoke(rabbit);
            
            var logger = NullLoggerFactory.Instance.CreateLogger("TelteFen.RabbitMQ.Utilities");
            logger.LogInformation(
                "Configured RabbitMQ with {EndpointCount} endpoints for failover: {Endpoints}",
                endpoints.Count,
                string.Join(", ", endpoints.Select(e => $"{e.Host}:{e.Port}")));
        });
    }

    /// <summary>
    /// Configures the publisher's RabbitMQ connection with failover support
    /// and enables auto-provisioning of the broker objects.
    /// </summary>
    public static WolverineOptions ConfigureRabbitMqPublisherConnection(
        this WolverineOptions opts,
        List<RabbitMqEndpoint> endpoints,
        Action<ConnectionFactory>? configure = null)
    {
        // Enable auto-provision: Wolverine declares the queues at startup
        opts.UseRabbitMqWithFailover(endpoints, configure).AutoProvision();

        return opts;
    }

    /// <summary>
    /// Complete Wolverine configuration for publisher clients:
    /// - Durable message persistence surviving restarts (when a SQLite path is given)
    /// - Durability agent settings
    /// - RabbitMQ failover connection
    /// - Retry policies for transient failures
    /// </summary>
    public static WolverineOptions ConfigureWolverinePublisher(
        this WolverineOptions opts,
        List<RabbitMqEndpoint> endpoints,
        string? sqliteDbPath,
        System.Reflection.Assembly? includeAssembly = null)
    {
        // 1. Configure persistent message storage (survives restarts)
        if (sqliteDbPath != null)
        {
            // Without a path, no SQLite message store is configured here.
            opts.PersistMessagesWithSqlite($"Data Source={sqliteDbPath};");
        }

        // 2. Configure durability agent to continuously check queue health
        //    This ensures persisted messages are retried when queues are unsuspended
        opts.Durability.ScheduledJobPollingTime = TimeSpan.FromMinutes(5);
        // Handled messages are kept for 20 minutes before removal.
        opts.Durability.KeepAfterMessageHandling = TimeSpan.FromMinutes(20);
        // Recovery of persisted messages works through at most 500 at a time.
        opts.Durability.RecoveryBatchSize = 500;

        // 3. Configure RabbitMQ with failover support
        opts.ConfigureRabbitMqPublisherConnection(endpoints);

        // 4. Optimized retry policies for outbox failures - very fast recovery for transient failures
        //    Total retry window: 50ms → 100ms → 500ms → 1s → 2s → 5s → 10s → 30s → 1m = ~108.65 seconds
        opts.Policies.OnException<InvalidOperationException>()
            .RetryWithCooldown(
                TimeSpan.FromMilliseconds(50),
                TimeSpan.FromMilliseconds(100),
                TimeSpan.FromMilliseconds(500),
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromMinutes(1))
            .Then.Requeue(3);

        // 5. Network error retry with full backoff progression
        opts.Policies.OnException<SocketException>()
            .RetryWithCooldown(
                TimeSpan.FromMilliseconds(100),
                TimeSpan.FromMilliseconds(500),
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(15),
                TimeSpan.FromSeconds(30))
            .Then.Requeue(3);

        // 6. Broker unavailability - retries for connection issues
        opts.Policies.OnException<BrokerUnreachableException>()
            .RetryWithCooldown(
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromMinutes(1))
            .Then.Requeue(5);   // Apply standard requeue policy after exhausting retries

        // 7. Discover and register all message handlers from the given assembly if provided
        if (includeAssembly != null)
        {
            // With no assembly, nothing is added to handler discovery here.
            opts.Discovery.IncludeAssembly(includeAssembly);
        }

        return opts;
    }
}

/// <summary>
/// Represents a RabbitMQ endpoint with host, port, and credentials.
/// </summary>
public record RabbitMqEndpoint(string Host, int Port, string UserName, string Password);
