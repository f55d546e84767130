/*
 * Checks the RestoreMD consumer setup from the contracts package against the broker's TLS listener
 * on localhost:5671. The first test starts a web host whose handlers, in ConsumerTestHandler,
 * record each message in a shared static queue. Events published through
 * Helpers.PublishRealtimeEvent must arrive with their fields intact, and a pruned event for
 * "bad.zip", whose handler throws a serialization exception, must reach Wolverine's dead-letter
 * queue after a single delivery. The other tests check the rabbitmq health check and DLQ
 * statistics, and that two setups given the same endpoint list connect to different hosts.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using RabbitMQ.Client;
using RestoreMD.Messages;
using TelteFen.RabbitMQ.RestoreMD.Contracts;
using TelteFen.RabbitMQ.Utilities.DLQ;
using Wolverine;
using Xunit;

namespace RestoreMD.Tests;

/// <summary>Handles what the consumer setup receives in these tests.</summary>
public class ConsumerTestHandler
{
    /// <summary>
    /// Static, so every handler instance and every test in the run shares it, and entries from
    /// earlier tests stay; WaitFor therefore matches on content rather than on order or count.
    /// </summary>
    public static readonly ConcurrentQueue<object> Received = new();

    public void Handle(RestoreMDHeartbeatMessage message) => Received.Enqueue(message);
    public void Handle(RestoreMDJobResultMessage message) => Received.Enqueue(message);

    public void Handle(RestoreMDPrunedMessage message)
    {
        Received.Enqueue(message);
        // Only this test's message fails: pruned events left by the prune tests are consumed too.
        if (message.FileName == "bad.zip") throw new Newtonsoft.Json.JsonSerializationException("unreadable " + message.FileName);
    }
}

/// <summary>The contracts' consumer setup against the broker's TLS listener, fed by the publisher setup.</summary>
public class ConsumerTests
{
    private static async Task<T> WaitFor<T>(Func<T, bool> match)
    {
        // 150 polls 200 ms apart give a message about 30 seconds to arrive before the
        // TimeoutException names the type that never came.
        for (int i = 0; i < 150; i++)
        {
            var found = ConsumerTestHandler.Received.OfType<T>().FirstOrDefault(match);
            if (found != null) return found;
            await Task.Delay(200);
        }
        throw new TimeoutException(typeof(T).Name);
    }

    [Fact]
    public async Task PublishedEvents_ReachTheConsumer_AndSerializationFailuresGoStraightToTheDeadLetterQueue()
    {
        await TestEnv.EnablePublishing();
        await TestEnv.Configure(new() { ["SiteName"] = "Consumed Site" });
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system pick a free port, so this host's web server cannot clash with
        // another listener.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // No log callback is given, and the last argument passes this test assembly, where
        // ConsumerTestHandler is declared.
        builder.Host.ConfigureRestoreMDConsumerFull(builder.Services, ["localhost:5671"], "guest", "guest", null, typeof(ConsumerTestHandler).Assembly);
        await using var consumer = builder.Build();
        await consumer.StartAsync();
        await using var conn = await TestEnv.Connect();
        await using var ch = await conn.CreateChannelAsync();
        // The dead-letter queue outlives single runs and may already hold messages, so the test
        // compares counts; a passive declare only reads the queue and fails if it does not exist.
        uint deadBefore = (await ch.QueueDeclarePassiveAsync("wolverine-dead-letter-queue")).MessageCount;

        // A fixed UTC time lets the heartbeat's Timestamp be compared exactly once it is converted
        // back with ToUniversalTime.
        var started = new DateTime(2026, 12, 1, 1, 0, 0, DateTimeKind.Utc);
        await Helpers.PublishRealtimeEvent(new RestoreMDHeartbeatMessage(Environment.MachineName, "Consumed Site", "1.2", "3.4", started, "UTC", 21, 5));
        await Helpers.PublishRealtimeEvent(new RestoreMDJobResultMessage(Environment.MachineName, "Consumed Site", "DownloadZipFiles", false, "boom", started, started.AddMinutes(1)));
        await Helpers.PublishRealtimeEvent(new RestoreMDPrunedMessage(Environment.MachineName, "Consumed Site", "bad.zip", started));

        var beat = await WaitFor<RestoreMDHeartbeatMessage>(m => m.SiteName == "Consumed Site");
        Assert.Equal(("1.2", "3.4", 21, 5, started), (beat.ServiceVersion, beat.UIVersion, beat.DaysToRetainZipFile, beat.DownloadFolderFileCount, beat.Timestamp.ToUniversalTime()));
        var result = await WaitFor<RestoreMDJobResultMessage>(m => m.SiteName == "Consumed Site");
        Assert.Equal(("DownloadZipFiles", false, "boom"), (result.JobName, result.Success, result.ErrorMessage));

        // The handler having run does not mean the failure is dead-lettered yet, so the count is
        // polled up to 50 times at 200 ms, about 10 seconds.
        await WaitFor<RestoreMDPrunedMessage>(m => m.FileName == "bad.zip");
        uint deadAfter = deadBefore;
        for (int i = 0; i < 50 && deadAfter == deadBefore; i++)
        {
            await Task.Delay(200);
            deadAfter = (await ch.QueueDeclarePassiveAsync("wolverine-dead-letter-queue")).MessageCount;
        }
        Assert.Equal(deadBefore + 1, deadAfter);
        // Only one delivery of bad.zip reached the handler, so the failure went to the dead-letter
        // queue without being retried.
        Assert.Single(ConsumerTestHandler.Received.OfType<RestoreMDPrunedMessage>(), m => m.FileName == "bad.zip");
        await consumer.StopAsync();
    }

    [Fact]
    public async Task ConsumerFullSetup_HealthCheckAndDLQService_ConnectWithTls()
    {
        var builder = WebApplication.CreateBuilder();
        // Without a log callback or handler assembly only the connection side is set up; the
        // health check registered as "rabbitmq" must still report Healthy over TLS.
        builder.Host.ConfigureRestoreMDConsumerFull(builder.Services, ["localhost:5671"], "guest", "guest");
        await using var consumer = builder.Build();
        var report = await consumer.Services.GetRequiredService<HealthCheckService>().CheckHealthAsync();
        Assert.Equal(HealthStatus.Healthy, report.Entries["rabbitmq"].Status);

        // The queue checked is the heartbeat queue's name with "_error" appended; it is declared
        // durable and purged so that exactly one message is in it.
        string errorQueue = RestoreMDQueues.Heartbeat + "_error";
        await using var conn = await TestEnv.Connect();
        await using var ch = await conn.CreateChannelAsync();
        await ch.QueueDeclareAsync(errorQueue, true, false, false);
        await ch.QueuePurgeAsync(errorQueue);
        // An empty exchange name is RabbitMQ's default exchange, which routes by queue name, so
        // the "{}" body lands straight in the error queue.
        await ch.BasicPublishAsync("", errorQueue, System.Text.Encoding.UTF8.GetBytes("{}"));
        var stats = await consumer.Services.GetRequiredService<DLQReprocessingService>().GetAllDLQStatsAsync([RestoreMDQueues.Heartbeat]);
        // Deleted before the assertion, so the queue is gone even when the assertion fails.
        await ch.QueueDeleteAsync(errorQueue);
        Assert.Equal(1u, stats[errorQueue].MessageCount);
    }

    [Fact]
    public void ConsumerSetup_TakesTheEndpointsInTurn()
    {
        var hosts = new List<string>();
        // Collects "host:port" from each "Connecting" log line, taking the host from the first
        // value and the port from the second.
        void Log(string message, object[] values)
        {
            if (message.StartsWith("Connecting")) hosts.Add($"{values[0]}:{values[1]}");
        }
        new WolverineOptions().ConfigureRestoreMDConsumer(["first:5671", "second:5671"], "guest", "guest", Log);
        new WolverineOptions().ConfigureRestoreMDConsumer(["first:5671", "second:5671"], "guest", "guest", Log);
        // Sorting makes the check independent of where the rotation starts: exactly two
        // connections were logged, one to each endpoint.
        Assert.Equal(new[] { "first:5671", "second:5671" }, hosts.OrderBy(h => h));
    }
}
