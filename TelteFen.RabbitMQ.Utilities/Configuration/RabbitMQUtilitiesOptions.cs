using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TelteFen.RabbitMQ.Utilities.Configuration;

/// <summary>
/// Root configuration options for the combined RabbitMQ utilities pack.
/// </summary>
public class RabbitMQUtilitiesOptions
{
    /// <summary>Gets or sets the RabbitMQ hostname. Defaults to <c>"localhost"</c>.</summary>
    public string HostName { get; set; } = "localhost";

    /// <summary>Gets or sets the RabbitMQ port. Defaults to 5672.</summary>
    public int Port { get; set; } = 5672;

    /// <summary>Gets or sets the list of available broker endpoints, e.g. <c>["rabbitmq-node1:5672", "rabbitmq-node2:5672"]</c>.</summary>
    public List<string> Endpoints { get; set; } = ["localhost:5672"];
    /// <summary>Gets or sets the RabbitMQ username. Defaults to <c>"guest"</c>.</summary>
    public string UserName { get; set; } = "guest";
    /// <summary>Gets or sets the RabbitMQ password. Defaults to <c>"guest"</c>.</summary>
    public string Password { get; set; } = "guest";

    /// <summary>Gets or sets a value indicating whether the Dead Letter Queue (DLQ) reprocessing service is enabled. Defaults to <c>true</c>.</summary>
    public bool EnableDLQReprocessing { get; set; } = true;
    /// <summary>Gets or sets the maximum number of retry attempts for DLQ message reprocessing. Defaults to 3.</summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>Gets or sets a value indicating whether the RabbitMQ health check service is enabled. Defaults to <c>true</c>.</summary>
    public bool EnableHealthCheck { get; set; } = true;
    /// <summary>Gets or sets a value indicating whether the RabbitMQ failover monitor is enabled. Defaults to <c>true</c>.</summary>
    public bool EnableFailoverMonitor { get; set; } = true;

    /// <summary>Gets or sets the interval in seconds between periodic connection checks. Defaults to 10.</summary>
    public int HealthCheckIntervalSeconds { get; set; } = 10;
    /// <summary>Gets or sets the maximum consecutive health-check failures before triggering failover. Defaults to 6.</summary>
    public int MaxConsecutiveFailures { get; set; } = 6;
    /// <summary>Gets or sets the restart delay in seconds used by the failover monitor. Defaults to 5.</summary>
    public int RestartDelaySeconds { get; set; } = 5;
    /// <summary>Gets or sets a value indicating whether to restart messaging on failover. Defaults to <c>true</c>.</summary>
    public bool RestartOnFailover { get; set; } = true;
    /// <summary>Gets or sets a value indicating whether TLS is used.</summary>
    public bool UseSsl { get; set; }
    /// <summary>Gets or sets the TLS server name.</summary>
    public string? SslServerName { get; set; }
    /// <summary>Gets or sets the list of queue names to monitor for DLQ reprocessing.</summary>
    public List<string>? QueueNames { get; set; }
}
