/*
 * Stand-in for WMI (System.Management) on Linux, with only the members the program calls. The
 * instances come from the JSON file named by WMI_STUB_FILE, { "<ClassName>": [ { "<Property>":
 * value } ] }, picked by the class after FROM in the query. Integers come back as int, true and
 * false as bool, text as string. With no file, WMI is unavailable and Get throws.
 */
using System.Collections;
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementException : SystemException
{
    public ManagementException(string message) : base(message)
    {
    }
}

public class ManagementObjectSearcher : Component
{
    private readonly string _query;

    /// <summary>
    /// The scope is ignored, so every class is looked up in the one JSON file, while the real
    /// searcher queries the namespace the scope names.
    /// </summary>
    public ManagementObjectSearcher(string scope, string queryString)
    {
        _query = queryString;
    }

    public ManagementObjectCollection Get()
    {
        var file = Environment.GetEnvironmentVariable("WMI_STUB_FILE");
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
        {
            throw new ManagementException("WMI is not available.");
        }
        var className = Regex.Match(_query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        var instances = doc.RootElement.TryGetProperty(className, out var list)
            ? list.EnumerateArray().Select(i => new ManagementObject(i.EnumerateObject().ToDictionary(p => p.Name, p => Value(p.Value), StringComparer.OrdinalIgnoreCase))).ToList()
            : new List<ManagementObject>();
        return new ManagementObjectCollection(instances);
    }

    /// <summary>
    /// Numbers become int, or double when they do not fit an int, whereas real WMI returns each
    /// property in its CIM type, such as ushort or uint.
    /// </summary>
    private static object? Value(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => value.TryGetInt32(out var i) ? (object)i : value.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Null => null,
        _ => value.GetRawText(),
    };
}

public class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementObject> _instances;

    internal ManagementObjectCollection(List<ManagementObject> instances)
    {
        _instances = instances;
    }

    public ManagementObjectEnumerator GetEnumerator() => new(_instances.GetEnumerator());

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }

    public class ManagementObjectEnumerator : IEnumerator, IDisposable
    {
        private List<ManagementObject>.Enumerator _inner;

        internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator inner)
        {
            _inner = inner;
        }

        public ManagementBaseObject Current => _inner.Current;

        object IEnumerator.Current => Current;

        public bool MoveNext() => _inner.MoveNext();

        public void Reset() => throw new NotSupportedException();

        public void Dispose() => _inner.Dispose();
    }
}

public class ManagementBaseObject : Component
{
    private readonly Dictionary<string, object?> _properties;

    internal ManagementBaseObject(Dictionary<string, object?> properties)
    {
        _properties = properties;
    }

    /// <summary>A property the instance lacks throws, as WMI does.</summary>
    public object? this[string propertyName] => _properties.TryGetValue(propertyName, out var value)
        ? value
        : throw new ManagementException("Not found");
}

public class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(Dictionary<string, object?> properties) : base(properties)
    {
    }
}
