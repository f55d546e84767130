using TelteFen.RabbitMQ.Utilities.DLQ;
using TelteFen.RabbitMQ.Utilities.Health;
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System.Diagnostics.CodeAnalysis;

namespace TelteFen.RabbitMQ.Utilities.Configuration;

/// <summary>
/// Extension methods for registering RabbitMQ utility services in <see cref="IServiceCollection"/>.
/// </summary>
public static class RabbitMQServiceCollectionExtensions
{
    /// <summary>Adds RabbitMQ utilities — health checks, DLQ reprocessing, and connection failover — to the service collection.</summary>
    /// <param name="services">The service collection to add the utilities to.</param>
    /// <param name="configure">A delegate to configure the <see cref="RabbitMQUtilitiesOptions"/>.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddRabbitMQUtilities(
        this IServiceCollection services,
        Action<RabbitMQUtilitiesOptions> configure)
    {
        // Configured once, eagerly. The Configure callbacks below copy from this single instance
        // when their options are first resolved.
        var options = new RabbitMQUtilitiesOptions();
        configure(options);

        // Configure nested options
        services.Configure<DLQReprocessingOptions>(opt =>
        {
            var hostName = options.HostName;
            var port = options.Port;
            // "localhost" is treated as unset: the first endpoint supplies the host and, if
            // numeric, the port. ["mq1:443", "mq2:443"] gives mq1:443, while "mq1:abc" gives mq1
            // with options.Port.
            if (hostName == "localhost" && options.Endpoints.Count > 0)
            {
                var parsed = options.Endpoints[0].Split(':');
                hostName = parsed[0];
                if (parsed.Length > 1 && int.TryParse(parsed[1], out var parsedPort))
                    port = parsedPort;
            }
            opt.HostName = hostName;
            opt.Port = port;
            opt.UserName = options.UserName;
            opt.Password = options.Password;
            opt.UseSsl       = options.UseSsl;
            // Falls back to the resolved host, so the TLS name check matches the broker actually
            // dialled.
            opt.SslServerName= options.SslServerName ?? hostName;
            opt.MaxRetries = options.MaxRetries;
            // This is the same list instance, not a copy.
            opt.QueueNames = options.QueueNames;
        });

        services.Configure<RabbitMQHealthCheckOptions>(opt =>
        {
            // The health check gets the full endpoint list rather than the host chosen above, and
            // SslServerName without that fallback.
            opt.Endpoints = options.Endpoints;
            opt.UserName = options.UserName;
            opt.Password = options.Password;
            opt.UseSsl = options.UseSsl;
            opt.SslServerName = options.SslServerName;
        });

        services.Configure<RabbitMQFailoverOptions>(opt =>
        {
            opt.HealthCheckIntervalSeconds = options.HealthCheckIntervalSeconds;
            opt.MaxConsecutiveFailures = options.MaxConsecutiveFailures;
            opt.RestartDelaySeconds = options.RestartDelaySeconds;
            opt.RestartOnFailover = options.RestartOnFailover;
        });

        // Register DLQ reprocessing
        if (options.EnableDLQReprocessing)
        {
            // Registered but not hosted, so it runs only when something resolves and calls it. As
            // a singleton, its one connection is shared by every caller.
            services.AddSingleton<DLQReprocessingService>();
        }

        // Register health check
        if (options.EnableHealthCheck)
        {
            // The "ready" tag lets readiness probes filter for this check.
            services.AddHealthChecks()
                .AddCheck<RabbitMQHealthCheck>(
                    name: "rabbitmq",
                    tags: new[] { "rabbitmq", "ready" });
        }

        // Register failover monitor
        if (options.EnableFailoverMonitor)
        {
            // Runs for the lifetime of the host.
            services.AddHostedService<RabbitMQFailoverMonitor>();
        }

        return services;
    }

    /// <summary>
    /// Adds RabbitMQ DLQ (Dead Letter Queue) reprocessing to the service collection.
    /// </summary>
    /// <param name="services">The service collection to add DLQ reprocessing to.</param>
    /// <param name="configure">A delegate to configure the <see cref="DLQReprocessingOptions"/>.</param>
    /// <returns>The service collection for chaining.</returns>
    /// <example>
    /// <code>
    /// builder.Services.AddRabbitMQDLQReprocessing(options =>
    /// {
    ///     options.HostName = "localhost";
    ///     options.Port = 5672;
    ///     options.UserName = "guest";
    ///     options.Password = "guest";
    ///     options.MaxRetries = 5;
    /// });
    /// </code>
    /// </example>
    public static IServiceCollection AddRabbitMQDLQReprocessing(
        this IServiceCollection services,
        Action<DLQReprocessingOptions> configure)
    {
        // This bypasses RabbitMQUtilitiesOptions, so there is no localhost-to-endpoint
        // substitution and no SSL server-name fallback.
        services.Configure(configure);
        services.AddSingleton<DLQReprocessingService>();
        return services;
    }

    /// <summary>
    /// Adds a RabbitMQ health check to the health checks builder.
    /// </summary>
    /// <param name="builder">The health checks builder.</param>
    /// <param name="name">The name of the health check.</param>
    /// <param name="configure">An optional delegate to configure the <see cref="RabbitMQHealthCheckOptions"/>.</param>
    /// <param name="failureStatus">The status to report when the check fails.</param>
    /// <param name="tags">An optional set of tags for filtering health checks.</param>
    /// <returns>The health checks builder for chaining.</returns>
    public static IHealthChecksBuilder AddRabbitMQHealthCheck(
        this IHealthChecksBuilder builder,
        string name = "rabbitmq",
        Action<RabbitMQHealthCheckOptions>? configure = null,
        HealthStatus? failureStatus = null,
        IEnumerable<string>? tags = null)
    {
        if (configure != null)
        {
            builder.Services.Configure(configure);
        }

        // The factory builds the check through the container each time it is invoked, so
        // constructor dependencies come from DI. Null tags default to "rabbitmq" and "ready".
        return builder.Add(new HealthCheckRegistration(
            name,
            sp => ActivatorUtilities.CreateInstance<RabbitMQHealthCheck>(sp),
            failureStatus,
            tags ?? new[] { "rabbitmq", "ready" }));
    }

    /// <summary>
    /// Adds the RabbitMQ connection failover monitor.
    /// </summary>
    /// <param name="services">The service collection to add the failover monitor to.</param>
    /// <param name="configure">A delegate to configure the <see cref="RabbitMQFailoverOptions"/>.</param>
    /// <returns>The service collection for chaining.</returns>
    /// <example>
    /// <code>
    /// builder.Services.AddRabbitMQFailoverMonitor(options =>
    /// {
    ///     options.HealthCheckIntervalSeconds = 10;
    ///     options.MaxConsecutiveFailures = 6;
    ///     options.RestartOnFailover = true;
    /// });
    /// </code>
    /// </example>
    public static IServiceCollection AddRabbitMQFailoverMonitor(
        this IServiceCollection services,
        Action<RabbitMQFailoverOptions> configure)
    {
        services.Configure(configure);
        services.AddHostedService<RabbitMQFailoverMonitor>();
        return services;
    }
}
