using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garrodex.LicenseProxy.ConfigTool.Services;

/// <summary>
/// Reads and writes appsettings.json. Config keys separated by ':' are written as nested
/// JSON objects.
/// </summary>
public partial class ConfigurationService
{
    public string ProbeFilePath { get; }

    public ConfigurationService()
    {
        var baseDir = AppContext.BaseDirectory;
        // The probe file is looked up in the parent directory first, then next to the tool.
        ProbeFilePath = ResolveFile(baseDir, "Probe.cs");
    }

    /// <summary>
    /// A parent-directory hit is returned as a full path; otherwise the path beside the tool is
    /// returned even if that file does not exist.
    /// </summary>
    private static string ResolveFile(string baseDir, string fileName)
    {
        string fullPath = Path.Combine(baseDir, "..", fileName);
        return File.Exists(fullPath) ? Path.GetFullPath(fullPath) : Path.Combine(baseDir, fileName);
    }

    public JsonObject Load()
    {
        // A missing file, or a root that is not a JSON object such as an array, loads as an empty
        // object. Invalid JSON throws.
        if (!File.Exists(ConfigFilePath))
            return [];
        string json = File.ReadAllText(ConfigFilePath);
        return JsonNode.Parse(json) as JsonObject ?? [];
    }

    /// <summary>
    /// Writes the configuration. Leaf values are supplied as flat keys separated by ':',
    /// which are converted to nested JSON objects. Top-level sections that are not
    /// supplied are preserved from the existing file.
    /// </summary>
    public void Save(IDictionary<string, JsonNode?> configValues)
    {
        // Keys are split on ':', so "A:B" = 1 and "A:C" = 2 become {"A":{"B":1,"C":2}}. If a later
        // key uses an earlier leaf as a parent, the leaf is replaced by an object.
        var root = new JsonObject();
        foreach (var (key, value) in configValues)
        {
            JsonObject current = root;
            var segments = key.Split(':');
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                bool isLeaf = i == segments.Length - 1;
                if (isLeaf)
                {
                    // A JsonNode can have only one parent, so a node is cloned before it is
                    // attached. A null value is written as JSON null.
                    current[segment] = value?.DeepClone();
                }
                else
                {
                    if (current[segment] is not JsonObject child)
                    {
                        child = [];
                        current[segment] = child;
                    }
                    current = child;
                }
            }
        }

        // Keep sections that the tool does not edit.
        if (File.Exists(ConfigFilePath)
            && JsonNode.Parse(File.ReadAllText(ConfigFilePath)) is JsonObject previous)
        {
            // The merge works only at the top level. A supplied section replaces the file's
            // section entirely, so any of its keys that were not supplied are dropped. Top-level
            // keys that are null in the file are not carried over.
            foreach (var (key, value) in previous)
            {
                if (!root.ContainsKey(key) && value != null)
                    root[key] = value.DeepClone();
            }
        }

        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(ConfigFilePath, root.ToJsonString(options));
    }

    /// <summary>
    /// This never returns null. A missing or non-object section gives a new empty object that is
    /// not attached to config.
    /// </summary>
    public JsonObject? GetSection(JsonObject config, string sectionName)
    {
        if (config.TryGetPropertyValue(sectionName, out var node) && node is JsonObject obj)
            return obj;
        return new JsonObject();
    }

    public string? GetValue(JsonObject config, string sectionName, string key)
    {
        var section = GetSection(config, sectionName);
        if (section == null) return null;

        if (section.TryGetPropertyValue(key, out var value))
            return value?.ToString();
        return null;
    }

    public JsonArray GetArray(JsonObject config, string sectionName)
    {
        var section = GetSection(config, sectionName);
        if (section == null) return [];

        // This returns the live array inside config, so changes to it change config.
        if (section.TryGetPropertyValue("Items", out var arrNode) && arrNode is JsonArray arr)
            return arr;
        return [];
    }

    public LicenseProxyConfigurationCore GetConfiguration()
    {
        return LicenseProxyConfigurationCore.Load(ConfigFilePath);
    }
}
