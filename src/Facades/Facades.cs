/*
 * Wrappers that put the event log watcher and the firewall behind interfaces so either can be
 * swapped. The firewall version runs netsh advfirewall, adding one inbound block rule under a name
 * and deleting rules by that name.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;

namespace Fail2Ban4Win.Facades;

public class EventLogQueryFacade : EventLogQuery
{
    public EventLogQueryFacade(string path, PathType pathType, string query) : base(path, pathType, query) { }
}

public interface EventLogWatcherFacade : IDisposable
{
    event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;
    bool Enabled { get; set; }
}

public class EventLogWatcherFacadeImpl : EventLogWatcher, EventLogWatcherFacade
{
    public EventLogWatcherFacadeImpl(EventLogQueryFacade query) : base(query) { }
}

public interface FirewallFacade
{
    void AddRule(string name, string remoteAddress);
    void DeleteRule(string name);
}

public class FirewallWASFacade : FirewallFacade
{
    public void AddRule(string name, string remoteAddress) =>
        Netsh($"add rule name={name} dir=in action=block remoteip={remoteAddress}");

    public void DeleteRule(string name) => Netsh($"delete rule name={name}");

    /// <summary>
    /// Blocks until netsh exits, so the rule change is finished when AddRule or DeleteRule returns;
    /// the arguments are joined without quoting, so a value holding a space splits.
    /// </summary>
    static void Netsh(string arguments)
    {
        using Process process = Process.Start("netsh", "advfirewall firewall " + arguments);
        process.WaitForExit();
    }
}
