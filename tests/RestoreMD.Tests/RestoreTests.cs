using System.Text;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using SqlServerStandIn;
using Xunit;

namespace RestoreMD.Tests;

/// <summary>ProcessLogFilesForRestore and KillDBConnections against the SQL Server stand-in on 127.0.0.1,14330.</summary>
public class RestoreTests
{
    private const string Database = "RestoreTarget";
    /// <summary>
    /// Port, login and database here match what ConfigureRestore writes into the settings.
    /// </summary>
    private static readonly TdsServer Server = new(14330, "restoremd", "Restore#Pass1", [Database]);

    private static async Task<string> ConfigureRestore()
    {
        // Reading the static field forces its initializer to run, so the server is listening
        // before the processor connects.
        GC.KeepAlive(Server);
        string unzipped = TestEnv.NewFolder("restore");
        await TestEnv.Configure(new()
        {
            ["SiteName"] = "Restore Site", ["UnZipPath"] = unzipped, ["ZipDownloadPath"] = TestEnv.NewFolder("zips"), ["ZipFilePrefix"] = "LOG_",
            ["AzureBlobURL"] = "http://127.0.0.1:10000/devstoreaccount1", ["AzureBlobContainer"] = "logs",
            ["RestoreSQLServer"] = "127.0.0.1,14330", ["RestoreDatabase"] = Database,
            ["SQLAuthType"] = "SQL", ["SQLServerUser"] = "restoremd", ["SQLServerPassword"] = "Restore#Pass1"
        });
        return unzipped;
    }

    /// <summary>A log backup: "TAPE" as SQL Server's backup files begin, then its own content.</summary>
    private static string WriteBackup(string folder, string name, int size = 1000)
    {
        string path = Path.Combine(folder, name);
        var content = new byte[size];
        // A new Guid after "TAPE" gives every backup different bytes; the rest of the file stays
        // zero up to size bytes, 1000 by default.
        Encoding.ASCII.GetBytes("TAPE" + Guid.NewGuid()).CopyTo(content, 0);
        File.WriteAllBytes(path, content);
        return path;
    }

    private static SqlConnection Connect(string program, string database) =>
        new(new SqlConnectionStringBuilder(Helpers.ConnectionString) { ApplicationName = program, InitialCatalog = database, Pooling = false }.ConnectionString);

    /// <summary>
    /// A missing list reads as empty.
    /// </summary>
    private static List<string> RestoredList() => File.Exists(TestEnv.RestoreList)
        ? JArray.Parse(File.ReadAllText(TestEnv.RestoreList)).Select(t => (string)t!).ToList() : [];

    [Fact]
    public async Task ProcessLogFilesForRestore_RestoresNewLogsInOrder_DeletesAndListsThem_AndClosesTheSession()
    {
        await TestEnv.EnablePublishing();
        string unzipped = await ConfigureRestore();
        // Purged so that the messages read below come from this run only.
        await TestEnv.Purge("restoremd.restorefile");
        await TestEnv.Purge("restoremd.restoreprogress");
        // Written out of order; the assertions below show that restoring follows name order,
        // 010000 before 020000.
        WriteBackup(unzipped, "LOG_20261201_020000.trn");
        WriteBackup(unzipped, "LOG_20261201_010000.trn", 5 << 20); // five seconds at the stand-in's rate

        await Helpers.ProcessLogFilesForRestore_Tracked();

        // Restored files are deleted and listed, and the summary counts two with the session
        // closed.
        Assert.Empty(Directory.GetFiles(unzipped));
        Assert.Equal(new[] { "LOG_20261201_010000.trn", "LOG_20261201_020000.trn" }, RestoredList());
        Assert.Equal((2, false), (Helpers.SessionSummary.FilesRestored, Helpers.SessionSummary.RestoreIsActive));
        Assert.NotNull(Helpers.SessionSummary.RestoreEndTime);
        var first = await TestEnv.NextMessage("restoremd.restorefile");
        var second = await TestEnv.NextMessage("restoremd.restorefile");
        Assert.Equal(("LOG_20261201_010000.trn", "Success"), ((string)first["FileName"]!, (string)first["Result"]!));
        Assert.Equal(("LOG_20261201_020000.trn", "Success"), ((string)second["FileName"]!, (string)second["Result"]!));
        // The first file took long enough for PollRestoreProgress to see the restore's own percent_complete.
        JObject progress;
        // Progress messages with FilePercent 0 are skipped until one carries a real percentage.
        do progress = await TestEnv.NextMessage("restoremd.restoreprogress", 5);
        while ((int)progress["FilePercent"]! == 0);
        // The percentage belongs to file 1 of 2, the large first file.
        Assert.Equal(("LOG_20261201_010000.trn", 1, 2), ((string)progress["FileName"]!, (int)progress["FileIndex"]!, (int)progress["FileCount"]!));
        Assert.InRange((int)progress["FilePercent"]!, 5, 100);
    }

    [Fact]
    public async Task ProcessLogFilesForRestore_RenamesIncludedBackupsSkipped_AndLeavesFailedOnesForTheNextRun()
    {
        string unzipped = await ConfigureRestore();
        string included = WriteBackup(unzipped, "LOG_20261201_010000.trn");
        // A file with a log name but no backup content, which the restore fails on.
        File.WriteAllText(Path.Combine(unzipped, "LOG_20261201_020000.trn"), "not a backup");
        // Restored before, but its entry in SuccessfulRestoreLogs.json was lost.
        using (var conn = Connect("RestoreMD", "master"))
        {
            conn.Open();
            // The same RESTORE LOG ... WITH STANDBY form and undo file, run under the name
            // RestoreMD, leaves the database as if the service had already restored this file.
            TelteFen.Tools.SQLData.SQLExecute(conn, $"RESTORE LOG [{Database}] From DISK = N'{included}' WITH  STANDBY = N'{Helpers.GetStandbyUndoFile()}';");
        }

        await Processor.ProcessLogFilesForRestore();

        // The already-applied backup gets "SKIPPED" appended, and the failed one keeps its name
        // for the next run; neither goes into the list.
        Assert.Equal(new[] { "LOG_20261201_010000.trnSKIPPED", "LOG_20261201_020000.trn" },
            Directory.GetFiles(unzipped).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Empty(RestoredList());
        // Nothing was restored, and the session is still marked active.
        Assert.Equal((0, true), (Helpers.SessionSummary.FilesRestored, Helpers.SessionSummary.RestoreIsActive));
    }

    [Fact]
    public async Task ProcessLogFilesForRestore_WithAWrongPassword_KeepsTheFile_AndRecordsTheLoginFailure()
    {
        string unzipped = await ConfigureRestore();
        Helpers.dicConfig["SQLServerPassword"] = "wrong";
        // The connection string is rebuilt from the changed setting before the run.
        Helpers.LoadSQLConnectionString();
        WriteBackup(unzipped, "LOG_20261201_010000.trn");

        await Processor.ProcessLogFilesForRestore();

        Assert.Single(Directory.GetFiles(unzipped));
        Assert.Empty(RestoredList());
        // The status keeps SQL Server's own message and error number, 18456 being the login
        // failure.
        Assert.Contains(Helpers.dicStatus.Values, s => s.StartsWith("Restore Failed") && s.Contains("Login failed for user 'restoremd'") && s.Contains("Error Number:18456"));
    }

    [Fact]
    public async Task ProcessLogFilesForRestore_SkipsWhileAnotherRestoreRunsOnTheDatabase()
    {
        string unzipped = await ConfigureRestore();
        // A 4 MiB backup outside the unzip folder, restored by a session named SQLAgent, is slow
        // enough to still be running while the processor checks.
        string big = WriteBackup(TestEnv.NewFolder("other"), "other.trn", 4 << 20);
        WriteBackup(unzipped, "LOG_20261201_010000.trn");
        using var other = Connect("SQLAgent", "master");
        other.Open();
        using var cancel = new CancellationTokenSource();
        var command = new SqlCommand($"RESTORE LOG [{Database}] From DISK = N'{big}' WITH  STANDBY = N'{big}.undo';", other) { CommandTimeout = 0 };
        Task running = command.ExecuteNonQueryAsync(cancel.Token);
        // Waits up to 50 times 100 ms, about 5 seconds, until IsRestoreCurrentlyRunning sees the
        // other restore.
        for (int i = 0; i < 50 && !Processor.IsRestoreCurrentlyRunning(); i++) await Task.Delay(100);

        await Processor.ProcessLogFilesForRestore();

        // The file stays, nothing is listed and no restore session is marked active.
        Assert.Single(Directory.GetFiles(unzipped));
        Assert.Empty(RestoredList());
        Assert.False(Helpers.SessionSummary.RestoreIsActive);
        // Cancelling ends the other restore, and its exception shows that it was still running,
        // not finished, when the processor looked.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<Exception>(() => running);
    }

    [Fact]
    public async Task KillDBConnections_EndsOtherProgramsSessionsOnTheDatabase_AndKeepsRestoreMDs()
    {
        await ConfigureRestore();
        // Three sessions: another program on the target database, RestoreMD's own on it, and
        // another program on master.
        using var other = Connect("SSMS", Database);
        using var own = Connect("RestoreMD", Database);
        using var elsewhere = Connect("SSMS", "master");
        foreach (var conn in new[] { other, own, elsewhere }) conn.Open();
        // The SPID is read before the kill so that the status text can be matched against it.
        int otherSpid = Convert.ToInt32(new SqlCommand("SELECT @@SPID", other).ExecuteScalar());

        Processor.KillDBConnections();

        // Only the other program's session on the target database is gone.
        Assert.ThrowsAny<SqlException>(() => new SqlCommand("SELECT @@SPID", other).ExecuteScalar());
        Assert.NotNull(new SqlCommand("SELECT @@SPID", own).ExecuteScalar());
        Assert.NotNull(new SqlCommand("SELECT @@SPID", elsewhere).ExecuteScalar());
        // The status entry names the killed SPID and a host list that includes this machine.
        Assert.Contains(Helpers.dicStatus.Values, s => s.StartsWith($"Kill List kill {otherSpid};") && s.Contains("/ Host List " + Environment.MachineName + ";"));
    }
}
