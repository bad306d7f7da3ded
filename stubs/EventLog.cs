// Stand-in for System.Diagnostics.Eventing.Reader, which Mono lacks: log N is the file N.events in
// the current folder, one event's XML a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.XPath;

namespace Fail2Ban4Win;

public enum PathType { LogName }

public class EventLogQuery
{
    internal readonly string path, query;

    /// <summary>
    /// Reads the text file at path plus .events instead of a Windows event log, and ignores
    /// pathType, unlike the real query.
    /// </summary>
    public EventLogQuery(string path, PathType pathType, string query) { this.path = path + ".events"; this.query = query; }
}

public class EventProperty { public object Value; }

public class EventRecord { public IList<EventProperty> Properties; }

public class EventRecordWrittenEventArgs : EventArgs { public EventRecord EventRecord; }

public class EventLogWatcher : IDisposable
{
    readonly EventLogQuery query;
    Timer timer;
    int seen;

    public EventLogWatcher(EventLogQuery query) { this.query = query; }

    public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

    public bool Enabled
    {
        get => timer != null;
        set
        {
            Dispose();
            if (!value) return;
            seen = Lines().Length - 1;
            // Polls every 200 ms rather than being notified.
            timer = new Timer(Poll, null, 200, 200);
        }
    }

    string[] Lines()
    {
        using StreamReader reader = new StreamReader(new FileStream(query.path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd().Split('\n');
    }

    void Poll(object state)
    {
        lock (query)
            for (string[] lines = Lines(); seen < lines.Length - 1; seen++)
            {
                XPathNavigator ev = new XPathDocument(new StringReader(lines[seen])).CreateNavigator();
                if (ev.SelectSingleNode(query.query) != null)
                    EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs { EventRecord = new EventRecord {
                        Properties = ev.Select("/*/EventData/Data").Cast<XPathNavigator>().Select(data => new EventProperty { Value = data.Value }).ToList() } });
            }
    }

    public void Dispose()
    {
        timer?.Dispose();
        timer = null;
    }
}
