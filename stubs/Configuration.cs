// Stand-in for BepInEx's config files: reads "[Section]" and "Key = Value" lines ('#' starts a
// comment) and binds each setting to the file's value or its default.
namespace BepInEx.Configuration;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

public sealed class ConfigFile
{
    private readonly Dictionary<(string, string), string> _values = new();

    public ConfigFile(string path)
    {
        if (!File.Exists(path)) return;
        string section = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            int eq = line.IndexOf('=');
            if (line[0] == '[' && line[^1] == ']') section = line[1..^1].Trim();
            else if (eq > 0) _values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        new(_values.TryGetValue((section, key), out string? text)
            ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
            : defaultValue);
}

public sealed class ConfigEntry<T>
{
    public ConfigEntry(T value) { Value = value; }
    public T Value { get; set; }
}
