/*
 * Turns failed logons from event logs into firewall bans, and bans or unbans single addresses on
 * request. The constructor opens one watcher per selector. Each matching record's data item at the
 * configured index is parsed as an address, widened to a subnet if set, and counted. The lock on
 * the banned set guards both the counts and the bans. Dry run keeps the bookkeeping and logging
 * but skips the firewall.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Net;
using Fail2Ban4Win.Config;
using Fail2Ban4Win.Facades;

namespace Fail2Ban4Win.Services;

public sealed class BanManager : IDisposable
{
    static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
    readonly Configuration config;
    readonly FirewallFacade firewall;
    readonly List<EventLogWatcherFacade> watchers = new List<EventLogWatcherFacade>();
    readonly Dictionary<string, int> failures = new Dictionary<string, int>();
    readonly HashSet<string> banned = new HashSet<string>();

    public BanManager(Configuration config, FirewallFacade firewall, Func<EventLogQueryFacade, EventLogWatcherFacade> createWatcher)
    {
        this.config = config; this.firewall = firewall;
        foreach (EventLogSelector selector in config.eventLogSelectors)
        {
            EventLogWatcherFacade watcher = createWatcher(new EventLogQueryFacade(selector.logName, PathType.LogName, $"*[System/EventID={selector.eventId}]"));
            watcher.EventRecordWritten += (sender, e) => OnFailure(e.EventRecord.Properties[selector.ipAddressEventDataIndex].Value as string);
            watcher.Enabled = true;
            watchers.Add(watcher);
        }
    }

    void OnFailure(string text)
    {
        if (!IPAddress.TryParse(text, out IPAddress address)) return;
        int bits = config.banSubnetBits ?? 0;
        byte[] bytes = address.GetAddressBytes();
        for (int i = 0; i < bits; i++) bytes[bytes.Length - 1 - i / 8] &= (byte)~(1 << i % 8);
        string subnet = bits == 0 ? address.ToString() : $"{new IPAddress(bytes)}/{bytes.Length * 8 - bits}";
        lock (banned)
        {
            failures.TryGetValue(subnet, out int count);
            // Resets the count to 0 on reaching the threshold, so counting starts over; with 2
            // allowed, the first failure stores 1 and the second stores 0 and bans.
            failures[subnet] = ++count < config.maxAllowedFailures ? count : 0;
            if (count >= config.maxAllowedFailures) Ban(subnet);
        }
    }

    public bool BanAddress(IPAddress address) { lock (banned) return Ban(address.ToString()); }

    public bool UnbanAddress(IPAddress address)
    {
        lock (banned)
        {
            if (!banned.Remove(address.ToString())) return false;
            Log.Info("Unbanning {0}", address);
            if (!config.isDryRun) firewall.DeleteRule("Security-" + address);
            return true;
        }
    }

    /// <summary>
    /// Callers hold the lock on banned; the method returns false for a key that is already banned,
    /// without adding a second rule.
    /// </summary>
    bool Ban(string subnet)
    {
        if (!banned.Add(subnet)) return false;
        Log.Info("Banning {0}", subnet);
        if (!config.isDryRun) firewall.AddRule("Security-" + subnet, subnet);
        return true;
    }

    public void Dispose()
    {
        foreach (EventLogWatcherFacade watcher in watchers) watcher.Dispose();
    }
}
