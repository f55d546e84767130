/*
 * Reads and writes the settings JSON as a JObject tree: ReadRoot loads the whole document,
 * GetEffectiveSection takes its "RestoreMD" object, and Write saves the root indented after
 * creating the root folder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RestoreMD.UI;

internal static class AppSettingsFile
{
    public const string SectionName = "RestoreMD";
    public const string JobsName = "Jobs";

    private static string ReadText(string path)
    {
        // FileShare.ReadWrite lets this read open the file even while another process holds it
        // open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static JObject ReadRoot()
    {
        if (!File.Exists(RestoreMDPaths.AppSettingsFilePath))
        {
            return new JObject();
        }

        var raw = ReadText(RestoreMDPaths.AppSettingsFilePath);
        // A missing, empty or whitespace-only file yields an empty object, while malformed JSON
        // makes Parse throw.
        return string.IsNullOrWhiteSpace(raw) ? new JObject() : JObject.Parse(raw);
    }

    public static JObject GetEffectiveSection(JObject root)
    {
        // When the section is absent or not an object, a new detached object is returned, so edits
        // to it do not reach root.
        return root[SectionName] as JObject ?? new JObject();
    }

    public static void Write(JObject root)
    {
        Directory.CreateDirectory(RestoreMDPaths.RootPath);
        File.WriteAllText(RestoreMDPaths.AppSettingsFilePath, root.ToString(Formatting.Indented));
    }
}
