using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace TelteFen.RabbitMQ.Utilities.Health;

/// <summary>
/// Monitors RabbitMQ connection stability before allowing traffic
/// Used to ensure endpoints are fully ready before receiving load
/// </summary>
public class RabbitMqStabilizationMonitor
{
    private readonly ILogger<RabbitMqStabilizationMonitor>? _logger;
    /// <summary>
    /// One state per endpoint string, matched exactly, so "host:5672" and "HOST:5672" are tracked
    /// separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectionHealthState> _endpointHealth = new();
    private readonly TimeSpan _stabilizationPeriod;

    public RabbitMqStabilizationMonitor(
        TimeSpan stabilizationPeriod,
        ILogger<RabbitMqStabilizationMonitor>? logger = null)
    {
        // A zero or negative period makes any connected endpoint count as stable at once.
        _stabilizationPeriod = stabilizationPeriod;
        _logger = logger;
    }

    /// <summary>
    /// Record successful connection to RabbitMQ endpoint
    /// </summary>
    public void RecordConnectionEstablished(string endpoint)
    {
        // Every call restarts the stabilization clock and clears the failure count, so a reconnect
        // must wait the full period again.
        var health = _endpointHealth.GetOrAdd(endpoint, _ => new ConnectionHealthState());
        health.LastConnectedAt = DateTime.UtcNow;
        health.IsCurrentlyConnected = true;
        health.ConsecutiveFailures = 0;

        _logger?.LogInformation(
            "RabbitMQ connection established to {Endpoint}. Stabilization period: {StabilizationPeriod}s",
            endpoint,
            _stabilizationPeriod.TotalSeconds);
    }

    /// <summary>
    /// Record failed connection attempt
    /// </summary>
    public void RecordConnectionFailure(string endpoint)
    {
        var health = _endpointHealth.GetOrAdd(endpoint, _ => new ConnectionHealthState());
        lock (health)
        {
            health.IsCurrentlyConnected = false;
            // Reset only by RecordConnectionEstablished, so this counts failures since the last
            // successful connection.
            health.ConsecutiveFailures++;
            health.LastFailureAt = DateTime.UtcNow;
        }

        _logger?.LogWarning(
            "RabbitMQ connection failure to {Endpoint}. Consecutive failures: {FailureCount}",
            endpoint,
            health.ConsecutiveFailures);
    }

    /// <summary>
    /// Check if endpoint has passed stabilization period
    /// Returns true if healthy, false if still stabilizing
    /// </summary>
    public bool IsEndpointStable(string endpoint)
    {
        // An endpoint never recorded is never stable; a connection must be recorded first.
        if (!_endpointHealth.TryGetValue(endpoint, out var health))
            // No connection history - endpoint not stable
            return false;

        if (!health.IsCurrentlyConnected)
            // Not currently connected - endpoint not stable
            return false;

        // With a 30s period and a connection made 12s ago, 12 < 30 gives false; from 30s on it
        // returns true.
        var timeConnected = DateTime.UtcNow - health.LastConnectedAt;
        var isStable = timeConnected >= _stabilizationPeriod;

        if (!isStable)
            _logger?.LogDebug(
                "RabbitMQ endpoint {Endpoint} still stabilizing. Time connected: {TimeConnected}s / Required: {Required}s",
                endpoint,
                timeConnected.TotalSeconds,
                _stabilizationPeriod.TotalSeconds);
        else
            _logger?.LogDebug(
                "RabbitMQ endpoint {Endpoint} is stable and ready for traffic",
                endpoint);

        return isStable;
    }

    /// <summary>
    /// Get current health state for endpoint
    /// </summary>
    public ConnectionHealthState? GetHealthState(string endpoint)
    {
        _endpointHealth.TryGetValue(endpoint, out var health);
        return health;
    }

    /// <summary>
    /// Get summary of all endpoint health states
    /// </summary>
    public Dictionary<string, object> GetHealthSummary()
    {
        // is_stable goes through IsEndpointStable, so building the summary also writes one debug
        // line per endpoint. time_connected_seconds is 0 while disconnected.
        return _endpointHealth.ToDictionary(
            kvp => kvp.Key,
            kvp => (object)new
            {
                is_connected = kvp.Value.IsCurrentlyConnected,
                time_connected_seconds = kvp.Value.IsCurrentlyConnected
                    ? (DateTime.UtcNow - kvp.Value.LastConnectedAt).TotalSeconds
                    : 0,
                is_stable = IsEndpointStable(kvp.Key),
                consecutive_failures = kvp.Value.ConsecutiveFailures,
                last_failure = kvp.Value.LastFailureAt?.ToString("o")
            });
    }
}

/// <summary>
/// Tracks connection health state for a RabbitMQ endpoint
/// </summary>
public class ConnectionHealthState
{
    /// <summary>
    /// Whether endpoint is currently connected
    /// </summary>
    public bool IsCurrentlyConnected { get; set; }

    /// <summary>
    /// Last time connection was successfully established
    /// </summary>
    public DateTime LastConnectedAt { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Last connection failure timestamp
    /// </summary>
    public DateTime? LastFailureAt { get; set; }

    /// <summary>
    /// Number of consecutive connection failures
    /// </summary>
    public int ConsecutiveFailures { get; set; }
}
