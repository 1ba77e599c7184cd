// Stand-in for krabsetw's IEventRecord (Microsoft.O365.Security.ETW): the members of an ETW event record that the
// service reads, and the record the kernel-trace stand-in raises, its properties held by name.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Monitor.Tests")]

namespace Microsoft.O365.Security.ETW;

/// <summary>One ETW event record.</summary>
public interface IEventRecord
{
    byte Opcode { get; }

    uint ProcessId { get; }

    DateTime Timestamp { get; }

    string GetAnsiString(string name, string defaultValue);

    string GetUnicodeString(string name);

    byte[] GetBinary(string name);

    uint GetUInt32(string name);

    ulong GetUInt64(string name);
}

/// <summary>A record with its properties by name; reading a property that isn't there throws.</summary>
internal sealed class EventRecord(byte opcode, uint processId, IReadOnlyDictionary<string, object> properties) : IEventRecord
{
    public byte Opcode { get; } = opcode;

    public uint ProcessId { get; } = processId;

    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public string GetAnsiString(string name, string defaultValue)
        => properties.TryGetValue(name, out var value) ? (string)value : defaultValue;

    public string GetUnicodeString(string name) => (string)properties[name];

    public byte[] GetBinary(string name) => (byte[])properties[name];

    public uint GetUInt32(string name) => (uint)properties[name];

    public ulong GetUInt64(string name) => (ulong)properties[name];
}
