using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using TelteFen.RabbitMQ.Utilities.Connection;

namespace TelteFen.RabbitMQ.Utilities.Health;

/// <summary>
/// Health check for RabbitMQ connection status
/// </summary>
public class RabbitMQHealthCheck : IHealthCheck
{
    /// <summary>
    /// These fields are static, so every instance of this check shares them. The "restored" and
    /// "lost" log lines fire only when the result differs from the previous check, whichever
    /// instance ran it.
    /// </summary>
    private static DateTime? _lastConnectionCheck;
    private static HealthStatus _lastHealthStatus = HealthStatus.Healthy;
    private static string _lastErrorMessage = string.Empty;
    private readonly ILogger<RabbitMQHealthCheck> _logger;
    private readonly RabbitMQHealthCheckOptions _options;

    public RabbitMQHealthCheck(IOptions<RabbitMQHealthCheckOptions> options,
        ILogger<RabbitMQHealthCheck> logger)
    {
        // The options value is read once here, so this instance keeps using the endpoints and
        // credentials it had at construction.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Check RabbitMQ health with support for multiple endpoints (for cluster setup)
    /// </summary>
    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // The outer catch handles failures outside the per-endpoint loop, such as a null Endpoints
        // list. It reports those as Unhealthy rather than throwing.
        try
        {
            // Keeps only the most recent endpoint's exception; earlier ones reach only the debug
            // log. If Endpoints is empty it stays null, and the result falls back to "All
            // endpoints failed".
            Exception? lastException = null;

            // Try each endpoint until one succeeds (useful for RabbitMQ clusters)
            foreach (var endpoint in _options.Endpoints)
            {
                try
                {
                    var (hostName, port) = ParseEndpoint(endpoint);

                    // Create test connection
                    var factory = new ConnectionFactory
                    {
                        HostName = hostName,
                        Port = port,
                        UserName = _options.UserName,
                        Password = _options.Password,
                        RequestedHeartbeat = TimeSpan.FromSeconds(60),
                        AutomaticRecoveryEnabled = true,
                        NetworkRecoveryInterval = TimeSpan.FromSeconds(10),
                        RequestedConnectionTimeout = TimeSpan.FromSeconds(10)
                    };

                    // Apply TLS configuration for TLS endpoints
                    var amqpEndpoints = _options.UseSsl
                        ? [new AmqpTcpEndpoint(hostName, port, new SslOption(_options.SslServerName ?? hostName, enabled: true))]
                        : RabbitMqTls.Resolve([(hostName, port)]);

                    // Opening a channel as well as the connection proves the broker accepts AMQP
                    // work, not just the handshake. Both are disposed when this iteration ends,
                    // including on the early return, so every check opens a fresh connection.
                    using var connection = await factory.CreateConnectionAsync(amqpEndpoints, cancellationToken);
                    using var channel = await connection.CreateChannelAsync();

                    // Connection successful
                    if (_lastHealthStatus != HealthStatus.Healthy)
                        _logger.LogWarning(
                            "✅ RabbitMQ connection restored to {Endpoint}",
                            endpoint);

                    // Set before the result is built so that "last_check" reports this check's
                    // time.
                    _lastConnectionCheck = DateTime.UtcNow;
                    _lastHealthStatus = HealthStatus.Healthy;
                    _lastErrorMessage = string.Empty;

                    return HealthCheckResult.Healthy(
                        $"RabbitMQ connection is healthy (endpoint: {endpoint})",
                        new Dictionary<string, object>
                        {
                            { "last_check", _lastConnectionCheck },
                            { "connection_state", "Connected" },
                            { "endpoint", endpoint }
                        });
                }
                catch (Exception ex)
                {
                    // Any failure here, including a cancelled token, moves the loop on to the next
                    // endpoint instead of ending the check.
                    lastException = ex;
                    _logger.LogDebug(
                        "Failed to connect to {Endpoint}: {Error}",
                        endpoint,
                        ex.Message);
                    // Continue to next endpoint
                }
            }

            // All endpoints failed - but this could be transient during startup!
            if (_lastHealthStatus != HealthStatus.Unhealthy) _logger.LogError("⚠️ RabbitMQ connection lost - all endpoints failed");

            // Reached only when no endpoint returned. Setting Unhealthy here means the "lost"
            // error is logged once per outage, not on every check.
            _lastConnectionCheck = DateTime.UtcNow;
            _lastHealthStatus = HealthStatus.Unhealthy;
            _lastErrorMessage = lastException?.Message ?? "All endpoints failed";

            return HealthCheckResult.Unhealthy(
                "RabbitMQ connection failed - all endpoints unreachable",
                lastException,
                new Dictionary<string, object>
                {
                    { "last_check", _lastConnectionCheck },
                    { "connection_state", "Disconnected" },
                    { "last_error", _lastErrorMessage },
                    { "endpoints", string.Join(", ", _options.Endpoints) }
                });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RabbitMQ health check failed with unexpected error");

            _lastConnectionCheck = DateTime.UtcNow;
            _lastHealthStatus = HealthStatus.Unhealthy;
            _lastErrorMessage = ex.Message;

            return HealthCheckResult.Unhealthy(
                "RabbitMQ health check failed",
                ex,
                new Dictionary<string, object>
                {
                    { "last_check", _lastConnectionCheck },
                    { "error", ex.Message }
                });
        }
    }

    /// <summary>
    /// Parse endpoint string into hostname and port
    /// Example: "localhost:5672" → ("localhost", 5672)
    /// </summary>
    private static (string hostName, int port) ParseEndpoint(string endpoint)
    {
        // "rabbit1:5671" gives ("rabbit1", 5671). "rabbit1" or "rabbit1:abc" gives port 5672. In
        // "a:1:2" only the "1" is read as the port.
        var parts = endpoint.Split(':');
        var hostName = parts[0];
        var port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 5672;
        return (hostName, port);
    }
}

/// <summary>
/// Options for RabbitMQ health check
/// </summary>
public class RabbitMQHealthCheckOptions
{
    /// <summary>
    /// RabbitMQ endpoints to check in order (for cluster failover)
    /// Format: "host:port"
    /// If first endpoint is unreachable, checks subsequent endpoints
    /// For TLS endpoints (port 5671), TLS is automatically configured via RabbitMqTls.Resolve
    /// </summary>
    public List<string> Endpoints { get; set; } = ["localhost:5672"];

    public string UserName { get; set; } = "guest";
    public string Password { get; set; } = "guest";

    /// <summary>Connect every endpoint with TLS, as the consumer does, instead of through RabbitMqTls.Resolve.</summary>
    public bool UseSsl { get; set; }
    /// <summary>The TLS server name; the endpoint's host when not set.</summary>
    public string? SslServerName { get; set; }
}
