/*
 * Serves a local named-pipe endpoint that takes one-line ban, unban and status commands and
 * answers each with one ASCII line. Start checks settings, secures the pipe and runs a loop that,
 * for each client, waits for a connection, reads a line with ReadCommand, answers via Dispatch and
 * disconnects. TryAddress gates every address; Dispose cancels the shared token and disposes the
 * pipe.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Fail2Ban4Win.Config;
using NLog;

namespace Fail2Ban4Win.Services;

public sealed class MysticControlServer : IDisposable
{
    static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
    readonly BanManager manager;
    readonly Configuration config;
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    Task worker;
    readonly List<NamedPipeServerStream> pipes = new List<NamedPipeServerStream>();

    public MysticControlServer(BanManager manager, Configuration config)
    { this.manager = manager; this.config = config; }

    public void Start()
    {
        if (!config.mysticHook.enabled) return;
        if (!Regex.IsMatch(config.mysticHook.pipeName, "^[A-Za-z0-9._-]{1,128}$"))
            throw new ArgumentException("Invalid Mystic pipe name.");
        // A null subnet setting counts as zero; any other value makes Start fail before the pipe
        // is created.
        if ((config.banSubnetBits ?? 0) != 0)
            throw new ArgumentException("Mystic hooks require individual IP bans (banSubnetBits=0).");
        PipeSecurity ps = new PipeSecurity();
        // Deny entries sort ahead of allow entries in a canonical access list, so network callers
        // are refused even if they are administrators.
        ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // The optional configured client gets read/write only, not full control; an invalid SID
        // string throws here.
        if (!string.IsNullOrWhiteSpace(config.mysticHook.allowedClientSid))
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(config.mysticHook.allowedClientSid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // One server instance means only one client can be connected at a time, so the loop must
        // disconnect before the next client can connect.
        NamedPipeServerStream pipe = new NamedPipeServerStream(config.mysticHook.pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 256, 256, ps);
        pipes.Add(pipe);
        worker = Task.Run(async () => {
            while (!stop.IsCancellationRequested)
            {
                // The finally block disconnects after every attempt, success or failure, which
                // frees the single instance for the next client; an InvalidOperationException from
                // an already disconnected pipe is ignored.
                try
                {
                    await pipe.WaitForConnectionAsync(stop.Token);
                    string cmd = await ReadCommand(pipe);
                    // Lines that ReadCommand rejects are never dispatched; the reply becomes ERROR
                    // instead.
                    string reply = cmd == null ? "ERROR" : Dispatch(cmd);
                    byte[] bytes = Encoding.ASCII.GetBytes(reply + "\n");
                    await pipe.WriteAsync(bytes, 0, bytes.Length, stop.Token);
                    await pipe.FlushAsync(stop.Token);
                    // Keep the connection open until Mystic closes its end.
                    await ReadCommand(pipe);
                }
                catch (Exception e) when (!(e is OutOfMemoryException))
                {
                    if (!stop.IsCancellationRequested) Log.Error(e, "Mystic control request failed");
                }
                finally
                { try { pipe.Disconnect(); } catch (InvalidOperationException) { } }
            }
        });
    }

    async Task<string> ReadCommand(NamedPipeServerStream pipe)
    {
        byte[] one = new byte[1];
        StringBuilder command = new StringBuilder();
        // One deadline covers the whole line, not each byte, so a client has five seconds in total
        // to send its command.
        Task deadline = Task.Delay(5000, stop.Token);
        while (command.Length < 128)
        {
            // Never hold the one-client pipe open without a complete,
            // canonical line (CWE-400 slowloris).
            Task<int> read = pipe.ReadAsync(one, 0, 1, stop.Token);
            if (await Task.WhenAny(read, deadline) != read) { pipe.Disconnect(); return null; }
            if (await read == 0) return null;
            // A line ends at a line feed, which is not included in the result.
            if (one[0] == 10) return command.ToString();
            // Any byte outside printable ASCII rejects the line, so "status\r\n" fails on the
            // carriage return.
            if (one[0] < 32 || one[0] > 126) return null;
            command.Append((char)one[0]);
        }
        // Reaching 128 characters without a line feed rejects the line.
        return null;
    }

    public string Dispatch(string command)
    {
        // status is answered even in dry-run mode and only reports the mode.
        if (command == "status") return config.isDryRun ? "DRYRUN MYSTIC-HOOK-1" : "OK MYSTIC-HOOK-1";
        var parts = command.Split(' ');
        if (parts.Length != 2 || (parts[0] != "ban" && parts[0] != "unban") || !TryAddress(parts[1], out IPAddress address))
            return "ERROR";
        // In dry-run mode, valid ban and unban commands are parsed but never forwarded to the
        // manager.
        if (config.isDryRun) return "DRYRUN";
        return parts[0] == "ban" ? (manager.BanAddress(address) ? "OK" : "SKIPPED")
            : (manager.UnbanAddress(address) ? "OK" : "SKIPPED");
    }

    public static bool TryAddress(string text, out IPAddress address)
    {
        address = null;
        // The character filter rejects the percent sign, so scoped text such as "fe80::1%3" fails
        // before parsing.
        if (!Regex.IsMatch(text, "^[0-9A-Fa-f:.]+$") || !IPAddress.TryParse(text, out address)) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily == AddressFamily.InterNetwork && !text.Contains(':') && address.ToString() != text) return false;
        // Unspecified addresses and IPv6 multicast are refused.
        return !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any) && !address.IsIPv6Multicast;
    }

    public void Dispose()
    {
        stop.Cancel();
        foreach (NamedPipeServerStream pipe in pipes) pipe.Dispose();
        // Waits up to six seconds, longer than the five-second read deadline, for the loop to
        // finish; faults from the worker are ignored.
        try { worker?.Wait(TimeSpan.FromSeconds(6)); } catch (AggregateException) { }
        stop.Dispose();
    }
}
