using System.Windows.Forms;

namespace RestoreMD.UI;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Directory.CreateDirectory("C:\\ProgramData\\RestoreMD");
        Directory.CreateDirectory("C:\\ProgramData\\RestoreMD\\Logs");
        var openConfig = args.Contains("--configure", StringComparer.OrdinalIgnoreCase);
        ApplicationConfiguration.Initialize();
        Application.Run(new TrayApplicationContext(openConfig));
    }
}
