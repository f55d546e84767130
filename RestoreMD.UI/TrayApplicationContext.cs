/*
 * Runs the app as a tray icon with no main window. The constructor registers a logon scheduled
 * task, builds the icon and its menu, and can queue the editor to open once the message loop is
 * idle. Double-clicking the icon or choosing the menu's first item opens a single
 * ConfigEditorForm, or brings an existing one to the front. Exit hides the icon before ending the
 * loop so it does not linger in the tray.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RestoreMD.UI.Forms;

namespace RestoreMD.UI;

internal class TrayApplicationContext : ApplicationContext
{
    private const string StartupTaskName = "RestoreMD UI";
    private readonly NotifyIcon _trayIcon;
    private readonly Icon _appIcon;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint hIcon);

    public TrayApplicationContext(bool openConfig = false)
    {
        EnsureStartupTask();

        _appIcon = LoadAppIcon();

        var contextMenu = new ContextMenuStrip();
        // "&&" shows as a single ampersand in the menu text.
        contextMenu.Items.Add("Edit Configuration && Status", null, OnEditConfiguration);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add("Exit", null, OnExit);

        _trayIcon = new NotifyIcon
        {
            Icon = _appIcon,
            ContextMenuStrip = contextMenu,
            Visible = true,
            Text = "RestoreMD"
        };

        _trayIcon.DoubleClick += OnEditConfiguration;

        if (openConfig)
        {
            // The handler removes itself on its first call, so the editor opens only once, after
            // the message loop has started.
            EventHandler handler = null!;
            handler = (_, _) =>
            {
                Application.Idle -= handler;
                OnEditConfiguration(this, EventArgs.Empty);
            };
            Application.Idle += handler;
        }
    }

    private void OnEditConfiguration(object? sender, EventArgs e)
    {
        var existing = Application.OpenForms.OfType<ConfigEditorForm>().FirstOrDefault();
        if (existing is not null)
        {
            existing.BringToFront();
            return;
        }

        new ConfigEditorForm().Show();
    }

    private void OnExit(object? sender, EventArgs e)
    {
        _trayIcon.Visible = false;
        Application.Exit();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _trayIcon.Dispose();
            _appIcon.Dispose();
        }
        base.Dispose(disposing);
    }

    private static void EnsureStartupTask()
    {
        try
        {
            var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return;
            }

            // Creates a task that runs at each logon with highest privileges. /f replaces any task
            // of the same name, and the path is wrapped in escaped quotes so spaces in it survive.
            var startInfo = new ProcessStartInfo
            {
                FileName = "schtasks.exe",
                Arguments = $"/create /tn \"{StartupTaskName}\" /tr \"\\\"{exePath}\\\"\" /sc onlogon /rl highest /f",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            // Blocks the constructor until schtasks finishes. Any failure is swallowed and startup
            // continues.
            process?.WaitForExit();
        }
        catch
        {
            // Best effort only.
        }
    }

    private static Icon LoadAppIcon()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream("RestoreMD.UI.RestoreMD.png");
            if (stream is null)
            {
                return SystemIcons.Application;
            }

            using var source = new Bitmap(stream);
            using var iconBitmap = new Bitmap(source, new Size(32, 32));
            // GetHicon creates an unmanaged handle. The clone holds its own copy, so the handle
            // can be destroyed right after.
            var handle = iconBitmap.GetHicon();
            var icon = (Icon)Icon.FromHandle(handle).Clone();
            DestroyIcon(handle);
            return icon;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }
}
