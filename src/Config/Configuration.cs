/*
 * Settings read from configuration.json: failure threshold, subnet width, dry-run switch, which
 * event log records carry a failing address, and named pipe options.
 */
namespace Fail2Ban4Win.Config;

public class Configuration
{
    public bool isDryRun;
    public int maxAllowedFailures;
    public int? banSubnetBits;
    public EventLogSelector[] eventLogSelectors;
    public MysticHook mysticHook;
}

public class EventLogSelector { public string logName; public int eventId; public int ipAddressEventDataIndex; }

public class MysticHook { public bool enabled; public string pipeName; public string allowedClientSid; }
