// Stand-in for the Windows registry (Microsoft.Win32.Registry, RegistryKey, RegistryValueKind), compiled into the
// service only off Windows: called members only. Each key is one JSON file under $WINDOWS_STANDIN_DIR/HKLM, its
// path the key's path (SOFTWARE\DalvoTra Technologies\Monitor -> HKLM/SOFTWARE/DalvoTra Technologies/Monitor.json),
// holding its values by name: a string as a JSON string, binary as {"Binary": "<base64>"}.
using System.Text.Json.Nodes;

namespace Microsoft.Win32;

internal static class Registry
{
    public static RegistryKey LocalMachine => new(Path.Join(
        Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")
            ?? throw new InvalidOperationException("WINDOWS_STANDIN_DIR is not set."),
        "HKLM"), writable: false);
}

internal enum RegistryValueKind
{
    String,
    Binary,
}

internal sealed class RegistryKey(string path, bool writable) : IDisposable
{
    private static readonly Lock WriteGate = new();
    private string FilePath => path + ".json";

    /// <summary>Opens an existing subkey read-only; null when it isn't there.</summary>
    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, writable: false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var sub = new RegistryKey(SubPath(name), writable);
        return File.Exists(sub.FilePath) ? sub : null;
    }

    /// <summary>Opens the subkey, making it when it isn't there.</summary>
    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        var sub = new RegistryKey(SubPath(subkey), writable);
        lock (WriteGate)
        {
            if (!File.Exists(sub.FilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sub.FilePath)!);
                File.WriteAllText(sub.FilePath, "{}");
            }
        }
        return sub;
    }

    public object? GetValue(string? name) => Read()[name ?? ""] switch
    {
        JsonObject binary => Convert.FromBase64String((string)binary["Binary"]!),
        JsonValue text => (string)text!,
        _ => null,
    };

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        if (!writable)
            throw new UnauthorizedAccessException("Cannot write to the registry key.");

        lock (WriteGate)
        {
            var values = Read();
            values[name ?? ""] = valueKind == RegistryValueKind.Binary
                ? new JsonObject { ["Binary"] = Convert.ToBase64String((byte[])value) }
                : JsonValue.Create((string)value);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, values.ToJsonString());
            File.Move(tmp, FilePath, overwrite: true);
        }
    }

    public void Dispose() { }

    private string SubPath(string name) => Path.Join([path, .. name.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);

    private JsonObject Read() => (JsonObject)JsonNode.Parse(File.ReadAllText(FilePath))!;
}
