using System.Runtime.CompilerServices;
using Xunit;

// The tests share process-wide environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrivoRo.Tests;

/// <summary>
/// Points the data folder, the stand-in event logs and WMI at a temporary folder, and PATH at the
/// stand-in tools, before any test runs (HardwareProbe caches where it found the Ryzen tool).
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Directory.CreateTempSubdirectory("brivoro-tests").FullName;

    public static string Logs => Path.Combine(Root, "logs");

    public static string WmiFile => Path.Combine(Root, "wmi.json");

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("EVENTLOG_STUB_DIR", Logs);
        Environment.SetEnvironmentVariable("WMI_STUB_FILE", WmiFile);
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "bin")))
        {
            dir = dir.Parent!;
        }
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>Empties the temporary folder and unsets the device readings.</summary>
    public static void Reset()
    {
        foreach (var entry in new DirectoryInfo(Root).EnumerateFileSystemInfos())
        {
            if (entry is DirectoryInfo d) d.Delete(true); else entry.Delete();
        }
        Directory.CreateDirectory(Logs);
        // GetFolderPath gives local application data only where the folder exists, as it does on Windows.
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("STUB_GPU", null);
        Environment.SetEnvironmentVariable("STUB_CPU_TEMP", null);
    }

    public static void WriteLog(string log, params string[] events) => File.WriteAllText(Path.Combine(Logs, log + ".xml"), string.Join("\n", events));

    public static void AppendToLog(string log, string ev) => File.AppendAllText(Path.Combine(Logs, log + ".xml"), "\n" + ev);

    /// <summary>One event in Windows' own event XML, as wevtutil prints it.</summary>
    public static string Event(string provider, int id, long recordId, DateTime time, string? data = null, string? message = null) =>
        $"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='{provider}'/>" +
        $"<EventID Qualifiers='0'>{id}</EventID><Level>2</Level><TimeCreated SystemTime='{time.ToUniversalTime():o}'/>" +
        $"<EventRecordID>{recordId}</EventRecordID><Channel>System</Channel></System>" +
        (data is null ? "" : $"<EventData><Data Name='AppName'>{data}</Data><Data>1.0</Data></EventData>") +
        (message is null ? "" : $"<RenderingInfo Culture='en-US'><Message>{message}</Message></RenderingInfo>") +
        "</Event>";
}
