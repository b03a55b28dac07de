/*
 * Reads and writes the JSON settings file in the data directory as a mutable JsonNode tree, and
 * reads or writes single values in that tree by colon-separated paths such as
 * "Kestrel:Endpoints:Http:Url". LoadConfig produces the tree and the getters and setters change it
 * only in memory, so nothing reaches disk until SaveConfig is called with the edited tree. A
 * missing file loads as an empty object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garrodex.LicenseProxy.ConfigTool.Services;

public partial class ConfigurationService
{
    public string ConfigFilePath { get; } = Path.Combine(
        Garrodex.LicenseProxy.Configuration.LicenseProxyPaths.GetDataPath(), "appsettings.json");

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public JsonNode LoadConfig()
    {
        if (!File.Exists(ConfigFilePath))
        {
            return new JsonObject();
        }

        var content = File.ReadAllText(ConfigFilePath);
        // Parse returns null for a file holding the JSON literal null, which also becomes an empty
        // object; malformed JSON throws from Parse.
        return JsonNode.Parse(content) ?? new JsonObject();
    }

    public void SaveConfig(JsonNode config)
    {
        // Creates the data directory first so that the first save works on a machine where it does
        // not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        File.WriteAllText(ConfigFilePath, config.ToJsonString(WriteOptions));
    }

    public string? GetValue(JsonNode config, string path)
    {
        // Unlike the int and bool getters this does not catch, so a number, boolean or section at
        // the path throws instead of returning null.
        return NavigateTo(config, path)?.GetValue<string>();
    }

    public int? GetIntValue(JsonNode config, string path)
    {
        var node = NavigateTo(config, path);
        if (node == null)
        {
            return null;
        }

        // A value of another JSON type, such as the string "5080", makes GetValue throw, and that
        // is reported as null.
        try { return node.GetValue<int>(); }
        catch { return null; }
    }

    public bool? GetBoolValue(JsonNode config, string path)
    {
        var node = NavigateTo(config, path);
        if (node == null)
        {
            return null;
        }

        try { return node.GetValue<bool>(); }
        catch { return null; }
    }

    public void SetValue(JsonNode config, string path, string? value)
    {
        // A null value stores JSON null under the key rather than removing it; RemoveSection
        // deletes keys.
        SetJsonValue(config, path, value != null ? JsonValue.Create(value) : null);
    }

    public void SetValue(JsonNode config, string path, int value)
    {
        SetJsonValue(config, path, JsonValue.Create(value));
    }

    public void SetValue(JsonNode config, string path, bool value)
    {
        SetJsonValue(config, path, JsonValue.Create(value));
    }

    private static JsonNode? NavigateTo(JsonNode root, string path)
    {
        // Each colon-separated part is one property name; stepping into an array or a plain value
        // throws from the indexer.
        var parts = path.Split(':');
        JsonNode? current = root;

        foreach (var part in parts)
        {
            // A key that is missing and a key holding JSON null both end the walk with null.
            current = current?[part];
            if (current == null)
            {
                return null;
            }
        }

        return current;
    }

    public void RemoveSection(JsonNode config, string path)
    {
        var parts = path.Split(':');
        JsonNode? current = config;

        // Walks only to the parent of the last key, so a missing parent or a parent that is not an
        // object makes removal a no-op.
        for (var i = 0; i < parts.Length - 1; i++)
        {
            current = current?[parts[i]];
            if (current == null)
            {
                return;
            }
        }

        if (current is JsonObject obj)
        {
            obj.Remove(parts[^1]);
        }
    }

    private static void SetJsonValue(JsonNode root, string path, JsonNode? value)
    {
        var parts = path.Split(':');
        JsonNode current = root;

        for (var i = 0; i < parts.Length - 1; i++)
        {
            // Missing or null intermediate keys are created as empty objects, so setting
            // "Kestrel:Endpoints:Http:Url" on {} builds all three nested sections.
            var child = current[parts[i]];
            if (child == null)
            {
                child = new JsonObject();
                current[parts[i]] = child;
            }

            current = child;
        }

        // Overwrites whatever the last key held, including a whole section.
        current[parts[^1]] = value;
    }
}
