/*
 * Stand-in for the Windows Event Log reader API (System.Diagnostics.Eventing.Reader) on Linux, with
 * only the members the program calls. A log is the file <LogName>.xml in the folder named by
 * EVENTLOG_STUB_DIR, holding <Event> elements in Windows' own event XML (as
 * `wevtutil qe <log> /f:RenderedXml` prints them, with or without a root element). A query is
 * XPath over each event with the namespace ignored, plus the event log's timediff(@SystemTime):
 * the milliseconds from that time to now.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType
{
    LogName = 1,
    FilePath = 2,
}

public class EventLogException : Exception
{
    public EventLogException(string message) : base(message)
    {
    }
}

public class EventLogNotFoundException : EventLogException
{
    public EventLogNotFoundException(string message) : base(message)
    {
    }
}

public class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType, string query)
    {
        Path = path;
        PathType = pathType;
        Query = query;
    }

    public bool ReverseDirection { get; set; }

    internal string Path { get; }

    internal PathType PathType { get; }

    internal string Query { get; }

    /// <summary>
    /// The log's events in file order, each with its namespace stripped; a missing folder or file
    /// fails as Windows does for a log that isn't there.
    /// </summary>
    internal List<XElement> ReadLog()
    {
        var file = PathType == PathType.FilePath
            ? Path
            : System.IO.Path.Combine(Environment.GetEnvironmentVariable("EVENTLOG_STUB_DIR") ?? "", Path + ".xml");
        if (!File.Exists(file))
        {
            throw new EventLogNotFoundException("The specified channel could not be found.");
        }
        var events = new List<XElement>();
        using var reader = XmlReader.Create(file, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
        reader.MoveToContent();
        while (!reader.EOF)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Event")
            {
                var ev = (XElement)XNode.ReadFrom(reader);
                foreach (var element in ev.DescendantsAndSelf())
                {
                    element.Name = element.Name.LocalName;
                    element.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
                }
                events.Add(ev);
            }
            else
            {
                reader.Read();
            }
        }
        return events;
    }

    private XPathExpression? _expression;

    internal bool Matches(XElement ev)
    {
        _expression ??= XPathExpression.Compile(Query, new EventLogXPathContext());
        var root = new XDocument(new XElement(ev)).CreateNavigator();
        return root.Select(_expression).MoveNext();
    }
}

public class EventLogReader : IDisposable
{
    private readonly Queue<XElement> _events;

    public EventLogReader(EventLogQuery eventQuery)
    {
        var events = eventQuery.ReadLog().Where(eventQuery.Matches);
        _events = new Queue<XElement>(eventQuery.ReverseDirection ? events.Reverse() : events);
    }

    public EventRecord? ReadEvent() => _events.TryDequeue(out var ev) ? new EventRecord(ev) : null;

    public void Dispose()
    {
    }
}

public class EventProperty
{
    internal EventProperty(object value)
    {
        Value = value;
    }

    public object Value { get; }
}

public class EventRecord : IDisposable
{
    private readonly XElement _event;

    internal EventRecord(XElement ev)
    {
        _event = ev;
    }

    private XElement? System => _event.Element("System");

    public int Id => int.Parse(System?.Element("EventID")?.Value ?? "0", CultureInfo.InvariantCulture);

    public string? ProviderName => System?.Element("Provider")?.Attribute("Name")?.Value;

    public long? RecordId => long.TryParse(System?.Element("EventRecordID")?.Value, CultureInfo.InvariantCulture, out var id) ? id : null;

    /// <summary>Local time, as Windows gives it.</summary>
    public DateTime? TimeCreated => System?.Element("TimeCreated")?.Attribute("SystemTime")?.Value is { } time
        ? DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime()
        : null;

    public IList<EventProperty> Properties =>
        _event.Element("EventData")?.Elements("Data").Select(d => new EventProperty(d.Value)).ToList() ?? new List<EventProperty>();

    /// <summary>The rendered message, or null where the event has none.</summary>
    public string? FormatDescription() => _event.Element("RenderingInfo")?.Element("Message")?.Value;

    public void Dispose()
    {
    }
}

public sealed class EventRecordWrittenEventArgs : EventArgs
{
    internal EventRecordWrittenEventArgs(EventRecord record)
    {
        EventRecord = record;
    }

    public EventRecord? EventRecord { get; }

    public Exception? EventException => null;
}

/// <summary>
/// While enabled, looks at the log about once a second and raises EventRecordWritten for each new
/// matching event: one whose EventRecordID is above the last one seen.
/// </summary>
public class EventLogWatcher : IDisposable
{
    private readonly EventLogQuery _query;
    private Timer? _timer;
    private long _lastSeen;

    public EventLogWatcher(EventLogQuery eventQuery)
    {
        _query = eventQuery;
    }

    public event EventHandler<EventRecordWrittenEventArgs>? EventRecordWritten;

    public bool Enabled
    {
        get => _timer != null;
        set
        {
            if (value == Enabled)
            {
                return;
            }
            if (value)
            {
                _lastSeen = _query.ReadLog().Select(RecordId).DefaultIfEmpty(0).Max();
                _timer = new Timer(_ => Poll(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }
            else
            {
                _timer!.Dispose();
                _timer = null;
            }
        }
    }

    private static long RecordId(XElement ev) => new EventRecord(ev).RecordId ?? 0;

    private void Poll()
    {
        List<XElement> events;
        try
        {
            events = _query.ReadLog();
        }
        catch (Exception ex) when (ex is IOException or XmlException or EventLogException)
        {
            // Half written or away for now; look again on the next tick.
            return;
        }
        foreach (var ev in events.Where(e => RecordId(e) > _lastSeen))
        {
            _lastSeen = RecordId(ev);
            if (_query.Matches(ev))
            {
                EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(new EventRecord(ev)));
            }
        }
    }

    public void Dispose() => Enabled = false;
}

/// <summary>
/// Resolves the event log's timediff(): milliseconds from the first node's time to now.
/// </summary>
internal sealed class EventLogXPathContext : XsltContext
{
    public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] argTypes) =>
        name == "timediff" && argTypes.Length == 1 ? new TimeDiff() : throw new XPathException($"Unknown function {name}()");

    public override IXsltContextVariable ResolveVariable(string prefix, string name) => throw new XPathException($"Unknown variable ${name}");

    public override int CompareDocument(string baseUri, string nextbaseUri) => 0;

    public override bool PreserveWhitespace(XPathNavigator node) => false;

    public override bool Whitespace => true;

    private sealed class TimeDiff : IXsltContextFunction
    {
        public int Minargs => 1;

        public int Maxargs => 1;

        public XPathResultType ReturnType => XPathResultType.Number;

        public XPathResultType[] ArgTypes => new[] { XPathResultType.NodeSet };

        public object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
        {
            var nodes = (XPathNodeIterator)args[0];
            if (!nodes.MoveNext() || nodes.Current is not { } node)
            {
                return double.NaN;
            }
            var time = DateTime.Parse(node.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return (DateTime.UtcNow - time).TotalMilliseconds;
        }
    }
}
