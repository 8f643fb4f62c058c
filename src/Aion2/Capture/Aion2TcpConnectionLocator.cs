/*
 * Tells which way a captured TCP packet travels by matching its endpoints against the game
 * client's own connections. Refresh finds processes whose names match a fixed list, reads the
 * Windows IPv4 TCP owner table and keeps the established connections those processes own in a set
 * guarded by _gate. TryClassify checks that cache first. On a miss it either refreshes at once
 * under a second lock, or starts a background refresh once the one-second interval has passed.
 * CaptureAdapter describes a network adapter and builds its display label.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace AionDPS.Aion2.Capture;

internal sealed class Aion2TcpConnectionLocator
{
    /// <summary>
    /// Guards both _connections and _nextRefreshAt, so the due time and the cached set change
    /// together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Lets only one caller at a time run an immediate refresh, so several misses arriving together
    /// do not each enumerate every process.
    /// </summary>
    private readonly object _immediateRefreshGate = new();
    private HashSet<Connection> _connections = [];
    private long _nextRefreshAt;
    /// <summary>
    /// Set to 1 while a background refresh runs and reset to 0 when it ends, so at most one
    /// background task runs at a time.
    /// </summary>
    private int _refreshing;

    /// <summary>
    /// Returns true when the endpoint pair matches a cached connection in either direction, with
    /// fromServer true when the source is the remote side. It returns false with fromServer false
    /// when nothing matches, even after a refresh.
    /// </summary>
    public bool TryClassify(
        string sourceAddress,
        int sourcePort,
        string destinationAddress,
        int destinationPort,
        long nowMs,
        out bool fromServer,
        bool refreshImmediatelyOnMiss = false)
    {
        var source = new Endpoint(sourceAddress, sourcePort);
        var destination = new Endpoint(destinationAddress, destinationPort);
        if (TryClassifyCached(source, destination, out fromServer))
        {
            return true;
        }

        if (refreshImmediatelyOnMiss)
        {
            lock (_immediateRefreshGate)
            {
                // Checks again inside the lock, since another thread may have refreshed while this
                // one waited, which makes this thread's own refresh unneeded.
                if (!TryClassifyCached(source, destination, out fromServer))
                {
                    Refresh();
                }
            }

            return TryClassifyCached(source, destination, out fromServer);
        }

        // Any refresh started here runs on a background task, so the check that follows usually
        // still sees the old cache.
        RefreshIfDue(nowMs);
        return TryClassifyCached(source, destination, out fromServer);
    }

    /// <summary>
    /// Scans the set linearly. For a connection with local port 50000 and remote port 443, a packet
    /// from the remote endpoint to the local one gives fromServer true. The reverse direction gives
    /// false.
    /// </summary>
    private bool TryClassifyCached(Endpoint source, Endpoint destination, out bool fromServer)
    {
        lock (_gate)
        {
            foreach (var connection in _connections)
            {
                if (connection.Remote == source && connection.Local == destination)
                {
                    fromServer = true;
                    return true;
                }

                if (connection.Local == source && connection.Remote == destination)
                {
                    fromServer = false;
                    return true;
                }
            }
        }

        fromServer = false;
        return false;
    }

    private void RefreshIfDue(long nowMs)
    {
        var schedule = false;
        lock (_gate)
        {
            if (nowMs < _nextRefreshAt)
            {
                return;
            }

            // Moves the due time forward before leaving the lock, so other callers in the same
            // second return early instead of scheduling again.
            _nextRefreshAt = nowMs + 1000;
            schedule = true;
        }

        // Exchange returns the previous flag. If a refresh is still running, nothing is scheduled,
        // yet the due time has already advanced, so this interval is skipped.
        if (schedule && Interlocked.Exchange(ref _refreshing, 1) == 0)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    Refresh();
                }
                finally
                {
                    // Clears the flag in finally so a failing Refresh does not block every later
                    // background refresh.
                    Volatile.Write(ref _refreshing, 0);
                }
            });
        }
    }

    /// <summary>
    /// Builds the new set without holding the lock, then swaps in the reference, so readers see
    /// either the complete old set or the complete new one.
    /// </summary>
    public void Refresh()
    {
        var pids = new HashSet<int>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (IsAionProcessName(process.ProcessName))
                    {
                        pids.Add(process.Id);
                    }
                }
                catch (Exception exception)
                when (exception is InvalidOperationException or Win32Exception)
                {
                    // The process exited while enumerating; ignore this stale handle.
                }
            }
        }

        // When no matching process is found, an empty set replaces the cache and clears all
        // earlier connections.
        var connections = pids.Count == 0
            ? []
            : ReadIpv4Connections(pids);

        lock (_gate)
        {
            _connections = connections;
            // Sets the next due time one second after the current UTC Unix time in milliseconds,
            // which RefreshIfDue compares with its nowMs.
            _nextRefreshAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1000;
        }
    }

    internal static bool IsAionProcessName(string name)
    {
        // Matches the whole name ignoring case, so a name with an added suffix does not match.
        return ProcessNames.Any(candidate => name.Equals(candidate, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the given PIDs that own at least one established connection with a remote endpoint.
    /// </summary>
    internal static HashSet<int> ReadEstablishedOwners(IReadOnlySet<int> pids)
    {
        var establishedOwners = new HashSet<int>();
        ReadIpv4Connections(pids, establishedOwners);
        return establishedOwners;
    }

    private static HashSet<Connection> ReadIpv4Connections(
        IReadOnlySet<int> pids,
        ISet<int>? establishedOwners = null)
    {
        var connections = new HashSet<Connection>();
        var size = 0;
        // The first call passes no buffer and only learns the required size. A size of 4 or less
        // leaves room for the row count and no rows.
        var result = GetExtendedTcpTable(IntPtr.Zero, ref size, true, AddressFamilyInet, TcpTableOwnerPidAll, 0);
        if ((result != ErrorSuccess && result != ErrorInsufficientBuffer) || size <= 4)
        {
            return connections;
        }

        var table = Marshal.AllocHGlobal(size);
        try
        {
            result = GetExtendedTcpTable(table, ref size, true, AddressFamilyInet, TcpTableOwnerPidAll, 0);
            if (result != ErrorSuccess)
            {
                return connections;
            }

            // The table holds a 32-bit row count followed by fixed-size rows, so the walk starts
            // just past the count.
            var entryCount = Marshal.ReadInt32(table);
            var rowSize = Marshal.SizeOf<MibTcpRowOwnerPid>();
            var row = IntPtr.Add(table, sizeof(int));
            for (var index = 0; index < entryCount; index++)
            {
                var entry = Marshal.PtrToStructure<MibTcpRowOwnerPid>(row);
                if (entry.State == TcpStateEstablished
                    && pids.Contains((int)entry.OwningPid)
                    && entry.RemoteAddress != 0
                    && entry.RemotePort != 0)
                {
                    if (establishedOwners is not null)
                    {
                        establishedOwners.Add((int)entry.OwningPid);
                    }

                    // IPAddress(long) takes the table's stored value as it is, which keeps the
                    // network-order bytes in their correct order.
                    connections.Add(new(
                        new(new IPAddress(entry.LocalAddress).ToString(), DecodePort(entry.LocalPort)),
                        new(new IPAddress(entry.RemoteAddress).ToString(), DecodePort(entry.RemotePort))));
                }

                row = IntPtr.Add(row, rowSize);
            }
        }
        catch (ExternalException)
        {
            // The Aion process can disappear between enumeration and table refresh.
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }

        return connections;
    }

    /// <summary>
    /// Only the low 16 bits hold the port, in network byte order. Port 443 (0x01BB) is stored as
    /// 0xBB01, and NetworkToHostOrder swaps it back to 443 on a little-endian host.
    /// </summary>
    private static int DecodePort(uint value)
    {
        return unchecked((ushort)IPAddress.NetworkToHostOrder(unchecked((short)(value & 0xffff))));
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr table,
        ref int size,
        bool order,
        int addressFamily,
        int tableClass,
        uint reserved);

    private const int AddressFamilyInet = 2;
    private const int TcpTableOwnerPidAll = 5;
    private const uint ErrorSuccess = 0;
    private const uint ErrorInsufficientBuffer = 122;
    private const uint TcpStateEstablished = 5;
    private static readonly string[] ProcessNames =
    [
        "AION2-Win64-Shipping",
        "Client-Win64-Shipping",
        "AION2",
    ];

    private readonly record struct Endpoint(string Address, int Port);
    private readonly record struct Connection(Endpoint Local, Endpoint Remote);

    /// <summary>
    /// The six sequential uint fields set rowSize to 24 bytes, and that value steps the walk from
    /// one row to the next.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MibTcpRowOwnerPid
    {
        public uint State;
        public uint LocalAddress;
        public uint LocalPort;
        public uint RemoteAddress;
        public uint RemotePort;
        public uint OwningPid;
    }
}

public sealed record CaptureAdapter(
    string Id,
    string Name,
    string Description,
    string Ipv4,
    bool HasGateway,
    bool IsVirtual,
    bool IsVpn,
    bool IsRecommended)
{
    /// <summary>
    /// The VPN tag takes priority over the virtual tag, and a trailing asterisk marks the
    /// recommended adapter, for example "Ethernet - &lt;ipv4&gt; [VPN] *".
    /// </summary>
    public string Label => $"{Name} - {Ipv4}{(IsVpn ? " [VPN]" : IsVirtual ? " [virtual]" : "")}{(IsRecommended ? " *" : "")}";
}
