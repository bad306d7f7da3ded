/*
 * Tests the container built by Program.Join with a small configuration, driving bans through the
 * named pipe, Dispatch, an appended Security.events file and direct calls. Results are checked
 * through the pipe replies and through firewall-rules.txt, which each test empties first and which
 * gains a remoteip= line per ban.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Fail2Ban4Win;
using Fail2Ban4Win.Config;
using Fail2Ban4Win.Services;
using LightInject;
using Xunit;

public class ServiceTests
{
    public ServiceTests() { File.WriteAllText("firewall-rules.txt", ""); }

    /// <summary>
    /// Two failures trigger a ban; the default pipe name must match the one Send connects to.
    /// </summary>
    static ServiceContainer Join(bool dryRun = false, int bits = 0, string pipeName = "security-test") =>
        Program.Join(new Configuration {
            isDryRun = dryRun, maxAllowedFailures = 2, banSubnetBits = bits,
            eventLogSelectors = new[] { new EventLogSelector { logName = "Security", eventId = 4625, ipAddressEventDataIndex = 19 } },
            mysticHook = new MysticHook { enabled = true, pipeName = pipeName } });

    static string Rules() => File.ReadAllText("firewall-rules.txt");

    static string Send(string line)
    {
        using NamedPipeClientStream client = new NamedPipeClientStream("security-test");
        client.Connect(5000);
        // ASCII gives one byte per character, so line.Length is the byte count; the reply is read
        // as a single line.
        client.Write(Encoding.ASCII.GetBytes(line), 0, line.Length);
        return new StreamReader(client).ReadLine();
    }

    [Fact]
    public void MysticPipe()
    {
        using ServiceContainer container = Join();
        container.GetInstance<MysticControlServer>().Start();
        Assert.Equal("OK MYSTIC-HOOK-1", Send("status\n"));
        Assert.Equal("OK", Send("ban 192.0.2.1\n"));
        Assert.Contains("remoteip=192.0.2.1", Rules());
        Assert.Equal("SKIPPED", Send("ban 192.0.2.1\n"));
        Assert.Equal("OK", Send("unban 192.0.2.1\n"));
        Assert.Equal("", Rules());
        // A carriage return before the newline is refused, as are 128 bytes with no newline.
        Assert.Equal("ERROR", Send("status\r\n"));
        Assert.Equal("ERROR", Send(new string('a', 128)));
    }

    [Fact]
    public void FailedLogonsBanSubnet()
    {
        using ServiceContainer container = Join(bits: 12);
        container.GetInstance<BanManager>();
        string line = "<Event><System><EventID>4625</EventID></System><EventData>" + new StringBuilder().Insert(0, "<Data/>", 19) + "<Data>198.51.100.7</Data></EventData></Event>\n";
        File.AppendAllText("Security.events", line + line);
        // Waits up to five seconds for the stub watcher's 200 ms poll to raise the ban.
        for (int i = 0; i < 50 && Rules() == ""; i++) Thread.Sleep(100);
        Assert.EndsWith("remoteip=198.51.96.0/20\n", Rules());
    }

    [Theory]
    [InlineData(false, "ban 192.0.2.2", "OK", "ban 2001:db8::2", "OK", "ban ::ffff:192.0.2.3", "OK", "unban 192.0.2.3", "OK")]
    [InlineData(false, "ban 10.0.0.01", "ERROR", "ban fe80::1%1", "ERROR", "ban 0.0.0.0", "ERROR", "ban ::", "ERROR", "ban ff02::1", "ERROR")]
    [InlineData(false, "kick 192.0.2.2", "ERROR", "ban", "ERROR", "ban 192.0.2.2 now", "ERROR")]
    [InlineData(true, "status", "DRYRUN MYSTIC-HOOK-1", "ban 192.0.2.2", "DRYRUN")]
    public void DispatchRules(bool dryRun, params string[] lines)
    {
        using ServiceContainer container = Join(dryRun);
        // Lines come in pairs: a command, then the reply Dispatch must give.
        for (int i = 0; i < lines.Length; i += 2) Assert.Equal(lines[i + 1], container.GetInstance<MysticControlServer>().Dispatch(lines[i]));
    }

    [Theory]
    [InlineData("bad name", 0)]
    [InlineData("security-test", 8)]
    public void StartRefusals(string pipeName, int bits)
    {
        using ServiceContainer container = Join(bits: bits, pipeName: pipeName);
        // Start must refuse a pipe name that contains a space, and also a configuration that sets
        // subnet bits.
        Assert.Throws<ArgumentException>(() => container.GetInstance<MysticControlServer>().Start());
    }

    [Fact]
    public void DryRunBanLeavesFirewall()
    {
        using ServiceContainer container = Join(dryRun: true);
        Assert.True(container.GetInstance<BanManager>().BanAddress(System.Net.IPAddress.Loopback));
        Assert.Equal("", Rules());
    }
}
