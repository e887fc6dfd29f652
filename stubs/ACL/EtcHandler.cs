// Stand-in for the ACL library: settings kept as a JSON file of the type's public fields.
using System;
using System.IO;
using System.Text.Json;

namespace ACL.Sys;

public static class EtcHandler<T> where T : new()
{
    private static readonly JsonSerializerOptions _Options = new() { IncludeFields = true, WriteIndented = true };

    public static T LoadOrCreate(string variable, string path)
    {
        path = Environment.GetEnvironmentVariable(variable) ?? path;

        if (File.Exists(path))
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), _Options);

        var settings = new T();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path, JsonSerializer.Serialize(settings, _Options));
        return settings;
    }
}
