// Stand-in for the Windows registry off Windows: keys and their values kept in one JSON file
// (registry.json) in the shared stand-in state folder. Only the members the project calls.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Win32;

internal enum RegistryValueKind
{
    String = 1,
    DWord = 4,
}

internal enum RegistryValueOptions
{
    None = 0,
    DoNotExpandEnvironmentNames = 1,
}

internal static class Registry
{
    public static RegistryKey Users { get; } = new("HKEY_USERS");
    public static RegistryKey CurrentUser { get; } = new("HKEY_CURRENT_USER");
    public static RegistryKey LocalMachine { get; } = new("HKEY_LOCAL_MACHINE");
}

internal sealed class RegistryKey(string path) : IDisposable
{
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(Ralvobex.Stubs.StubState.Directory, "registry.json");

    public string Name { get; } = path;

    /// <summary>
    /// Never null here, unlike the real OpenSubKey, which gives null for a subkey that does not
    /// exist.
    /// </summary>
    public RegistryKey? OpenSubKey(string name, bool writable = false) => new(Name + "\\" + name);

    public RegistryKey CreateSubKey(string name, bool writable = true) => new(Name + "\\" + name);

    public object? GetValue(string name, object? defaultValue = null, RegistryValueOptions options = RegistryValueOptions.None)
    {
        var value = Load()[Name]?[name];
        return value is null ? defaultValue
            : value.GetValueKind() == JsonValueKind.Number ? value.GetValue<int>()
            : value.GetValue<string>();
    }

    public void SetValue(string name, object value, RegistryValueKind kind = RegistryValueKind.String) =>
        Update(values => values[name] = kind == RegistryValueKind.DWord ? JsonValue.Create(Convert.ToInt32(value)) : JsonValue.Create(value.ToString()));

    /// <summary>
    /// Ignores throwOnMissingValue, so a missing value is never an error here, whereas the real
    /// method throws in that case.
    /// </summary>
    public void DeleteValue(string name, bool throwOnMissingValue = true) => Update(values => values.Remove(name));

    public void Flush() { }

    public void Dispose() { }

    private void Update(Action<JsonObject> change)
    {
        lock (Gate)
        {
            var root = Load();
            if (root[Name] is not JsonObject values)
            {
                root[Name] = values = [];
            }
            change(values);
            File.WriteAllText(FilePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    private static JsonObject Load() =>
        File.Exists(FilePath) && JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject root ? root : [];
}
