/*
 * Edits the RestoreMD settings through AppSettingsFile and watches the service's status and
 * progress JSON files. On load the Configuration and Schedules tabs are filled from the section
 * returned by AppSettingsFile.GetEffectiveSection. Status, progress and service state are then
 * refreshed again on every tick of the designer's 5-second timer. Each save re-reads the root from
 * disk, merges the form's values into that section, stores it under AppSettingsRootKey and writes
 * the whole root back. The _loading flag stops the change events from setting the dirty flags
 * while controls are filled. The dirty flags decide whether closing prompts and whether a save on
 * close succeeded.
 */
using Newtonsoft.Json.Linq;

namespace RestoreMD.UI.Forms;

internal partial class ConfigEditorForm : Form
{
    /// <summary>
    /// Used only as the starting folder of the folder browser when the text box does not hold an
    /// existing directory.
    /// </summary>
    private const string DataRoot      = @"C:\ProgramData\RestoreMD";
    /// <summary>
    /// Shown in status text and checked with File.Exists; reading and writing the settings go
    /// through AppSettingsFile.
    /// </summary>
    private const string SettingsFile  = @"C:\ProgramData\RestoreMD\appsettings.json";
    /// <summary>
    /// Re-read on every refresh; when it is absent the list is cleared and the session shows as
    /// idle.
    /// </summary>
    private const string StatusFile    = @"C:\ProgramData\RestoreMD\Logs\StatusFile.json";
    private const string ProgressFile  = @"C:\ProgramData\RestoreMD\Logs\CurrentProgress.json";

    /// <summary>
    /// Key under which each save stores the merged section in the root object before writing it.
    /// </summary>
    private const string AppSettingsRootKey = "RestoreMD";

    /// <summary>
    /// True while LoadConfig or LoadSchedules fill controls, so the change handlers wired in the
    /// designer do not mark anything dirty.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Cleared after a load and after a successful save; FormClosing reads it both to decide
    /// whether to prompt and to detect a failed save.
    /// </summary>
    private bool _configDirty;
    private bool _schedulesDirty;
    /// <summary>
    /// Jobs object from the file. Entries for ids that are not in the grid stay in it and are
    /// written back unchanged by SaveSchedules.
    /// </summary>
    private JObject? _scheduleJson;

    public ConfigEditorForm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// FileShare.ReadWrite lets the open succeed while another process has the file open for
    /// writing; a half-written file then fails to parse and is absorbed by the callers' catch
    /// blocks.
    /// </summary>
    private static string ReadAllTextShared(string path)
    {
        using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using StreamReader sr = new(fs);
        return sr.ReadToEnd();
    }

    /// <summary>
    /// The auth-type handler is attached before LoadConfig, so selecting the stored auth type
    /// already updates the credential fields. The timer starts last, so the first tick comes after
    /// the initial fill.
    /// </summary>
    private void ConfigEditorForm_Load(object? sender, EventArgs e)
    {
        comboBoxSqlAuthType.SelectedIndexChanged += (_, _) => UpdateSqlCredentialFieldsEnabled();
        buttonBrowseZipDownloadPath.Click += delegate { BrowseForFolder(textBoxZipDownloadPath); };
        buttonBrowseUnZipPath.Click += delegate { BrowseForFolder(textBoxUnZipPath); };

        LoadConfig();
        LoadSchedules();
        RefreshStatus();
        RefreshProgress();
        UpdateServiceStatus();
        timerRefresh.Start();
    }

    private void ConfigEditorForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // With nothing dirty the form closes without a prompt.
        if (!_configDirty && !_schedulesDirty)
        {
            return;
        }

        DialogResult result = MessageBox.Show(
            "You have unsaved changes. Save before closing?",
            "RestoreMD", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

        if (result == DialogResult.Cancel)
        {
            e.Cancel = true;
            return;
        }

        // Choosing No closes the form and discards the edits. Choosing Yes saves each dirty tab.
        if (result == DialogResult.Yes)
        {
            if (_configDirty)
            {
                SaveConfig();
            }

            if (_schedulesDirty)
            {
                SaveSchedules();
            }

            // Both save methods clear their flag only on success, so a flag that is still set
            // means a save failed and the form stays open after the error box.
            if (_configDirty || _schedulesDirty)
            {
                e.Cancel = true; // save failed
            }
        }
    }

    private void OnRefreshTick(object? sender, EventArgs e)
    {
        RefreshStatus();
        RefreshProgress();
        UpdateServiceStatus();
    }

    /// <summary>
    /// Looks for the exe beside this UI's base directory. A missing file returns a fixed text, and
    /// a null FileVersion or any exception returns "unknown".
    /// </summary>
    private static string GetExeVersion(string exeFileName)
    {
        try
        {
            string exePath = Path.Combine(AppContext.BaseDirectory, exeFileName);
            if (!File.Exists(exePath))
            {
                return "not installed alongside";
            }

            return System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).FileVersion ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Runs on load and on every tick, so the versions are also re-read every 5 seconds.
    /// </summary>
    private void UpdateServiceStatus()
    {
        string versionText =
            $"(Svc {GetExeVersion("RestoreMD.exe")} · UI {GetExeVersion("RestoreMD.UI.exe")})";

        try
        {
#pragma warning disable CA1416
            using System.ServiceProcess.ServiceController sc =
                new System.ServiceProcess.ServiceController("RestoreMD");
            // Reading Status for a service name that does not exist throws
            // InvalidOperationException, which is shown as Not Installed.
            System.ServiceProcess.ServiceControllerStatus status = sc.Status;
            labelServiceStatus.Text = $"RestoreMD: {status}  {versionText}";
            // Green only for Running; every other state, including StartPending, is shown in red.
            labelServiceStatus.ForeColor = status == System.ServiceProcess.ServiceControllerStatus.Running
                ? Color.DarkGreen
                : Color.DarkRed;
#pragma warning restore CA1416
        }
        catch (InvalidOperationException)
        {
            labelServiceStatus.Text = "RestoreMD: Not Installed  " + versionText;
            labelServiceStatus.ForeColor = SystemColors.GrayText;
        }
        catch (Exception exception)
        {
            labelServiceStatus.Text = $"RestoreMD: {exception.Message}  " + versionText;
            labelServiceStatus.ForeColor = SystemColors.GrayText;
        }
    }

    // ------------------------------------------------------------------
    // Configuration tab
    // ------------------------------------------------------------------

    private void LoadConfig()
    {
        // The finally block resets _loading and clears _configDirty even if filling a control
        // throws.
        _loading = true;
        try
        {
            // If reading or parsing fails the section stays empty, so every field takes its
            // default: blank text, 21 days, port 62018 and Domain auth.
            JObject section = new();
            bool parseFailed = false;

            try
            {
                section = AppSettingsFile.GetEffectiveSection(AppSettingsFile.ReadRoot());
            }
            catch (Exception ex)
            {
                SetConfigStatus($"Parse error: {ex.Message}", isError: true);
                parseFailed = true;
            }

            textBoxSiteName.Text              = section.Value<string>("SiteName") ?? String.Empty;
            textBoxAzureBlobUrl.Text          = section.Value<string>("AzureBlobURL") ?? String.Empty;
            textBoxAzureBlobContainer.Text    = section.Value<string>("AzureBlobContainer") ?? String.Empty;
            textBoxZipDownloadPath.Text       = section.Value<string>("ZipDownloadPath") ?? String.Empty;
            textBoxUnZipPath.Text             = section.Value<string>("UnZipPath") ?? String.Empty;
            textBoxZipFilePrefix.Text         = section.Value<string>("ZipFilePrefix") ?? String.Empty;
            // The value is clamped to the control's 1..3650 range because an out-of-range Value
            // assignment throws. For example "0" gives 1, "5000" gives 3650 and "abc" gives 21.
            numericDaysToRetainZipFile.Value  = Int32.TryParse(section.Value<string>("DaysToRetainZipFile"), out int daysVal)
                ? Math.Min(Math.Max(daysVal, 1), 3650)
                : 21;
            textBoxRestoreSqlServer.Text      = section.Value<string>("RestoreSQLServer") ?? String.Empty;
            textBoxRestoreDatabase.Text       = section.Value<string>("RestoreDatabase") ?? String.Empty;
            textBoxStandbyUndoFile.Text       = section.Value<string>("StandbyUndoFile") ?? String.Empty;
            // Same clamping for the port: "70000" gives 65535, and a missing value gives 62018.
            numericListenPort.Value           = Int32.TryParse(section.Value<string>("ListenPort"), out int portVal)
                ? Math.Min(Math.Max(portVal, 1), 65535)
                : 62018;
            string? sqlAuthType               = section.Value<string>("SQLAuthType");
            // Only "SQL", in any letter case, selects SQL; a missing or other value selects
            // Domain.
            comboBoxSqlAuthType.SelectedItem  = String.Equals(sqlAuthType, "SQL", StringComparison.OrdinalIgnoreCase) ? "SQL" : "Domain";
            textBoxSqlServerUser.Text         = section.Value<string>("SQLServerUser") ?? String.Empty;
            textBoxSqlServerPassword.Text     = section.Value<string>("SQLServerPassword") ?? String.Empty;
            textBoxRabbitMQEndpoints.Text     = section.Value<string>("RabbitMQEndpoints") ?? String.Empty;
            textBoxRabbitMQUserName.Text      = section.Value<string>("RabbitMQUserName") ?? String.Empty;
            textBoxRabbitMQPassword.Text      = section.Value<string>("RabbitMQPassword") ?? String.Empty;

            // Called directly because assigning SelectedItem raises no event when the index does
            // not change.
            UpdateSqlCredentialFieldsEnabled();
            // Skipped after a parse error so that the error message stays on the label.
            if (!parseFailed)
                SetConfigStatus(File.Exists(SettingsFile)
                        ? SettingsFile
                        : $"Settings file not found — a new file will be created on Save: {SettingsFile}",
                    isError: false);
        }
        finally
        {
            _loading = false;
            _configDirty = false;
        }
    }

    /// <summary>
    /// The user and password boxes are only disabled for Domain auth; their contents are kept and
    /// are still saved.
    /// </summary>
    private void UpdateSqlCredentialFieldsEnabled()
    {
        bool isSql = String.Equals(comboBoxSqlAuthType.SelectedItem as string, "SQL", StringComparison.OrdinalIgnoreCase);
        textBoxSqlServerUser.Enabled = isSql;
        textBoxSqlServerPassword.Enabled = isSql;
    }

    private void OnSaveConfigClick(object? sender, EventArgs e) => SaveConfig();

    /// <summary>
    /// FormClosing checks _configDirty afterwards instead of this return value.
    /// </summary>
    private bool SaveConfig()
    {
        try
        {
            // All text is trimmed except the two passwords, whose leading and trailing spaces are
            // kept.
            JObject fields = new()
            {
                ["SiteName"]              = textBoxSiteName.Text.Trim(),
                ["ZipDownloadPath"]       = textBoxZipDownloadPath.Text.Trim(),
                ["UnZipPath"]             = textBoxUnZipPath.Text.Trim(),
                ["ZipFilePrefix"]         = textBoxZipFilePrefix.Text.Trim(),
            };
            // Numbers are stored as strings, the form LoadConfig parses back; a value of 21 is
            // written as "21".
            fields["DaysToRetainZipFile"]   = ((int)numericDaysToRetainZipFile.Value).ToString();
            fields["RestoreSQLServer"]      = textBoxRestoreSqlServer.Text.Trim();
            fields["RestoreDatabase"]       = textBoxRestoreDatabase.Text.Trim();
            fields["StandbyUndoFile"]       = textBoxStandbyUndoFile.Text.Trim();
            fields["ListenPort"]            = ((int)numericListenPort.Value).ToString();
            fields["SQLServerUser"]         = textBoxSqlServerUser.Text.Trim();
            fields["SQLServerPassword"]     = textBoxSqlServerPassword.Text;
            fields["SQLAuthType"]           = comboBoxSqlAuthType.SelectedItem as string ?? "Domain";
            fields["AzureBlobURL"]          = textBoxAzureBlobUrl.Text.Trim();
            fields["AzureBlobContainer"]    = textBoxAzureBlobContainer.Text.Trim();
            fields["RabbitMQEndpoints"]     = textBoxRabbitMQEndpoints.Text.Trim();
            fields["RabbitMQUserName"]      = textBoxRabbitMQUserName.Text.Trim();
            fields["RabbitMQPassword"]      = textBoxRabbitMQPassword.Text;

            // The root is read fresh at save time, so keys already on disk, including the jobs
            // object, are kept. Only the field names listed above are overwritten in the section.
            JObject root = AppSettingsFile.ReadRoot();
            JObject backing = AppSettingsFile.GetEffectiveSection(root);
            foreach (JProperty property in fields.Properties())
            {
                backing[property.Name] = property.Value;
            }
            root[AppSettingsRootKey] = backing;

            AppSettingsFile.Write(root);

            // Reached only after Write returns, so an exception leaves the flag set.
            _configDirty = false;
            SetConfigStatus($"Saved — {SettingsFile}", isError: false);

            return true;
        }
        catch (Exception ex)
        {
            SetConfigStatus($"Save failed: {ex.Message}", isError: true);
            MessageBox.Show($"Save failed:\n{ex.Message}", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

            return false;
        }
    }

    private void MarkConfigDirty()
    {
        if (_loading)
        {
            return;
        }

        _configDirty = true;
    }

    private void SetConfigStatus(string msg, bool isError)
    {
        labelConfigStatus.ForeColor = isError ? Color.DarkRed : SystemColors.GrayText;
        labelConfigStatus.Text = msg;
    }

    /// <summary>
    /// Picking a folder sets target.Text, which raises TextChanged and marks the configuration
    /// dirty; Cancel leaves the text unchanged.
    /// </summary>
    private static void BrowseForFolder(TextBox target)
    {
        using FolderBrowserDialog dialog = new FolderBrowserDialog();
        dialog.SelectedPath = Directory.Exists(target.Text)
            ? target.Text
            : DataRoot;
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            target.Text = dialog.SelectedPath;
        }
    }

    // ------------------------------------------------------------------
    // Status tab
    // ------------------------------------------------------------------

    private void RefreshStatus()
    {
        // Runs on load and on every tick. Any read or parse error leaves the previous list and
        // session on screen until the next tick.
        try
        {
            if (!File.Exists(StatusFile))
            {
                listViewStatus.Items.Clear();
                ShowIdleSession();
                return;
            }

            string json = ReadAllTextShared(StatusFile);
            JObject root = JObject.Parse(json);

            // Status writes may be wrapped as {"Message": "...", "Log": {...}, "Summary": {...}}.
            // Support that shape and fall back to treating the root itself as the log map.
            JObject? logMap = (root["Log"] as JObject) ?? (root.ContainsKey("Summary") ? null : root);
            JObject? summaryObj = root["Summary"] as JObject;
            IEnumerable<JProperty> properties = logMap?.Properties()
                                                ?? Enumerable.Empty<JProperty>();

            // Names that do not parse as dates get DateTime.MinValue, sort last and are shown as
            // "?". Only the newest 200 entries are kept.
            List<(DateTime Time, string Message)> entries = properties
                .Select(p => (DateTime.TryParse(p.Name, out DateTime t) ? t : DateTime.MinValue, p.Value?.ToString() ?? String.Empty))
                .OrderByDescending(x => x.Item1)
                .Take(200)
                .ToList();

            // BeginUpdate and EndUpdate keep the list from repainting for each row while it is
            // rebuilt.
            listViewStatus.BeginUpdate();
            listViewStatus.Items.Clear();
            foreach ((DateTime time, string message) in entries)
            {
                ListViewItem item = new(time == DateTime.MinValue ? "?" : time.ToString("yyyy-MM-dd HH:mm:ss"));
                item.SubItems.Add(message);
                listViewStatus.Items.Add(item);
            }
            listViewStatus.EndUpdate();

            RefreshSession(summaryObj);
        }
        catch
        {
            // silent fail — file may be mid-write; next tick retries
        }
    }

    /// <summary>
    /// Missing flags default to false, missing counts to 0 and missing times to a dash. A token of
    /// the wrong type throws into RefreshStatus's catch block.
    /// </summary>
    private void RefreshSession(JObject? summaryObj)
    {
        if (summaryObj == null)
        {
            ShowIdleSession();
            return;
        }

        bool restoreActive = summaryObj.Value<bool?>("RestoreIsActive") ?? false;
        bool downloadActive = summaryObj.Value<bool?>("DownloadIsActive") ?? false;
        int filesDownloaded = summaryObj.Value<int?>("FilesDownloaded") ?? 0;
        int filesRestored = summaryObj.Value<int?>("FilesRestored") ?? 0;

        DateTime? downloadStart = summaryObj.Value<DateTime?>("DownloadStartTime");
        DateTime? downloadEnd = summaryObj.Value<DateTime?>("DownloadEndTime");
        DateTime? restoreStart = summaryObj.Value<DateTime?>("RestoreStartTime");
        DateTime? restoreEnd = summaryObj.Value<DateTime?>("RestoreEndTime");

        bool anyActive = restoreActive || downloadActive;

        // Both flags set gives "Downloading & Restoring"; otherwise download takes precedence over
        // restore, and neither gives "Idle".
        labelSessionState.Text = restoreActive && downloadActive
            ? "Downloading & Restoring"
            : downloadActive
                ? "Downloading"
                : restoreActive
                    ? "Restoring"
                    : "Idle";
        labelSessionState.ForeColor = anyActive ? Color.DarkGreen : SystemColors.ControlText;

        labelSessionCounts.Text = $"Downloaded: {filesDownloaded}    Restored: {filesRestored}";
        labelDownloadTimes.Text =
            $"Download — Started: {FormatTime(downloadStart)}    Ended: {FormatTime(downloadEnd)}";
        labelSessionTimes.Text =
            $"Restore — Started: {FormatTime(restoreStart)}    Ended: {FormatTime(restoreEnd)}";
    }

    private static string FormatTime(DateTime? value) =>
        value.HasValue ? value.Value.ToString("yyyy-MM-dd HH:mm:ss") : "—";

    private void ShowIdleSession()
    {
        labelSessionState.Text = "Idle";
        labelSessionState.ForeColor = SystemColors.ControlText;
        labelSessionCounts.Text = "Downloaded: 0    Restored: 0";
        labelDownloadTimes.Text = "Download — Started: —    Ended: —";
        labelSessionTimes.Text = "Restore — Started: —    Ended: —";
    }

    /// <summary>
    /// Progress is shown only while IsActive is true; a missing file or a false or missing IsActive
    /// shows the idle view.
    /// </summary>
    private void RefreshProgress()
    {
        try
        {
            if (!File.Exists(ProgressFile))
            {
                ShowIdleProgress();
                return;
            }

            JObject root = JObject.Parse(ReadAllTextShared(ProgressFile));
            if (!(root.Value<bool?>("IsActive") ?? false))
            {
                ShowIdleProgress();
                return;
            }

            string blobName = root.Value<string>("BlobName") ?? String.Empty;
            long bytesTransferred = root.Value<long?>("BytesTransferred") ?? 0;
            long totalBytes = root.Value<long?>("TotalBytes") ?? 0;
            int percent = root.Value<int?>("Percent") ?? 0;

            labelProgressBlobName.Text = blobName;
            // Clamped because a ProgressBar with the default 0..100 range throws on values outside
            // it.
            progressBarDownload.Value = Math.Min(Math.Max(percent, 0), 100);
            // Integer division truncates to whole megabytes: 1,572,864 bytes shows as 1 MB.
            labelProgressDetail.Text = $"{bytesTransferred / 1048576} MB / {totalBytes / 1048576} MB ({percent}%)";
        }
        catch
        {
            // silent fail — file may be mid-write
        }
    }

    private void ShowIdleProgress()
    {
        labelProgressBlobName.Text = "Idle";
        progressBarDownload.Value = 0;
        labelProgressDetail.Text = String.Empty;
    }

    // ------------------------------------------------------------------
    // Schedules tab
    // ------------------------------------------------------------------

    private static readonly string[] KnownJobIds =
    {
        "ReadConfigFile", "SendHeartbeat", "DownloadZipFiles",
        "ProcessLogFilesForRestore", "PruneZipDownloads", "SendStatusEmail",
        "PostStatusToSlack"
    };

    private static readonly Dictionary<string, string> DefaultCronByJobId = new()
    {
        ["ReadConfigFile"]             = "*/5 * * * *",
        ["SendHeartbeat"]              = "*/2 * * * *",
        ["DownloadZipFiles"]           = "*/15 0-5,23 * * *",
        ["ProcessLogFilesForRestore"]  = "*/30 * * * *",
        ["PruneZipDownloads"]          = "30 5-7 * * *",
        ["SendStatusEmail"]            = "0 8 * * *",
        ["PostStatusToSlack"]          = "0 8 * * *",
    };

    /// <summary>
    /// The grid always has one row per KnownJobIds id, in that order, whatever the file contains. A
    /// missing Activate value shows as active.
    /// </summary>
    private void LoadSchedules()
    {
        _loading = true;
        try
        {
            _scheduleJson = new JObject();
            bool parseFailed = false;

            try
            {
                _scheduleJson = AppSettingsFile.GetEffectiveSection(AppSettingsFile.ReadRoot())[AppSettingsFile.JobsName] as JObject ?? new JObject();
            }
            catch (Exception ex)
            {
                SetSchedulesStatus($"Parse error: {ex.Message}", isError: true);
                parseFailed = true;
            }

            // Clearing and adding rows happens under _loading, so any CellValueChanged it raises
            // does not mark the schedules dirty.
            dataGridViewSchedules.Rows.Clear();
            foreach (string jobId in KnownJobIds)
            {
                JObject? entry = _scheduleJson[jobId] as JObject;
                string cron = entry?.Value<string>("CronSchedule") ?? DefaultCronByJobId[jobId];
                bool active = entry?.Value<bool?>("Activate") ?? true;
                dataGridViewSchedules.Rows.Add(jobId, cron, active);
            }

            // Skipped after a parse error so that the error text stays visible.
            if (!parseFailed)
                SetSchedulesStatus(File.Exists(SettingsFile) ? SettingsFile
                    : "Settings file not found — default schedules shown; a new file will be created on Save.",
                    isError: false);
        }
        finally
        {
            _loading = false;
            _schedulesDirty = false;
        }
    }

    private void OnSaveSchedulesClick(object? sender, EventArgs e) => SaveSchedules();

    /// <summary>
    /// FormClosing checks _schedulesDirty afterwards instead of this return value.
    /// </summary>
    private bool SaveSchedules()
    {
        try
        {
            dataGridViewSchedules.EndEdit(); // commit in-progress cell edit before reading values

            _scheduleJson ??= new JObject();
            foreach (DataGridViewRow row in dataGridViewSchedules.Rows)
            {
                // Rows with a blank job id are skipped.
                string? jobId = row.Cells["colJobId"].Value?.ToString();
                if (String.IsNullOrWhiteSpace(jobId))
                {
                    continue;
                }

                string cron = row.Cells["colCronSchedule"].Value?.ToString()?.Trim() ?? String.Empty;
                // An unchecked cell yields false; a cell that never got a value counts as active.
                bool active = row.Cells["colActivate"].Value as bool? ?? true;
                // Each job entry is replaced whole, so other properties that entry had in the file
                // are not carried over.
                _scheduleJson[jobId] = new JObject { ["CronSchedule"] = cron, ["Activate"] = active };
            }

            // Only the jobs key is replaced in the freshly read section. Unsaved edits on the
            // Configuration tab are not written by this save.
            JObject root = AppSettingsFile.ReadRoot();
            JObject section = AppSettingsFile.GetEffectiveSection(root);
            section[AppSettingsFile.JobsName] = _scheduleJson;
            root[AppSettingsRootKey] = section;
            AppSettingsFile.Write(root);

            // Cleared only after Write succeeds, so that FormClosing can detect a failure.
            _schedulesDirty = false;
            SetSchedulesStatus(
                "Saved — RestoreMD picks up schedule changes on its next Internal_ResetSchedule cycle (every 20 min).",
                isError: false);

            return true;
        }
        catch (Exception ex)
        {
            SetSchedulesStatus($"Save failed: {ex.Message}", isError: true);
            MessageBox.Show($"Save failed:\n{ex.Message}", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

            return false;
        }
    }

    /// <summary>
    /// Fired by the grid's CellValueChanged and ignored while LoadSchedules fills the rows.
    /// </summary>
    private void MarkSchedulesDirty()
    {
        if (_loading)
        {
            return;
        }

        _schedulesDirty = true;
    }

    private void SetSchedulesStatus(string msg, bool isError)
    {
        labelSchedulesStatus.ForeColor = isError ? Color.DarkRed : SystemColors.GrayText;
        labelSchedulesStatus.Text = msg;
    }
}
