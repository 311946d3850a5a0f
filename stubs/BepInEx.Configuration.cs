// Stands in for BepInEx's config file: reads `Key = value` lines under `[Section]` headers.
namespace BepInEx.Configuration;

/// <summary>
/// Nothing is written back here; BepInEx saves bound entries and their descriptions to the file.
/// </summary>
public class ConfigFile
{
    private readonly System.Collections.Generic.Dictionary<(string, string), string> values = new();

    public ConfigFile(string path)
    {
        if (!System.IO.File.Exists(path)) return;
        string section = "";
        foreach (string raw in System.IO.File.ReadAllLines(path))
        {
            string line = raw.Trim();
            int equals = line.IndexOf('=');
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (equals > 0 && !line.StartsWith('#'))
                values[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        new ConfigEntry<T> { Value = values.TryGetValue((section, key), out string text)
            ? (T)System.Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture)
            : defaultValue };
}

public class ConfigEntry<T>
{
    public T Value { get; set; }
}
