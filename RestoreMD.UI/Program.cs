/*
 * Ensures the data and log folders exist, then runs the tray context, opening the editor at once
 * if "--configure" is passed in any letter case.
 */
using System.Windows.Forms;

namespace RestoreMD.UI;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Directory.CreateDirectory(RestoreMDPaths.RootPath);
        Directory.CreateDirectory(RestoreMDPaths.LogPath);
        var openConfig = args.Contains("--configure", StringComparer.OrdinalIgnoreCase);
        ApplicationConfiguration.Initialize();
        Application.Run(new TrayApplicationContext(openConfig));
    }
}
