/*
 * Enables visual styles and GDI+ text rendering off, before any window is created.
 */
using System.Windows.Forms;
using System.ServiceProcess;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
