using System.Reflection;

namespace TelteFen.Tools
{
    public static class Util
    {
        //[version of the running program]
        public static string GetAppVersionNumber()
        {
            // GetEntryAssembly is null when called from unmanaged code, so this library's assembly
            // stands in.
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            // Version can be null, and then the zero version is returned.
            return assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        }
    }
}
