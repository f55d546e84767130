using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TelteFen.RabbitMQ.Utilities.Health;

/// <summary>
/// Background service that monitors RabbitMQ connection health and triggers failover
/// when the connection becomes unreliable (stuck connection scenario).
/// </summary>
public class RabbitMQFailoverMonitor : BackgroundService
{
    private readonly IHostApplicationLifetime _lifetime;
    private readonly HealthCheckService _healthCheckService;
    private readonly ILogger<RabbitMQFailoverMonitor> _logger;
    private readonly RabbitMQFailoverOptions _options;
    /// <summary>
    /// Counts failed checks since the last healthy one. Only a healthy check resets it.
    /// </summary>
    private int _consecutiveFailures;
    /// <summary>
    /// Starts at construction, so the first reported downtime also includes the startup delay.
    /// </summary>
    private DateTime _lastSuccessfulHealthCheck = DateTime.UtcNow;
    /// <summary>
    /// Stays true once StopApplication has been called, so the loop skips every later check.
    /// </summary>
    private bool _failoverInProgress;

    public RabbitMQFailoverMonitor(
        IHostApplicationLifetime lifetime,
        HealthCheckService healthCheckService,
        IOptions<RabbitMQFailoverOptions> options,
        ILogger<RabbitMQFailoverMonitor> logger)
    {
        _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        _healthCheckService = healthCheckService ?? throw new ArgumentNullException(nameof(healthCheckService));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "RabbitMQ Failover Monitor started - monitoring connection health every {Interval} seconds",
            _options.HealthCheckIntervalSeconds);

        // Wait for Wolverine to fully initialize and connect.  This has to be greater than the largest wolverine durability interval.
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The wait comes before each check. With the defaults, the first check runs about
                // 40 s after start (30 s startup plus 10 s). Cancelling this wait ends the loop.
                await Task.Delay(
                    TimeSpan.FromSeconds(_options.HealthCheckIntervalSeconds),
                    stoppingToken);

                // Skip if failover already in progress
                if (_failoverInProgress)
                    continue;

                // Exceptions inside the check, including cancellation, come back as false and
                // count as a failure.
                var isHealthy = await CheckRabbitMQHealthAsync(stoppingToken);

                if (isHealthy)
                {
                    if (_consecutiveFailures > 0)
                    {
                        _logger.LogInformation(
                            "✅ RabbitMQ connection recovered after {Failures} consecutive failures",
                            _consecutiveFailures);
                    }
                    _lastSuccessfulHealthCheck = DateTime.UtcNow;
                    _consecutiveFailures = 0;
                }
                else
                {
                    _consecutiveFailures++;
                    // The mm:ss format drops hours, so 1 h 5 min prints as 05:00.
                    var timeSinceLastSuccess = DateTime.UtcNow - _lastSuccessfulHealthCheck;
                    
                    _logger.LogWarning(
                        "⚠️ RabbitMQ connection health check failed (failure {Count}/{Max}, last success: {Time} ago)",
                        _consecutiveFailures,
                        _options.MaxConsecutiveFailures,
                        timeSinceLastSuccess.ToString(@"mm\:ss"));

                    // Check if we've exceeded the failure threshold
                    if (_consecutiveFailures >= _options.MaxConsecutiveFailures)
                    {
                        // With the defaults, six failed checks 10 s apart trigger this after
                        // roughly 60 s.
                        await TriggerFailoverAsync(stoppingToken);
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // Normal shutdown
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RabbitMQ failover monitor");
            }
        }

        _logger.LogInformation("RabbitMQ Failover Monitor stopped");
    }

    /// <summary>
    /// Only checks tagged "rabbitmq" run. With none registered, the aggregate status is Healthy, so
    /// failover never triggers.
    /// </summary>
    private async Task<bool> CheckRabbitMQHealthAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Trigger health checks for the "rabbitmq" tagged check
            var result = await _healthCheckService.CheckHealthAsync(
                check => check.Tags.Contains("rabbitmq"),
                cancellationToken);

            // Consider healthy only if the overall status of the rabbitmq-tagged checks is Healthy
            var isHealthy = result.Status == HealthStatus.Healthy;

            // A Degraded status counts as a failure, the same as Unhealthy.
            return isHealthy;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking RabbitMQ health");
            return false;
        }
    }

    private async Task TriggerFailoverAsync(CancellationToken cancellationToken)
    {
        // Guards against re-entry, since the loop also skips while the flag is set.
        if (_failoverInProgress)
            return;

        _failoverInProgress = true;

        try
        {
            var downtime = DateTime.UtcNow - _lastSuccessfulHealthCheck;
            
            _logger.LogCritical(
                "🔄 TRIGGERING RABBITMQ FAILOVER - Connection has been unhealthy for {Duration} ({Failures} consecutive failures)",
                downtime.ToString(@"mm\:ss"),
                _consecutiveFailures);

            _logger.LogWarning(
                "Application will restart in {Delay} seconds to fail over to alternate RabbitMQ endpoint...",
                _options.RestartDelaySeconds);

            // If shutdown cancels this wait, StopApplication is never called and the flag stays
            // set.
            await Task.Delay(
                TimeSpan.FromSeconds(_options.RestartDelaySeconds),
                cancellationToken);

            if (_options.RestartOnFailover)
            {
                _logger.LogCritical("Stopping application to trigger failover...");
                // This only requests a graceful shutdown. Starting again depends on whatever runs
                // the process.
                _lifetime.StopApplication();
            }
            else
            {
                _logger.LogWarning(
                    "Failover restart is disabled (RestartOnFailover=false). Manual intervention may be required.");
                // The failure count is not reset, so the next failed check starts another
                // delay-and-warn cycle.
                _failoverInProgress = false;
            }
        }
        catch (TaskCanceledException)
        {
            _logger.LogInformation("Failover cancelled - application is shutting down");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during failover trigger");
            // Clearing the flag lets the next failed check try again.
            _failoverInProgress = false;
        }
    }
}

/// <summary>
/// Configuration options for RabbitMQ failover monitoring.
/// </summary>
public class RabbitMQFailoverOptions
{
    /// <summary>
    /// How often to check RabbitMQ health (in seconds)
    /// Default: 10 seconds
    /// </summary>
    public int HealthCheckIntervalSeconds { get; set; } = 10;

    /// <summary>
    /// Number of consecutive health check failures before triggering failover
    /// Default: 6 (60 seconds total with default interval)
    /// </summary>
    public int MaxConsecutiveFailures { get; set; } = 6;

    /// <summary>
    /// How long to wait before restarting the application (in seconds)
    /// Gives time for in-flight messages to complete
    /// Default: 5 seconds
    /// </summary>
    public int RestartDelaySeconds { get; set; } = 5;

    /// <summary>
    /// Whether to automatically restart the application on failover
    /// Set to false if you want to handle failover manually (e.g., with orchestration)
    /// Default: true
    /// </summary>
    public bool RestartOnFailover { get; set; } = true;
}
