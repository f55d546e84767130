/*
 * Holds the set-up the test classes share: the service's file paths, a settings writer that resets
 * Helpers' static state, throwaway folders, broker helpers and Hangfire storage. All test classes
 * touch the same static fields and working-directory files, so the assembly attribute below turns
 * off parallel runs. The publisher host is built once and kept for the rest of the run, while each
 * queue helper opens its own short-lived connection.
 */
using System.Text;
using Hangfire;
using Hangfire.Storage.SQLite;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using TelteFen.RabbitMQ.RestoreMD.Contracts;
using TelteFen.RabbitMQ.Utilities.Wolverine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestoreMD.Tests;

/// <summary>Shared set-up: the service's files in the working directory, its settings, and the local broker.</summary>
public static class TestEnv
{
    /// <summary>
    /// Paths come from the service's own constants, so tests and service read and write the same
    /// files.
    /// </summary>
    public const string SettingsFile = RestoreMDPaths.AppSettingsFilePath;
    public const string StatusFile = RestoreMDPaths.StatusFilePath;
    public const string ProgressFile = RestoreMDPaths.ProgressFilePath;
    public const string DownloadsList = RestoreMDPaths.SuccessfulDownloadsLogPath;
    public const string RestoreList = RestoreMDPaths.SuccessfulRestoreLogsPath;

    /// <summary>
    /// Built once by EnablePublishing and never stopped.
    /// </summary>
    private static IHost? _publisher;

    /// <summary>Clears the service's files and state, writes the RestoreMD section and reads it as the service does.</summary>
    public static async Task Configure(Dictionary<string, string>? settings = null)
    {
        // Deletes all five files; File.Delete does nothing when a file is absent.
        foreach (var f in new[] { SettingsFile, StatusFile, ProgressFile, DownloadsList, RestoreList })
        {
            File.Delete(f);
        }
        Directory.CreateDirectory(RestoreMDPaths.LogPath);
        Directory.CreateDirectory(RestoreMDPaths.DbPath);
        if (settings != null)
        {
            // Each key becomes a string property of the RestoreMD section.
            File.WriteAllText(SettingsFile, new JObject { ["RestoreMD"] = JObject.FromObject(settings) }.ToString());
        }
        // Static state is cleared before reading so values from earlier tests cannot leak into the
        // next one.
        Helpers.dicConfig.Clear();
        Helpers.dicStatus.Clear();
        Helpers.SessionSummary = new RestoreSessionSummary();
        await Helpers.ReadConfigFile();
    }

    /// <summary>A fresh folder under the test's working directory.</summary>
    public static string NewFolder(string name)
    {
        // An 8-character slice of a new GUID keeps names unique across runs, for example
        // status_1a2b3c4d.
        string path = Path.Combine(Directory.GetCurrentDirectory(), "work", name + "_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Starts the Wolverine publisher as Program.cs does and turns realtime events on.</summary>
    public static async Task EnablePublishing()
    {
        if (_publisher == null)
        {
            var endpoints = new List<RabbitMqEndpoint> { new("localhost", 5672, "guest", "guest") };
            _publisher = Host.CreateDefaultBuilder().ConfigureRestoreMDPublisherFull(endpoints, null, typeof(Helpers).Assembly).Build();
            await _publisher.StartAsync();
            Helpers.EnableRabbitMQPublishing();
        }
        // Re-initialised on every call because UtilitiesTests resets and re-points the bus's
        // static provider.
        WolverineMessageBus.Initialize(_publisher.Services);
    }

    public static Task<IConnection> Connect() => new ConnectionFactory { HostName = "localhost", UserName = "guest", Password = "guest" }.CreateConnectionAsync();

    public static async Task Purge(string queue)
    {
        await using var conn = await Connect();
        await using var ch = await conn.CreateChannelAsync();
        // Purging a queue not yet declared raises an error, which is ignored.
        try { await ch.QueuePurgeAsync(queue); } catch { /* not declared yet */ }
    }

    /// <summary>Waits for the next message on a queue and returns its JSON body.</summary>
    public static async Task<JObject> NextMessage(string queue, int seconds = 30)
    {
        await using var conn = await Connect();
        await using var ch = await conn.CreateChannelAsync();
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            try
            {
                // autoAck removes the message as it is read, so each call consumes one message.
                var got = await ch.BasicGetAsync(queue, autoAck: true);
                if (got != null) return JObject.Parse(Encoding.UTF8.GetString(got.Body.ToArray()));
            }
            catch (RabbitMQ.Client.Exceptions.OperationInterruptedException)
            {
                // A channel error, such as the queue not being declared yet, closes the channel,
                // so the call retries with a new connection for the remaining time; that time is
                // truncated to whole seconds, and at zero the retry's loop never runs and it
                // throws TimeoutException.
                await Task.Delay(500);
                return await NextMessage(queue, (int)(until - DateTime.UtcNow).TotalSeconds);
            }
            await Task.Delay(200);
        }
        throw new TimeoutException("no message on " + queue);
    }

    /// <summary>Hangfire storage as Program.cs configures it.</summary>
    public static void UseHangfireStorage()
    {
        Directory.CreateDirectory(RestoreMDPaths.DbPath);
        GlobalConfiguration.Configuration.UseSQLiteStorage(RestoreMDPaths.HangfireDbPath, new SQLiteStorageOptions
        {
            AutoVacuumSelected = SQLiteStorageOptions.AutoVacuum.FULL
        });
    }

    public static string RepoRoot()
    {
        // Walks up from the test binaries until a folder holds RestoreMD.sln.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "RestoreMD.sln"))) dir = dir.Parent;
        return dir.FullName;
    }
}
