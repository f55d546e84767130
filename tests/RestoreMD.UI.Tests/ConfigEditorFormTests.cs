/*
 * Exercises the editor form's configuration, status and schedule tabs by writing the JSON files it
 * reads at fixed ProgramData paths, calling its private load, refresh and save methods through
 * reflection, and then checking its private controls or the settings file it rewrote. Each test
 * writes its fixture, creates the form, calls the methods and asserts. All tests share these files
 * on disk, which is why the assembly turns off test parallelization.
 */
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using RestoreMD.UI.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestoreMD.UI.Tests;

/// <summary>The editor's three tabs against the files the service writes, in the working directory.</summary>
public class ConfigEditorFormTests
{
    private const string SettingsFile = @"C:\ProgramData\RestoreMD\appsettings.json";
    private const string StatusFile = @"C:\ProgramData\RestoreMD\Logs\StatusFile.json";
    private const string ProgressFile = @"C:\ProgramData\RestoreMD\Logs\CurrentProgress.json";

    /// <summary>
    /// Reads a private instance field, usually a control, by name. A misspelled name gives null,
    /// and the null-forgiving operators turn that into a NullReferenceException rather than a clear
    /// message.
    /// </summary>
    private static T Field<T>(ConfigEditorForm form, string name) =>
        (T)typeof(ConfigEditorForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Invokes a parameterless private method and returns its boxed result, so the save methods'
    /// bool comes back as object and void methods give null. Exceptions thrown inside arrive
    /// wrapped in TargetInvocationException.
    /// </summary>
    private static object? Call(ConfigEditorForm form, string name) =>
        typeof(ConfigEditorForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);

    /// <summary>
    /// Re-reads the file from disk on every call, so assertions see what the save actually wrote.
    /// </summary>
    private static JObject Settings() => JObject.Parse(File.ReadAllText(SettingsFile));

    [Fact]
    public void Configuration_LoadThenSave_WritesTheChangedField_AndKeepsOtherKeysAndJobs()
    {
        // The fixture holds keys the form has no control for (Extra, Logging, Jobs), so the later
        // assertions prove that saving merges into the existing JSON instead of replacing it.
        File.WriteAllText(SettingsFile, @"{ ""Logging"": { ""Level"": ""Warning"" },
            ""RestoreMD"": { ""SiteName"": ""Old Site"", ""SQLAuthType"": ""SQL"", ""SQLServerUser"": ""sa"", ""DaysToRetainZipFile"": ""9"",
                             ""Extra"": ""keep me"", ""Jobs"": { ""SendHeartbeat"": { ""CronSchedule"": ""*/2 * * * *"", ""Activate"": true } } } }");
        using var form = new ConfigEditorForm();
        Call(form, "LoadConfig");
        Assert.Equal("Old Site", Field<TextBox>(form, "textBoxSiteName").Text);
        // With SQLAuthType set to "SQL", the user box is expected to be enabled. Once defaults
        // apply, the later check expects it disabled.
        Assert.True(Field<TextBox>(form, "textBoxSqlServerUser").Enabled);
        Assert.Equal(9, Field<NumericUpDown>(form, "numericDaysToRetainZipFile").Value);

        Field<TextBox>(form, "textBoxSiteName").Text = "New Site";
        Assert.Equal(true, Call(form, "SaveConfig"));

        var saved = Settings();
        Assert.Equal("New Site", (string?)saved["RestoreMD"]!["SiteName"]);
        // The numeric control shows 9, but the saved value stays the string "9", the same type the
        // input had.
        Assert.Equal("9", (string?)saved["RestoreMD"]!["DaysToRetainZipFile"]);
        Assert.Equal("sa", (string?)saved["RestoreMD"]!["SQLServerUser"]);
        Assert.Equal("keep me", (string?)saved["RestoreMD"]!["Extra"]);
        Assert.Equal("Warning", (string?)saved["Logging"]!["Level"]);
        Assert.Equal("*/2 * * * *", (string?)saved["RestoreMD"]!["Jobs"]!["SendHeartbeat"]!["CronSchedule"]);

        // Deleting the file makes LoadConfig fall back to defaults: the listen port shows 62018
        // and the SQL user box is disabled.
        File.Delete(SettingsFile);
        Call(form, "LoadConfig");
        Assert.Equal(62018, Field<NumericUpDown>(form, "numericListenPort").Value);
        Assert.False(Field<TextBox>(form, "textBoxSqlServerUser").Enabled);
    }

    [Fact]
    public void Status_ShowsLogNewestFirst_TheSummary_AndAnActiveDownload()
    {
        // StatusFile.json as Helpers.WriteStatusFile writes it, CurrentProgress.json as Processor.WriteDownloadProgress does.
        File.WriteAllText(StatusFile, @"{
  ""Summary"": { ""FilesDownloaded"": 2, ""FilesRestored"": 1, ""DownloadStartTime"": ""2026-12-01T01:00:00.000000+00:00"",
    ""DownloadEndTime"": null, ""DownloadIsActive"": true, ""RestoreStartTime"": null, ""RestoreEndTime"": null, ""RestoreIsActive"": false },
  ""Log"": { ""2026-12-01T01:00:00.000000+00:00"": ""older entry"", ""2026-12-01T02:00:00.000000+00:00"": ""newer entry"" }
}");
        File.WriteAllText(ProgressFile, @"{""BlobName"":""LOG_20261201_010000_1.zip"",""BytesTransferred"":3145728,""TotalBytes"":6291456,""Percent"":50,""LastUpdateTime"":""2026-12-01T01:00:05Z"",""IsActive"":true}");
        using var form = new ConfigEditorForm();

        Call(form, "RefreshStatus");
        Call(form, "RefreshProgress");

        var items = Field<ListView>(form, "listViewStatus").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text);
        // The file lists the older entry first, yet the expected order is newest first, so the
        // order comes from the timestamp keys, not the file order.
        Assert.Equal(new[] { "newer entry", "older entry" }, items);
        Assert.Equal("Downloading", Field<Label>(form, "labelSessionState").Text);
        Assert.Equal("Downloaded: 2    Restored: 1", Field<Label>(form, "labelSessionCounts").Text);
        Assert.Equal("LOG_20261201_010000_1.zip", Field<Label>(form, "labelProgressBlobName").Text);
        Assert.Equal(50, Field<ProgressBar>(form, "progressBarDownload").Value);
        // Worked example: 3145728 / 1048576 = 3 and 6291456 / 1048576 = 6, and Percent 50 also
        // sets the bar.
        Assert.Equal("3 MB / 6 MB (50%)", Field<Label>(form, "labelProgressDetail").Text);

        // An inactive record with an empty blob name makes the name label read "Idle".
        File.WriteAllText(ProgressFile, @"{""BlobName"":"""",""BytesTransferred"":0,""TotalBytes"":0,""Percent"":0,""IsActive"":false}");
        Call(form, "RefreshProgress");
        Assert.Equal("Idle", Field<Label>(form, "labelProgressBlobName").Text);
    }

    [Fact]
    public void Schedules_ShowDefaultsForMissingJobs_AndSaveKeepsEntriesNotListed()
    {
        File.WriteAllText(SettingsFile, @"{ ""RestoreMD"": { ""SiteName"": ""S"", ""Jobs"": {
            ""SendHeartbeat"": { ""CronSchedule"": ""*/7 * * * *"", ""Activate"": false },
            ""CustomJob"": { ""CronSchedule"": ""0 1 * * *"", ""Activate"": true } } } }");
        using var form = new ConfigEditorForm();
        Call(form, "LoadSchedules");

        // IsNewRow skips the grid's blank entry row. ToDictionary keys on the job name in column 0
        // and would throw on duplicate names.
        var rows = Field<DataGridView>(form, "dataGridViewSchedules").Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow).ToDictionary(r => (string)r.Cells[0].Value, r => r);
        // Seven rows are expected. SendHeartbeat keeps its file values, while jobs absent from the
        // file, such as DownloadZipFiles and PostStatusToSlack, show default schedules.
        Assert.Equal(7, rows.Count);
        Assert.Equal("*/7 * * * *", rows["SendHeartbeat"].Cells[1].Value);
        Assert.Equal(false, rows["SendHeartbeat"].Cells[2].Value);
        Assert.Equal("*/15 0-5,23 * * *", rows["DownloadZipFiles"].Cells[1].Value);
        Assert.Equal("0 8 * * *", rows["PostStatusToSlack"].Cells[1].Value);

        rows["ProcessLogFilesForRestore"].Cells[1].Value = "*/10 * * * *";
        // Only the edited schedule should change. CustomJob and SiteName are checked afterwards to
        // prove other entries survive the save.
        Assert.Equal(true, Call(form, "SaveSchedules"));

        var jobs = Settings()["RestoreMD"]!["Jobs"]!;
        Assert.Equal("*/10 * * * *", (string?)jobs["ProcessLogFilesForRestore"]!["CronSchedule"]);
        Assert.Equal("0 1 * * *", (string?)jobs["CustomJob"]!["CronSchedule"]);
        Assert.Equal("S", (string?)Settings()["RestoreMD"]!["SiteName"]);
    }
}
