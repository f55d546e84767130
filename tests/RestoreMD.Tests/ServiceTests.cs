/*
 * Exercises the service's configuration, scheduling, job tracking and start-up against files in
 * the working directory, a SQLite Hangfire store and the local broker. Most tests begin with
 * TestEnv.Configure, which deletes the settings and status files and re-reads settings into
 * Helpers.dicConfig, so each test starts from known state. The assembly-wide switch in TestEnv
 * keeps the tests from racing on these shared static fields. Tracked jobs publish to RestoreMD
 * queues, which the tests purge first and then read with TestEnv.NextMessage. The last test runs
 * the built service as a separate process and checks its start message, its HTTP page and the
 * settings file it rewrites.
 */
using System.Diagnostics;
using Hangfire;
using Hangfire.Storage;
using Newtonsoft.Json.Linq;
using TelteFen.RabbitMQ.RestoreMD.Contracts;
using Xunit;

namespace RestoreMD.Tests;

public class ServiceTests
{
    [Fact]
    public async Task ReadConfigFile_WritesEveryDefault_AndKeepsAnExistingValue()
    {
        // With no settings passed the file is absent, so ReadConfigFile must create it: 19 keys,
        // three with defaults (21, Domain, 62018) and the rest blank.
        await TestEnv.Configure();
        var section = (JObject)JObject.Parse(File.ReadAllText(TestEnv.SettingsFile))["RestoreMD"]!;
        Assert.Equal("21", (string?)section["DaysToRetainZipFile"]);
        Assert.Equal("Domain", (string?)section["SQLAuthType"]);
        Assert.Equal("62018", (string?)section["ListenPort"]);
        // The count pins the whole key set, so adding a default setting changes this number.
        Assert.Equal(19, section.Count);
        Assert.All(section.Properties().Where(p => p.Name is not ("DaysToRetainZipFile" or "SQLAuthType" or "ListenPort")),
            p => Assert.Equal(string.Empty, (string?)p.Value));

        // The second pass starts from a file holding two keys: the stored 7 must beat the default
        // 21 in both the file and dicConfig, while missing keys such as SQLAuthType are still
        // filled in.
        await TestEnv.Configure(new() { ["SiteName"] = "Site A", ["DaysToRetainZipFile"] = "7" });
        section = (JObject)JObject.Parse(File.ReadAllText(TestEnv.SettingsFile))["RestoreMD"]!;
        Assert.Equal("Site A", (string?)section["SiteName"]);
        Assert.Equal("7", Helpers.dicConfig["DaysToRetainZipFile"]);
        Assert.Equal("Domain", (string?)section["SQLAuthType"]);
    }

    [Fact]
    public async Task ReadConfigFile_KeepsTheLastGoodSettings_WhenTheFileIsUnreadable()
    {
        await TestEnv.Configure(new() { ["SiteName"] = "Good" });
        // Invalid JSON makes the re-read fail, and dicConfig must keep the value from the last
        // good read instead of being cleared.
        File.WriteAllText(TestEnv.SettingsFile, "{ not json");
        await Helpers.ReadConfigFile();
        Assert.Equal("Good", Helpers.dicConfig["SiteName"]);
    }

    [Fact]
    public async Task ResetSchedule_WritesDefaults_ThenRegistersActiveJobs_AndRemovesInactiveOnes()
    {
        await TestEnv.Configure();
        // Points Hangfire at the same SQLite database the service uses, so registrations can be
        // read back through JobStorage.Current below.
        TestEnv.UseHangfireStorage();
        // Registered up front so the second ResetSchedule has an existing job to remove once it is
        // deactivated.
        RecurringJob.AddOrUpdate("SendStatusEmail", () => Helpers.SendStatusEmail_Tracked(), "0 8 * * *");

        // The first call writes a Jobs block of seven entries in a fixed order; DownloadZipFiles
        // runs every 15 minutes during hours 23 and 0 to 5.
        await Initialize.ResetSchedule();
        var jobs = (JObject)JObject.Parse(File.ReadAllText(TestEnv.SettingsFile))["RestoreMD"]!["Jobs"]!;
        Assert.Equal(new[] { "ReadConfigFile", "SendHeartbeat", "ProcessLogFilesForRestore", "DownloadZipFiles", "PruneZipDownloads", "SendStatusEmail", "PostStatusToSlack" },
            jobs.Properties().Select(p => p.Name));
        Assert.Equal("*/15 0-5,23 * * *", (string?)jobs["DownloadZipFiles"]!["CronSchedule"]);

        // Setting Activate to false and blanking CronSchedule are the two cases this test expects
        // to leave a job unregistered.
        AppSettingsFile.Update(root =>
        {
            var j = (JObject)AppSettingsFile.GetOrCreateSection(root)["Jobs"]!;
            j["SendStatusEmail"]!["Activate"] = false;
            j["PruneZipDownloads"]!["CronSchedule"] = "";
        });
        await Initialize.ResetSchedule();

        // Reads what Hangfire actually stored, mapping job id to cron; SendHeartbeat keeps its
        // every-two-minutes default.
        using var connection = JobStorage.Current.GetConnection();
        var registered = connection.GetRecurringJobs().ToDictionary(j => j.Id, j => j.Cron);
        Assert.Equal("*/2 * * * *", registered["SendHeartbeat"]);
        Assert.Contains("PostStatusToSlack", registered.Keys);
        Assert.DoesNotContain("SendStatusEmail", registered.Keys);
        Assert.DoesNotContain("PruneZipDownloads", registered.Keys);
    }

    [Fact]
    public async Task TrackedJobs_ReportSkipsAndFailures()
    {
        // Publishing is turned on first so the tracked wrappers send their JobResult messages to
        // the broker.
        await TestEnv.EnablePublishing();
        await TestEnv.Configure(new() { ["SiteName"] = "Tracked", ["ZipDownloadPath"] = "/nonexistent/zips" });
        await TestEnv.Purge(RestoreMDQueues.JobResult);

        // With six required settings blank the wrapper does not run the job; it publishes an
        // unsuccessful result listing the blank keys in this order.
        await Helpers.DownloadZipFiles_Tracked();
        var skipped = await TestEnv.NextMessage(RestoreMDQueues.JobResult);
        Assert.Equal("DownloadZipFiles", (string?)skipped["JobName"]);
        Assert.False((bool)skipped["Success"]!);
        Assert.Equal("Not configured - blank settings: UnZipPath, ZipFilePrefix, AzureBlobURL, AzureBlobContainer, RestoreSQLServer, RestoreDatabase",
            (string?)skipped["ErrorMessage"]);

        // Filling those six settings lets PruneZipDownloads pass the check and reach the missing
        // folder; the wrapper publishes a failure naming the path and the
        // DirectoryNotFoundException still reaches the caller.
        await TestEnv.Configure(new()
        {
            ["SiteName"] = "Tracked", ["ZipDownloadPath"] = "/nonexistent/zips", ["UnZipPath"] = "u", ["ZipFilePrefix"] = "p",
            ["AzureBlobURL"] = "http://127.0.0.1:1/x", ["AzureBlobContainer"] = "c", ["RestoreSQLServer"] = "s", ["RestoreDatabase"] = "d"
        });
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => Helpers.PruneZipDownloads_Tracked());
        var failed = await TestEnv.NextMessage(RestoreMDQueues.JobResult);
        Assert.Equal("PruneZipDownloads", (string?)failed["JobName"]);
        Assert.False((bool)failed["Success"]!);
        Assert.Contains("/nonexistent/zips", (string?)failed["ErrorMessage"]);
    }

    [Fact]
    public async Task SendHeartbeat_PublishesSiteAndZipFileCount()
    {
        await TestEnv.EnablePublishing();
        // Two files in a fresh folder give a known DownloadFolderFileCount of 2, and the unset
        // DaysToRetainZipFile arrives as the number 21.
        string zips = TestEnv.NewFolder("heartbeat");
        File.WriteAllText(Path.Combine(zips, "a.zip"), "a");
        File.WriteAllText(Path.Combine(zips, "b.zip"), "b");
        await TestEnv.Configure(new() { ["SiteName"] = "Heartbeat Site", ["ZipDownloadPath"] = zips });
        await TestEnv.Purge(RestoreMDQueues.Heartbeat);

        await Helpers.SendHeartbeat_Tracked();

        var beat = await TestEnv.NextMessage(RestoreMDQueues.Heartbeat);
        Assert.Equal("Heartbeat Site", (string?)beat["SiteName"]);
        Assert.Equal(2, (int)beat["DownloadFolderFileCount"]!);
        Assert.Equal(21, (int)beat["DaysToRetainZipFile"]!);
    }

    [Fact]
    public async Task Service_Starts_ServesDashboard_AndPublishesServiceStarted()
    {
        await TestEnv.Purge(RestoreMDQueues.ServiceStarted);
        string workDir = TestEnv.NewFolder("service");
        // The child process reads settings relative to its own working directory, so the file goes
        // there; port 62118 keeps clear of the default 62018.
        File.WriteAllText(Path.Combine(workDir, TestEnv.SettingsFile), new JObject
        {
            ["RestoreMD"] = new JObject
            {
                ["SiteName"] = "Started Site", ["ListenPort"] = "62118",
                ["RabbitMQEndpoints"] = "localhost:5672", ["RabbitMQUserName"] = "guest", ["RabbitMQPassword"] = "guest"
            }
        }.ToString());
        // Runs the Debug build output, so the service project must be built before this test.
        var dll = Path.Combine(TestEnv.RepoRoot(), "RestoreMD", "bin", "Debug", "net10.0", "RestoreMD.dll");
        using var service = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\"") { WorkingDirectory = workDir, RedirectStandardOutput = true })!;
        try
        {
            // Start-up includes connecting to the broker, so the wait is 90 seconds instead of the
            // default 30.
            var started = await TestEnv.NextMessage(RestoreMDQueues.ServiceStarted, 90);
            Assert.Equal("Started Site", (string?)started["SiteName"]);

            using var http = new HttpClient();
            var page = await http.GetStringAsync("http://127.0.0.1:62118/");
            Assert.Contains("RestoreMD", page);
            JToken? jobs = null;
            // Polls up to 300 times at 200 ms, about a minute, until the service has written its
            // Jobs block; a read can catch the file mid-write, so IO and JSON reader errors are
            // ignored and retried.
            for (int i = 0; i < 300 && jobs?["SendHeartbeat"] == null; i++)
            {
                await Task.Delay(200);
                try { jobs = JObject.Parse(File.ReadAllText(Path.Combine(workDir, TestEnv.SettingsFile)))["RestoreMD"]!["Jobs"]; } catch (Exception ex) when (ex is IOException or Newtonsoft.Json.JsonReaderException) { }
            }
            Assert.Equal("*/2 * * * *", (string?)jobs?["SendHeartbeat"]?["CronSchedule"]);
        }
        finally
        {
            // Kills the whole process tree even when an assertion fails, freeing the port and
            // files for later tests.
            service.Kill(true);
        }
    }
}
