/*
 * Prepares the log and database folders, configures Serilog, reads the configuration dictionary,
 * and then builds an ASP.NET Core host that runs as a Windows service with Kestrel, Hangfire on
 * SQLite and optional Wolverine/RabbitMQ publishing. The configuration must be read before the
 * builder is created, because the RabbitMQ switch, listen port and site name all come from
 * Helpers.dicConfig. After Build, it loads the status dictionary, writes a start entry, loads the
 * SQL connection string and starts Initialize.MasterSchedule in the background, while app.Run
 * blocks. Any exception during startup or run is written to the status file and logged as fatal
 * before the logger is flushed.
 */
using Serilog;
using Serilog.Sinks.Humio;
using Hangfire;
using Hangfire.Storage.SQLite;
using Baksteen.Extensions.DeepCopy;
using TelteFen.RabbitMQ.Utilities.Wolverine;
using TelteFen.RabbitMQ.RestoreMD.Contracts;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting.WindowsServices;
using RestoreMD;

try
{
    // Ensure log folder exists - crucial for service account
    Directory.CreateDirectory(RestoreMDPaths.LogPath);

    // Ensure DB folder exists
    Directory.CreateDirectory(RestoreMDPaths.DbPath);

    // Only events at Error and above are kept, except from the RestoreMD.DownloadProgress source,
    // which keeps Information and above. The file sink rolls daily, caps each file at 1 GiB and
    // keeps 14 files.
    Log.Logger = new LoggerConfiguration()
        .WriteTo.File(RestoreMDPaths.SerilogLogFilePath, Serilog.Events.LogEventLevel.Verbose, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1073741824, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
        .WriteTo.HumioSink(new HumioSinkConfiguration
        {
            IngestToken = "YOUR_HUMIO_INGEST_TOKEN",
            BatchSizeLimit = 50,
            Period = TimeSpan.FromSeconds(5),
            Url = "https://cloud.community.humio.com",
            Tags =
            [
                new KeyValuePair<string, string>("application", "RestoreMD"),
                new KeyValuePair<string, string>("version", TelteFen.Tools.Util.GetAppVersionNumber()),
                new KeyValuePair<string, string>("machine", Environment.MachineName),
                new KeyValuePair<string, string>("username", Environment.UserName)

            ]
        })
        .MinimumLevel.Error() // Global minimum
        .MinimumLevel.Override("RestoreMD.DownloadProgress", Serilog.Events.LogEventLevel.Information) // Override just for download progress
        .CreateLogger();

    await Helpers.ReadConfigFile();

    // --- Create and configure the web application builder ---
    var options = new WebApplicationOptions
    {
        Args = args,
        ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : null
    };
    // When running as a Windows service, the content root is set to the executable's folder.
    // Otherwise null leaves the default content root.
    var builder = WebApplication.CreateBuilder(options);

    builder.Host.UseSerilog();

    // Publishing is enabled only when endpoints, user name and password are all non-blank. If any
    // is blank, Wolverine is neither configured here nor initialized after Build.
    bool wolverineEnabled = !string.IsNullOrWhiteSpace(Helpers.dicConfig["RabbitMQEndpoints"]) && !string.IsNullOrWhiteSpace(Helpers.dicConfig["RabbitMQUserName"]) && !string.IsNullOrWhiteSpace(Helpers.dicConfig["RabbitMQPassword"]);  

    if(wolverineEnabled)
    {
        string rabbitUserName = Helpers.dicConfig["RabbitMQUserName"].ToString();
        string rabbitPassword = Helpers.dicConfig["RabbitMQPassword"].ToString();

        // Entries are comma-separated host or host:port values, and a missing or non-numeric port
        // falls back to 5672. For example, "mq1:5673, mq2" gives mq1 on 5673 and mq2 on 5672.
        List<RabbitMqEndpoint> rabbitMqEndpoints = Helpers.dicConfig["RabbitMQEndpoints"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(hostPort =>
        {
            var parts = hostPort.Split(':');
            string host = parts[0];
            int port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 5672;
            return new RabbitMqEndpoint(host, port, rabbitUserName, rabbitPassword);
        }).ToList();

        builder.Host.ConfigureRestoreMDPublisherFull(rabbitMqEndpoints, RestoreMDPaths.WolverineDbPath, typeof(Program).Assembly);
    }

    // The port must parse and lie between 1 and 65535, otherwise 62018 is used. "0", "70000" and
    // blank all give 62018.
    int listenPort = int.TryParse(Helpers.dicConfig["ListenPort"], out int port) && port > 0 && port < 65536 ? port : 62018;

    // Kestrel listens on all IPv4 interfaces. Body, buffer and request-line limits are raised to
    // int.MaxValue and minimum data rates are disabled, so slow transfers are not dropped, while
    // total header size stays capped at 10 KB.
    builder.WebHost.ConfigureKestrel(serverOptions =>
        {
            serverOptions.Limits.MaxConcurrentConnections = 100;
            serverOptions.Limits.MaxConcurrentUpgradedConnections = 100;
            serverOptions.Limits.MaxRequestBodySize = int.MaxValue;
            serverOptions.Limits.MaxRequestBufferSize = int.MaxValue;
            serverOptions.Limits.MaxRequestHeadersTotalSize = 10240;   // 10 KB
            serverOptions.Limits.MaxRequestLineSize = int.MaxValue;
            serverOptions.Limits.MaxResponseBufferSize = int.MaxValue;
            serverOptions.Limits.MinRequestBodyDataRate = null;
            serverOptions.Limits.MinResponseDataRate = null;
            serverOptions.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(2);
            serverOptions.Limits.RequestHeadersTimeout = TimeSpan.FromMinutes(60);
            serverOptions.Listen(System.Net.IPAddress.Any, listenPort);
        });

    // Add services to the container.
    builder.Services.AddEndpointsApiExplorer();
    builder.Services.AddSwaggerGen();
    // Configure Hangfire with file-based SQLite storage
    builder.Services.AddHangfire(x => x.UseSQLiteStorage(RestoreMDPaths.HangfireDbPath, new SQLiteStorageOptions
        {
            AutoVacuumSelected = SQLiteStorageOptions.AutoVacuum.FULL
        }).UseSimpleAssemblyNameTypeSerializer().UseRecommendedSerializerSettings()
    );

    // Add Hangfire server to run background jobs
    //// start Hangfire server
    builder.Services.AddHangfireServer((serviceProvider, options) =>
    {
        // At most ten Hangfire jobs run at once on this server.
        options.WorkerCount = 10;
        options.ServerName = "RestoreMD";
    });

    // Enable Windows service support
    builder.Host.UseWindowsService();

    // --- Build the application ---
    var app = builder.Build();

    if(wolverineEnabled)
    {
        // This needs the built service provider, so it must follow Build, and publishing in
        // Helpers is switched on only after the bus is initialized.
        WolverineMessageBus.Initialize(app.Services);
        Helpers.EnableRabbitMQPublishing();
    }

    // UseRouting
    app.UseRouting();

    // The dashboard is served at the site root and IsReadOnlyFunc returns false, so dashboard
    // users can trigger and delete jobs.
    app.UseHangfireDashboard(String.Empty, new DashboardOptions
    {
        DisplayStorageConnectionString = false,
        DashboardTitle = "RestoreMD",
        IsReadOnlyFunc = _ =>
        {
            return false;
        },
        DarkModeEnabled = true
    });

    // Configure the HTTP request pipeline.
    if (app.Environment.IsDevelopment())
    {
        app.UseSwagger();
        app.UseSwaggerUI();
    }

    await Helpers.LoaddicStatus();
    await Helpers.AddToStatusFile(DateTime.UtcNow, "Service - Started");
    Log.Warning("Started");
    // The start message is sent only once the host signals it has started, and it needs SiteName
    // in the configuration.
    app.Lifetime.ApplicationStarted.Register(() => Helpers.PublishRealtimeEvent(new RestoreMD.Messages.RestoreMDServiceStartedMessage(Environment.MachineName, Helpers.dicConfig["SiteName"].ToString(), TelteFen.Tools.Util.GetAppVersionNumber(), DateTime.UtcNow)));
    Helpers.LoadSQLConnectionString();
    // MasterSchedule runs fire-and-forget, so its exceptions are not caught by the handler below.
    _ = Task.Run(() => Initialize.MasterSchedule());
    app.Run();
}
catch (Exception ex)
{
    // The console write below still shows the exception if the logger was never set up.
    await Helpers.AddToStatusFile(DateTime.UtcNow, "Service - Terminated unexpectedly");
    Log.Fatal(ex, "Application terminated unexpectedly");
    Console.WriteLine(ex.ToString());
}
finally
{
    // Ensure all logs are flushed before exiting
    Log.CloseAndFlush();
}
