using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RestoreMD;

/// <summary>
/// Reads and writes C:\ProgramData\RestoreMD\appsettings.json, the file the UI edits
/// (RestoreMD.UI.AppSettingsFile); the service's settings live in its "RestoreMD" section.
/// </summary>
public static class AppSettingsFile
{
    public const string SectionName = "RestoreMD";
    /// <summary>
    /// Serialises Update calls within this process. It does not coordinate with other processes
    /// that write the file.
    /// </summary>
    private static readonly object fileLock = new();

    /// <summary>
    /// Runs the action on the file's root object (empty when the file is missing or blank)
    /// and writes it back indented.
    /// </summary>
    public static void Update(Action<JObject> update)
    {
        lock (fileLock)
        {
            string raw = File.Exists(RestoreMDPaths.AppSettingsFilePath) ? File.ReadAllText(RestoreMDPaths.AppSettingsFilePath) : string.Empty;
            JObject root = string.IsNullOrWhiteSpace(raw) ? new JObject() : JObject.Parse(raw);
            // If the callback throws, nothing is written and the exception reaches the caller.
            update(root);
            // Makes sure the folder exists before the first write on a new install.
            Directory.CreateDirectory(RestoreMDPaths.RootPath);
            File.WriteAllText(RestoreMDPaths.AppSettingsFilePath, root.ToString(Formatting.Indented));
        }
    }

    /// <summary>The "RestoreMD" section of the root, created when missing.</summary>
    public static JObject GetOrCreateSection(JObject root)
    {
        // A section that exists but isn't an object, such as a string, is replaced with an empty
        // object and written back.
        if (root[SectionName] is not JObject section)
        {
            section = new JObject();
            root[SectionName] = section;
        }
        return section;
    }
}
