/*
 * Fixed absolute locations under C:\ProgramData\RestoreMD for settings, logs, database and JSON
 * status and progress files, all compile-time constants rather than paths built at runtime.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Newtonsoft.Json;
using static System.Net.Mime.MediaTypeNames;

namespace RestoreMD.UI
{
    internal static class RestoreMDPaths
    {
        public const string RootPath = @"C:\ProgramData\RestoreMD";
        public const string LogPath = @"C:\ProgramData\RestoreMD\Logs";
        public const string DbPath = @"C:\ProgramData\RestoreMD\DB";
        public const string AppSettingsFilePath = @"C:\ProgramData\RestoreMD\appsettings.json";
        /// <summary>
        /// This and the progress file sit inside LogPath, so that folder has to exist before either
        /// file is written.
        /// </summary>
        public const string StatusFilePath = @"C:\ProgramData\RestoreMD\Logs\StatusFile.json";
        public const string ProgressFilePath = @"C:\ProgramData\RestoreMD\Logs\CurrentProgress.json";
    }
}
