/*
 * Tests the RabbitMQ utility library against a local broker: dead-letter reprocessing, service
 * registration and health checks, the failover monitor, TLS endpoint resolution, the stabilisation
 * and queue-health trackers, and the Wolverine publisher. Tests using the broker declare queues
 * with random suffixes so reruns start empty, and delete the shared dead-letter queue before and
 * after use. Static settings a test changes, such as RabbitMqTls modes and ports, are put back in
 * a finally block so later tests see the defaults.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using TelteFen.RabbitMQ.Utilities.Configuration;
using TelteFen.RabbitMQ.Utilities.Connection;
using TelteFen.RabbitMQ.Utilities.DLQ;
using TelteFen.RabbitMQ.Utilities.Health;
using TelteFen.RabbitMQ.Utilities.Wolverine;
using Wolverine;
using Wolverine.RabbitMQ;
using Xunit;

namespace RestoreMD.Tests;

/// <summary>
/// Message published by the Wolverine test; its Text property is checked in the received JSON.
/// </summary>
public record UtilitiesPing(string Text);

/// <summary>TelteFen.RabbitMQ.Utilities against the local rabbitmq-server.</summary>
public class UtilitiesTests
{
    /// <summary>
    /// ProcessingDelayMs of 0 keeps the test fast; with the default maxRetries of 3, a message
    /// already carrying x-retry-count 3 is deleted instead of requeued.
    /// </summary>
    private static DLQReprocessingService NewDlqService(int maxRetries = 3) =>
        new(Options.Create(new DLQReprocessingOptions { HostName = "localhost", MaxRetries = maxRetries, ProcessingDelayMs = 0 }), NullLogger<DLQReprocessingService>.Instance);

    /// <summary>
    /// Publishes through the default exchange straight to the named queue, with the body doubling
    /// as MessageId.
    /// </summary>
    private static async Task Send(IChannel ch, string queue, string body, Dictionary<string, object?>? headers = null) =>
        await ch.BasicPublishAsync("", queue, false, new BasicProperties { Headers = headers, MessageId = body }, Encoding.UTF8.GetBytes(body));

    [Fact]
    public async Task DLQReprocessing_RequeuesDeletesSkipsAndCounts()
    {
        string orders = "orders" + Guid.NewGuid().ToString("N")[..6];
        await using var conn = await TestEnv.Connect();
        await using var ch = await conn.CreateChannelAsync();
        // Removes any leftover global dead-letter queue so the counts below start from zero.
        await ch.QueueDeleteAsync("wolverine-dead-letter-queue");
        await ch.QueueDeclareAsync(orders, true, false, false);
        await ch.QueueDeclareAsync(orders + "_error", true, false, false);
        await Send(ch, orders + "_error", "retry-me");
        // One message with no retry header and one already at the retry limit of 3.
        await Send(ch, orders + "_error", "give-up", new() { ["x-retry-count"] = 3 });

        using var service = NewDlqService();
        // Stats cover only error queues that exist, so the missing name's _error queue is left
        // out.
        var stats = await service.GetAllDLQStatsAsync([orders, "missing" + orders]);
        Assert.Equal(new[] { orders + "_error" }, stats.Keys);
        Assert.Equal(2u, stats[orders + "_error"].MessageCount);

        // Three messages go to the global queue; only from-orders names its origin in
        // x-first-death-queue, so the other two have nowhere to go.
        await ch.QueueDeclareAsync("wolverine-dead-letter-queue", true, false, false);
        await Send(ch, "wolverine-dead-letter-queue", "no-origin-first");
        await Send(ch, "wolverine-dead-letter-queue", "from-orders", new() { ["x-first-death-queue"] = Encoding.UTF8.GetBytes(orders) });
        await Send(ch, "wolverine-dead-letter-queue", "no-origin");

        var summary = await service.ProcessAllDLQsAsync([orders, "missing" + orders]);

        // Expected global counts: 1 requeued (from-orders), 2 skipped and left in the queue, 0
        // deleted. For orders_error, retry-me is requeued and give-up deleted, so the total
        // requeued is 1 + 1 = 2.
        Assert.Equal((1, 2, 0, 2), (summary.GlobalDLQStats.Requeued, summary.GlobalDLQStats.Skipped, summary.GlobalDLQStats.Deleted, (int)(await service.GetAllDLQStatsAsync())["wolverine-dead-letter-queue"].MessageCount));
        Assert.Equal((2, 1, 1), (summary.QueueDLQStats[orders].Processed, summary.QueueDLQStats[orders].Requeued, summary.QueueDLQStats[orders].Deleted));
        Assert.Equal(0, summary.QueueDLQStats["missing" + orders].Processed);
        Assert.Equal(2, summary.TotalRequeued);

        var requeued = new List<(string, object?)>();
        // Drains the orders queue; each requeued message must now carry x-retry-count 1.
        while (await ch.BasicGetAsync(orders, true) is { } got)
        {
            requeued.Add((Encoding.UTF8.GetString(got.Body.ToArray()), got.BasicProperties.Headers?["x-retry-count"]));
        }
        // Sorted by body because the two messages come from different queues in no fixed order.
        Assert.Equal(new[] { ("from-orders", (object?)1), ("retry-me", 1) }, requeued.OrderBy(r => r.Item1));
        Assert.Equal(0u, (await ch.QueueDeclarePassiveAsync(orders + "_error")).MessageCount);
        await ch.QueueDeleteAsync("wolverine-dead-letter-queue");

        // a requeue the broker can't route (its queue is gone) stays in the DLQ
        await ch.QueueDeclareAsync("gone" + orders + "_error", true, false, false);
        await Send(ch, "gone" + orders + "_error", "unroutable");
        while ((await ch.QueueDeclarePassiveAsync("gone" + orders + "_error")).MessageCount == 0) await Task.Delay(50);
        var gone = await service.ProcessDLQAsync("gone" + orders + "_error", "gone" + orders);
        Assert.Equal((1, 0), (gone.Processed, gone.Requeued));
        Assert.Equal(1u, (await service.GetAllDLQStatsAsync(["gone" + orders]))["gone" + orders + "_error"].MessageCount);
        await ch.QueueDeleteAsync("gone" + orders + "_error");
    }

    [Fact]
    public async Task AddRabbitMQUtilities_RegistersEnabledParts_AndHealthCheckFallsThroughEndpoints()
    {
        var services = new ServiceCollection().AddLogging();
        // Two endpoints, the first on a closed port; the failover monitor is turned off, so it
        // must not be registered.
        services.AddRabbitMQUtilities(o =>
        {
            o.Endpoints = ["localhost:1", "localhost:5672"];
            o.EnableFailoverMonitor = false;
        });
        await using var provider = services.BuildServiceProvider();
        // The DLQ options take host and port from the first endpoint even though nothing answers
        // there.
        Assert.Equal(("localhost", 1), (provider.GetRequiredService<IOptions<DLQReprocessingOptions>>().Value.HostName, provider.GetRequiredService<IOptions<DLQReprocessingOptions>>().Value.Port));
        Assert.NotNull(provider.GetService<DLQReprocessingService>());
        Assert.DoesNotContain(provider.GetServices<IHostedService>(), s => s is RabbitMQFailoverMonitor);

        var report = await provider.GetRequiredService<HealthCheckService>().CheckHealthAsync();
        // The health check falls through to the second endpoint and reports the one that answered
        // in its data.
        Assert.Equal(HealthStatus.Healthy, report.Entries["rabbitmq"].Status);
        Assert.Equal("localhost:5672", report.Entries["rabbitmq"].Data["endpoint"]);

        var down = new ServiceCollection().AddLogging();
        // Only the health check is added here, with a dead endpoint alone: the check is Unhealthy
        // and carries the exception, and no DLQ service is registered.
        down.AddHealthChecks().AddRabbitMQHealthCheck(configure: o => o.Endpoints = ["localhost:1"]);
        await using var downProvider = down.BuildServiceProvider();
        var failed = await downProvider.GetRequiredService<HealthCheckService>().CheckHealthAsync();
        Assert.Equal(HealthStatus.Unhealthy, failed.Entries["rabbitmq"].Status);
        Assert.NotNull(failed.Entries["rabbitmq"].Exception);
        Assert.Null(downProvider.GetService<DLQReprocessingService>());
    }

    [Fact]
    public async Task FailoverMonitor_StopsTheApplication_OnlyWhenRestartOnFailoverIsSet()
    {
        // Both hosts see only an unreachable endpoint, checked every second, so two failures in a
        // row take about two seconds.
        IHost Build(bool restart)
        {
            var builder = Host.CreateApplicationBuilder();
            builder.Services.AddHealthChecks().AddRabbitMQHealthCheck(configure: o => o.Endpoints = ["localhost:1"]);
            builder.Services.AddRabbitMQFailoverMonitor(o =>
            {
                o.HealthCheckIntervalSeconds = 1;
                o.MaxConsecutiveFailures = 2;
                o.RestartDelaySeconds = 0;
                o.RestartOnFailover = restart;
            });
            return builder.Build();
        }
        using var restarting = Build(true);
        using var logging = Build(false);
        await restarting.StartAsync();
        await logging.StartAsync();
        var stopped = restarting.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
        // Turns the stopping token into a task that is raced against a 60-second limit.
        var untilStopped = Task.Delay(Timeout.Infinite, stopped);
        await Task.WhenAny(untilStopped, Task.Delay(TimeSpan.FromSeconds(60)));
        Assert.True(stopped.IsCancellationRequested);
        // The host without RestartOnFailover must keep running after the same failures.
        Assert.False(logging.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
        await logging.StopAsync();
    }

    [Fact]
    public void RabbitMqTls_ResolvesEndpointsPerMode()
    {
        var notices = new List<string>();
        // Collects the library's notices to check which TLS probe result was reported.
        RabbitMqTls.Notice += notices.Add;
        try
        {
            RabbitMqTls.Mode = RabbitMqTlsMode.Off;
            // Off passes endpoints through unchanged.
            Assert.Equal(new[] { "localhost:5672", "other:5000" }, RabbitMqTls.Resolve([("localhost", 5672), ("other", 5000)]).Select(e => $"{e.HostName}:{e.Port}"));

            RabbitMqTls.Mode = RabbitMqTlsMode.Required;
            var required = RabbitMqTls.Resolve([("127.0.0.9", 5672)]).Single();
            // Required maps port 5672 to 5671 with TLS enabled.
            Assert.Equal((5671, true), (required.Port, required.Ssl.Enabled));

            RabbitMqTls.Mode = RabbitMqTlsMode.Preferred;
            var preferred = RabbitMqTls.Resolve([("localhost", 5672)]);
            // Preferred lists the TLS endpoint first and the plain one after it as a fallback.
            Assert.Equal(new[] { "localhost:5671:True", "localhost:5672:False" }, preferred.Select(e => $"{e.HostName}:{e.Port}:{e.Ssl.Enabled}"));
            Assert.Contains(notices, n => n.StartsWith("RabbitMQ TLS is available for localhost:5671"));

            RabbitMqTls.TlsPort = 5673; // nothing listens there: a host without TLS
            // When the TLS probe fails, only the plain endpoint is returned and the failure is
            // reported.
            Assert.Equal(new[] { 5672 }, RabbitMqTls.Resolve([("127.0.0.1", 5672)]).Select(e => e.Port));
            Assert.Contains(notices, n => n.StartsWith("RabbitMQ TLS is NOT available for 127.0.0.1:5673"));

            // A zero BadTtl lets the remembered failure lapse at once, so the next call probes
            // 5671 again and reports it working.
            RabbitMqTls.BadTtl = TimeSpan.Zero;
            RabbitMqTls.TlsPort = 5671;
            Assert.Equal(new[] { 5671, 5672 }, RabbitMqTls.Resolve([("127.0.0.1", 5672)]).Select(e => e.Port));
            Assert.Contains(notices, n => n.StartsWith("RabbitMQ TLS to 127.0.0.1:5671 is working again"));
        }
        finally
        {
            RabbitMqTls.Notice -= notices.Add;
            // Restores the static defaults: Off, port 5671 and a five-minute BadTtl.
            RabbitMqTls.Mode = RabbitMqTlsMode.Off;
            RabbitMqTls.TlsPort = 5671;
            RabbitMqTls.BadTtl = TimeSpan.FromMinutes(5);
        }
    }

    [Fact]
    public void StabilizationMonitor_AndQueueHealthTracker_ApplyTheirRules()
    {
        // With a zero window an endpoint counts as stable once a connection is recorded; an
        // endpoint with no record is not stable.
        var monitor = new RabbitMqStabilizationMonitor(TimeSpan.Zero);
        Assert.False(monitor.IsEndpointStable("a"));
        monitor.RecordConnectionFailure("a");
        monitor.RecordConnectionFailure("a");
        Assert.Equal(2, monitor.GetHealthState("a")!.ConsecutiveFailures);
        monitor.RecordConnectionEstablished("a");
        Assert.True(monitor.IsEndpointStable("a"));
        Assert.Equal(0, monitor.GetHealthState("a")!.ConsecutiveFailures);
        // With a one-hour window a fresh monitor reports the endpoint as not stable.
        Assert.False(new RabbitMqStabilizationMonitor(TimeSpan.FromHours(1)).IsEndpointStable("a"));

        // QueueHealthTracker is static, so its counts are cleared first.
        QueueHealthTracker.ResetAllStats();
        // Five failures with no success make q1 unhealthy; q2, with one failure and one success,
        // has a 50 percent failure rate and is not listed.
        for (int i = 0; i < 5; i++) QueueHealthTracker.RecordFailure("q1", new InvalidOperationException("x"));
        QueueHealthTracker.RecordFailure("q2", new InvalidOperationException("y"));
        QueueHealthTracker.RecordSuccess("q2");
        Assert.Equal(new[] { "q1" }, QueueHealthTracker.GetUnhealthyQueues().Select(q => q.QueueName));
        Assert.Equal(50, QueueHealthTracker.GetStats("q2")!.FailureRate);
        // LastException holds the exception type name, a colon and the message.
        Assert.Equal("InvalidOperationException: x", QueueHealthTracker.GetStats("q1")!.LastException);
    }

    [Fact]
    public async Task Publisher_ConnectsPastAnUnreachableEndpoint_ProvisionsQueues_AndKeepsItsStoreInSqlite()
    {
        string queue = "utilities.ping." + Guid.NewGuid().ToString("N")[..6];
        string store = Path.Combine(TestEnv.NewFolder("wolverine"), "messages.db");
        using var host = Host.CreateDefaultBuilder().UseWolverine(opts =>
        {
            // The first endpoint is a closed port, so the publisher must move on to 5672; the
            // store path puts Wolverine's message store in this SQLite file.
            opts.ConfigureWolverinePublisher([new("localhost", 1, "guest", "guest"), new("localhost", 5672, "guest", "guest")], store);
            opts.PublishMessage<UtilitiesPing>().ToRabbitQueue(queue);
        }).Build();
        await host.StartAsync();
        Assert.True(File.Exists(store));

        // Clears the bus's private static provider by reflection so publishing before Initialize
        // can be shown to throw.
        typeof(WolverineMessageBus).GetField("_serviceProvider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        await Assert.ThrowsAsync<InvalidOperationException>(() => WolverineMessageBus.PublishAsync(new UtilitiesPing("early")));
        WolverineMessageBus.Initialize(host.Services);
        await WolverineMessageBus.PublishAsync(new UtilitiesPing("hello"));

        var body = await TestEnv.NextMessage(queue);
        // Accepts either property casing, so the check does not depend on the serializer's naming
        // policy.
        Assert.Equal("hello", (string?)body["Text"] ?? (string?)body["text"]);
        await host.StopAsync();
    }
}
