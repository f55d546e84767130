using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RestoreMD.UI;

internal static class AppSettingsFile
{
    public const string SectionName = "RestoreMD";
    public const string JobsName = "Jobs";

    private static string ReadText(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static JObject ReadRoot()
    {
        if (!File.Exists("C:\\ProgramData\\RestoreMD\\appsettings.json"))
        {
            return new JObject();
        }

        var raw = ReadText("C:\\ProgramData\\RestoreMD\\appsettings.json");
        return string.IsNullOrWhiteSpace(raw) ? new JObject() : JObject.Parse(raw);
    }

    public static JObject GetEffectiveSection(JObject root)
    {
        return root[SectionName] as JObject ?? new JObject();
    }

    public static void Write(JObject root)
    {
        Directory.CreateDirectory("C:\\ProgramData\\RestoreMD");
        File.WriteAllText("C:\\ProgramData\\RestoreMD\\appsettings.json", root.ToString(Formatting.Indented));
    }
}
