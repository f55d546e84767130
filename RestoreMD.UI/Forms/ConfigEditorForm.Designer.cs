namespace RestoreMD.UI.Forms;

internal partial class ConfigEditorForm
{
    private System.ComponentModel.IContainer components = null!;
    private TabControl tabMain = null!;
    private Label labelServiceStatus = null!;

    private TabPage tabConfig = null!;
    private TableLayoutPanel tlpConfig = null!;
    private TextBox textBoxSiteName = null!;
    private TextBox textBoxAzureBlobUrl = null!;
    private TextBox textBoxAzureBlobContainer = null!;
    private TextBox textBoxZipDownloadPath = null!;
    private Button buttonBrowseZipDownloadPath = null!;
    private TextBox textBoxUnZipPath = null!;
    private Button buttonBrowseUnZipPath = null!;
    private TextBox textBoxZipFilePrefix = null!;
    private NumericUpDown numericDaysToRetainZipFile = null!;
    private TextBox textBoxRestoreSqlServer = null!;
    private TextBox textBoxRestoreDatabase = null!;
    private TextBox textBoxStandbyUndoFile = null!;
    private NumericUpDown numericListenPort = null!;
    private ComboBox comboBoxSqlAuthType = null!;
    private TextBox textBoxSqlServerUser = null!;
    private TextBox textBoxSqlServerPassword = null!;
    private TextBox textBoxRabbitMQEndpoints = null!;
    private TextBox textBoxRabbitMQUserName = null!;
    private TextBox textBoxRabbitMQPassword = null!;
    private Button buttonSaveConfig = null!;
    private Label labelConfigStatus = null!;

    private TabPage tabStatus = null!;
    private GroupBox groupBoxSession = null!;
    private Label labelSessionState = null!;
    private Label labelSessionCounts = null!;
    private Label labelDownloadTimes = null!;
    private Label labelSessionTimes = null!;
    private GroupBox groupBoxProgress = null!;
    private Label labelProgressBlobName = null!;
    private ProgressBar progressBarDownload = null!;
    private Label labelProgressDetail = null!;
    private ListView listViewStatus = null!;
    private ColumnHeader columnHeaderTime = null!;
    private ColumnHeader columnHeaderMessage = null!;
    private System.Windows.Forms.Timer timerRefresh = null!;

    private TabPage tabSchedules = null!;
    private DataGridView dataGridViewSchedules = null!;
    private DataGridViewTextBoxColumn colJobId = null!;
    private DataGridViewTextBoxColumn colCronSchedule = null!;
    private DataGridViewCheckBoxColumn colActivate = null!;
    private Button buttonSaveSchedules = null!;
    private Label labelSchedulesStatus = null!;
    private Label labelSchedulesHint = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        tabMain = new TabControl();
        tabConfig = new TabPage();
        tabStatus = new TabPage();
        tabSchedules = new TabPage();

        // --- Configuration tab ---

        tlpConfig = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            Padding = new Padding(12)
        };
        tlpConfig.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        tlpConfig.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tlpConfig.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));

        textBoxSiteName = new TextBox { Width = 300 };
        textBoxAzureBlobUrl = new TextBox { Width = 460 };
        textBoxAzureBlobContainer = new TextBox { Width = 300 };
        textBoxZipDownloadPath = new TextBox { Width = 380 };
        buttonBrowseZipDownloadPath = new Button { Text = "Browse…", Width = 80 };
        textBoxUnZipPath = new TextBox { Width = 380 };
        buttonBrowseUnZipPath = new Button { Text = "Browse…", Width = 80 };
        textBoxZipFilePrefix = new TextBox { Width = 300 };
        numericDaysToRetainZipFile = new NumericUpDown { Width = 100, Minimum = 1, Maximum = 3650, Value = 21 };
        textBoxRestoreSqlServer = new TextBox { Width = 300 };
        textBoxRestoreDatabase = new TextBox { Width = 300 };
        textBoxStandbyUndoFile = new TextBox { Width = 460 };
        numericListenPort = new NumericUpDown { Width = 100, Minimum = 1, Maximum = 65535, Value = 62018 };
        comboBoxSqlAuthType = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
        comboBoxSqlAuthType.Items.AddRange(new object[] { "Domain", "SQL" });
        textBoxSqlServerUser = new TextBox { Width = 300 };
        textBoxSqlServerPassword = new TextBox { Width = 300, UseSystemPasswordChar = true };
        textBoxRabbitMQEndpoints = new TextBox { Width = 460 };
        textBoxRabbitMQUserName = new TextBox { Width = 300 };
        textBoxRabbitMQPassword = new TextBox { Width = 300, UseSystemPasswordChar = true };

        int row = 0;
        AddConfigRow("Site Name", textBoxSiteName, row++);
        AddConfigRow("Azure Blob URL", textBoxAzureBlobUrl, row++);
        AddConfigRow("Azure Blob Container", textBoxAzureBlobContainer, row++);
        AddConfigRow("Zip Download Path", textBoxZipDownloadPath, row++, buttonBrowseZipDownloadPath);
        AddConfigRow("UnZip Path", textBoxUnZipPath, row++, buttonBrowseUnZipPath);
        AddConfigRow("Zip File Prefix", textBoxZipFilePrefix, row++);
        AddConfigRow("Days To Retain Zip File", numericDaysToRetainZipFile, row++);
        AddConfigRow("Restore SQL Server", textBoxRestoreSqlServer, row++);
        AddConfigRow("Restore Database", textBoxRestoreDatabase, row++);
        AddConfigRow("Standby Undo File (blank = auto)", textBoxStandbyUndoFile, row++);
        AddConfigRow("Listen Port (restart required)", numericListenPort, row++);
        AddConfigRow("SQL Auth Type", comboBoxSqlAuthType, row++);
        AddConfigRow("SQL Server User", textBoxSqlServerUser, row++);
        AddConfigRow("SQL Server Password", textBoxSqlServerPassword, row++);
        AddConfigRow("RabbitMQ Endpoints", textBoxRabbitMQEndpoints, row++);
        AddConfigRow("RabbitMQ User Name", textBoxRabbitMQUserName, row++);
        AddConfigRow("RabbitMQ Password", textBoxRabbitMQPassword, row++);

        buttonSaveConfig = new Button
        {
            Text = "Save",
            Width = 100,
            Height = 32,
            Location = new Point(12, 12)
        };
        buttonSaveConfig.Click += OnSaveConfigClick;

        labelConfigStatus = new Label
        {
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Location = new Point(126, 20)
        };

        Panel configButtonPanel = new Panel { Dock = DockStyle.Bottom, Height = 56 };
        configButtonPanel.Controls.Add(buttonSaveConfig);
        configButtonPanel.Controls.Add(labelConfigStatus);

        Panel configScrollPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        configScrollPanel.Controls.Add(tlpConfig);

        tabConfig.Text = "Configuration";
        tabConfig.Controls.Add(configScrollPanel);
        tabConfig.Controls.Add(configButtonPanel);

        // --- Status tab ---

        labelProgressBlobName = new Label
        {
            AutoSize = true,
            Location = new Point(12, 16),
            Font = new Font(Font, FontStyle.Bold)
        };

        progressBarDownload = new ProgressBar
        {
            Location = new Point(12, 40),
            Width = 620,
            Height = 22
        };

        labelProgressDetail = new Label
        {
            AutoSize = true,
            Location = new Point(12, 66),
            ForeColor = SystemColors.GrayText
        };

        groupBoxProgress = new GroupBox
        {
            Text = "Current Download",
            Dock = DockStyle.Top,
            Height = 100
        };
        groupBoxProgress.Controls.Add(labelProgressBlobName);
        groupBoxProgress.Controls.Add(progressBarDownload);
        groupBoxProgress.Controls.Add(labelProgressDetail);

        labelSessionState = new Label
        {
            AutoSize = true,
            Location = new Point(12, 16),
            Font = new Font(Font, FontStyle.Bold)
        };

        labelSessionCounts = new Label
        {
            AutoSize = true,
            Location = new Point(12, 40)
        };

        labelDownloadTimes = new Label
        {
            AutoSize = true,
            Location = new Point(12, 60),
            ForeColor = SystemColors.GrayText
        };

        labelSessionTimes = new Label
        {
            AutoSize = true,
            Location = new Point(12, 78),
            ForeColor = SystemColors.GrayText
        };

        groupBoxSession = new GroupBox
        {
            Text = "Session Summary",
            Dock = DockStyle.Top,
            Height = 108
        };
        groupBoxSession.Controls.Add(labelSessionState);
        groupBoxSession.Controls.Add(labelSessionCounts);
        groupBoxSession.Controls.Add(labelDownloadTimes);
        groupBoxSession.Controls.Add(labelSessionTimes);

        columnHeaderTime = new ColumnHeader { Text = "Time", Width = 150 };
        columnHeaderMessage = new ColumnHeader { Text = "Message", Width = 460 };

        listViewStatus = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true
        };
        listViewStatus.Columns.Add(columnHeaderTime);
        listViewStatus.Columns.Add(columnHeaderMessage);

        timerRefresh = new System.Windows.Forms.Timer(components)
        {
            Interval = 5000
        };
        timerRefresh.Tick += OnRefreshTick;

        tabStatus.Text = "Status";
        tabStatus.Controls.Add(listViewStatus);
        tabStatus.Controls.Add(groupBoxProgress);
        tabStatus.Controls.Add(groupBoxSession);

        // --- Schedules tab ---

        colJobId = new DataGridViewTextBoxColumn
        {
            Name = "colJobId",
            HeaderText = "Job",
            ReadOnly = true,
            Width = 220
        };
        colCronSchedule = new DataGridViewTextBoxColumn
        {
            Name = "colCronSchedule",
            HeaderText = "Cron Schedule",
            Width = 220
        };
        colActivate = new DataGridViewCheckBoxColumn
        {
            Name = "colActivate",
            HeaderText = "Active",
            Width = 60
        };

        dataGridViewSchedules = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            EditMode = DataGridViewEditMode.EditOnEnter
        };
        dataGridViewSchedules.Columns.AddRange(colJobId, colCronSchedule, colActivate);
        dataGridViewSchedules.CellValueChanged += (_, _) => MarkSchedulesDirty();

        buttonSaveSchedules = new Button
        {
            Text = "Save",
            Width = 100,
            Height = 32,
            Location = new Point(12, 12)
        };
        buttonSaveSchedules.Click += OnSaveSchedulesClick;

        labelSchedulesStatus = new Label
        {
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Location = new Point(126, 20)
        };

        labelSchedulesHint = new Label
        {
            Dock = DockStyle.Top,
            Height = 24,
            Text = "Cron format: minute hour day month day-of-week (e.g. \"*/15 0-5,23 * * *\")",
            ForeColor = SystemColors.GrayText,
            Padding = new Padding(8, 4, 0, 0)
        };

        Panel schedulesButtonPanel = new Panel { Dock = DockStyle.Bottom, Height = 56 };
        schedulesButtonPanel.Controls.Add(buttonSaveSchedules);
        schedulesButtonPanel.Controls.Add(labelSchedulesStatus);

        tabSchedules.Text = "Schedules";
        tabSchedules.Controls.Add(dataGridViewSchedules);
        tabSchedules.Controls.Add(labelSchedulesHint);
        tabSchedules.Controls.Add(schedulesButtonPanel);

        // --- Form ---

        tabMain.Dock = DockStyle.Fill;
        tabMain.TabPages.Add(tabConfig);
        tabMain.TabPages.Add(tabStatus);
        tabMain.TabPages.Add(tabSchedules);

        labelServiceStatus = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0),
            ForeColor = SystemColors.GrayText,
            Text = "RestoreMD: checking..."
        };

        ClientSize = new Size(680, 620);
        Controls.Add(tabMain);
        Controls.Add(labelServiceStatus);
        MinimumSize = new Size(560, 480);
        Text = "RestoreMD Configuration";
        StartPosition = FormStartPosition.CenterScreen;
        Load += ConfigEditorForm_Load;
        FormClosing += ConfigEditorForm_FormClosing;
    }

    private void AddConfigRow(string label, Control control, int row, Control? extra = null)
    {
        tlpConfig.RowCount = row + 1;
        tlpConfig.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        Label lbl = new Label
        {
            Text = label,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 8, 3, 3)
        };
        tlpConfig.Controls.Add(lbl, 0, row);

        control.Margin = new Padding(3, 4, 3, 4);
        tlpConfig.Controls.Add(control, 1, row);

        if (extra != null)
        {
            extra.Margin = new Padding(3, 4, 3, 4);
            tlpConfig.Controls.Add(extra, 2, row);
        }

        RegisterDirtyEvent(control);
    }

    private void RegisterDirtyEvent(Control control)
    {
        switch (control)
        {
            case TextBox textBox:
                textBox.TextChanged += (_, _) => MarkConfigDirty();
                break;

            case NumericUpDown numericUpDown:
                numericUpDown.ValueChanged += (_, _) => MarkConfigDirty();
                break;

            case ComboBox comboBox:
                comboBox.SelectedIndexChanged += (_, _) => MarkConfigDirty();
                break;
        }
    }
}
