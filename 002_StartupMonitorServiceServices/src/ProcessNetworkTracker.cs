/*
 * Reads the operating system's TCP and UDP connection tables through iphlpapi to produce two
 * results: per-process TCP throughput with per-process socket counts (CaptureNetworkBandwidth),
 * and a list of sockets with owning process names (GetSockets). Throughput comes from
 * per-connection extended statistics. Each established TCP connection is keyed by its endpoints
 * and its cumulative in+out byte total is stored, so the next call can divide the growth by the
 * elapsed time. Both paths read the tables into unmanaged buffers that are allocated once, only
 * grown, shared between the paths and freed in Dispose. CaptureNetworkBandwidth, GetSockets and
 * Dispose all take the _sync lock before touching them. The socket list is cached for 500 ms and
 * handed out as copies, while process names are cached for 15 seconds.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Serilog;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Keeps per-connection byte totals between samples, so one instance has to be reused across calls
/// for CaptureNetworkBandwidth to report any throughput. It also owns unmanaged memory that is
/// released only by Dispose.
/// </summary>
public class ProcessNetworkTracker : IDisposable
{
    // Constants for protocol family and table types
    private const int AF_INET = 2;
    /// <summary>
    /// Windows address-family values passed as ulAf: 2 selects the IPv4 tables and 23 the IPv6
    /// tables.
    /// </summary>
    private const int AF_INET6 = 23;
    /// <summary>
    /// Table class 5 asks for every TCP row in any state together with its owning process id.
    /// </summary>
    private const int TCP_TABLE_OWNER_PID_ALL = 5;
    /// <summary>
    /// UDP table class 1 returns local endpoints together with their owning process ids.
    /// </summary>
    private const int UDP_TABLE_OWNER_PID = 1;

    // TCP State in Win32 API
    private const uint MIB_TCP_STATE_ESTABLISHED = 5;

    // TCP Estats settings
    private const int TcpConnectionEstatsData = 1;

    // Win32 error code
    private const uint ERROR_INSUFFICIENT_BUFFER = 122u;

    // Structs mapping to Win32 API

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW_OWNER_PID
    {
        /// <summary>
        /// Fields mirror the native owner-pid TCP row in order, and Marshal.SizeOf of this struct
        /// is also the stride used to step from row to row. Adding, removing or reordering fields
        /// would misread every row after the first. Addresses and ports stay raw dwords and are
        /// converted later by ParseIpv4 and NormalizePort.
        /// </summary>
        public uint dwState;
        public uint dwLocalAddr;
        public uint dwLocalPort;
        public uint dwRemoteAddr;
        public uint dwRemotePort;
        public uint dwOwningPid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCP6ROW_OWNER_PID
    {
        /// <summary>
        /// The 16-byte address arrays are marshalled inline, and each scope id sits between its
        /// address and port. State and pid come last here, unlike the IPv4 row, where state is
        /// first.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ucLocalAddr;
        public uint dwLocalScopeId;
        public uint dwLocalPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ucRemoteAddr;
        public uint dwRemoteScopeId;
        public uint dwRemotePort;
        public uint dwState;
        public uint dwOwningPid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW
    {
        /// <summary>
        /// This is the row shape the EStats functions take to identify a connection: the owner-pid
        /// row minus its pid. CollectIpv4Sockets fills it field by field.
        /// </summary>
        public uint dwState;
        public uint dwLocalAddr;
        public uint dwLocalPort;
        public uint dwRemoteAddr;
        public uint dwRemotePort;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCP6ROW
    {
        /// <summary>
        /// State is the first field here, although it is near the end of the owner-pid IPv6 row, so
        /// CollectIpv6Sockets copies by field name, not by position.
        /// </summary>
        public uint State;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] LocalAddr;
        public uint dwLocalScopeId;
        public uint dwLocalPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] RemoteAddr;
        public uint dwRemoteScopeId;
        public uint dwRemotePort;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_UDPROW_OWNER_PID
    {
        /// <summary>
        /// UDP rows carry only a local endpoint and a pid. That is why UDP sockets are listed
        /// without a remote side and only add to socket counts in the bandwidth path.
        /// </summary>
        public uint dwLocalAddr;
        public uint dwLocalPort;
        public uint dwOwningPid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_UDP6ROW_OWNER_PID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ucLocalAddr;
        public uint dwLocalScopeId;
        public uint dwLocalPort;
        public uint dwOwningPid;
    }

    /// <summary>
    /// Read-only dynamic data returned by the data-statistics call. Only DataBytesIn and
    /// DataBytesOut are used, summed into a running per-connection total, and the marshalled size
    /// of this struct (_rodSize) is the output buffer size passed to the Get calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TCP_ESTATS_DATA_ROD_v0
    {
        public ulong DataBytesOut;       // Количество байтов, отправленных приложением (отданных в TCP-стек)
        public ulong DataSegsOut;        // Количество сегментов с данными, отправленных приложением
        public ulong DataBytesIn;        // Количество байтов, принятых приложением (считанных из TCP-стека)
        public ulong DataSegsIn;         // Количество сегментов с данными, принятых приложением
        public ulong SegsOut;            // Общее количество всех TCP-сегментов, отправленных (включая ACK и служебные)
        public ulong SegsIn;             // Общее количество всех TCP-сегментов, принятых (включая ACK и служебные)
        public uint SoftErrors;          // Количество мягких ошибок
        public uint SoftErrorReason;     // Код причины последней мягкой ошибки
        public uint SndUna;              // Порядковый номер следующего ожидаемого подтверждения (unacknowledged)
        public uint SndNxt;              // Порядковый номер, который будет отправлен при следующей отправке данных
        public uint SndMax;              // Максимальный порядковый номер, когда-либо отправленный (включая ретрансмиссии)
        public ulong ThruBytesAcked;     // Количество байтов, успешно подтвержденных (ACK) удаленной стороной
        public uint RcvNxt;              // Следующий ожидаемый порядковый номер TCP-сегмента для приема
        public ulong ThruBytesReceived;  // Количество байтов, принятых и успешно собранных из сети
    }

    // P/Invoke declarations
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int TableClass, uint reserved);

    /// <summary>
    /// Reads statistics for one IPv4 connection identified by row. The rw and ros slots are passed
    /// as null with zero size, so only the rod buffer is filled, and 0 means success.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetPerTcpConnectionEStats(
        ref MIB_TCPROW row, int EstatsType,
        IntPtr rw, int rwVersion, int rwSize, IntPtr ros, int rosVersion, int rosSize,
        IntPtr rod, int rodVersion, int rodSize);

    /// <summary>
    /// Writes the rw block for one connection. The code passes the single byte in
    /// _rwEnableCollection here the first time it sees a connection, before reading its counters.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint SetPerTcpConnectionEStats(
        ref MIB_TCPROW row, int EstatsType, [In] byte[] rw, int rwVersion, int rwSize, int Offset);

    /// <summary>
    /// IPv6 counterpart of GetPerTcpConnectionEStats; it identifies the connection by a MIB_TCP6ROW
    /// that includes the scope ids.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetPerTcp6ConnectionEStats(
        ref MIB_TCP6ROW row, int EstatsType,
        IntPtr rw, int rwVersion, int rwSize, IntPtr ros, int rosVersion, int rosSize,
        IntPtr rod, int rodVersion, int rodSize);

    /// <summary>
    /// IPv6 counterpart of the call that switches statistics collection on.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint SetPerTcp6ConnectionEStats(
        ref MIB_TCP6ROW row, int EstatsType, [In] byte[] rw, int rwVersion, int rwSize, int Offset);

    /// <summary>
    /// Follows the same two-call size protocol as the TCP table call. Called with a null buffer, it
    /// only reports the needed byte count through pdwSize.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(IntPtr pUdpTable, ref int pdwSize, bool bOrder, int ulAf, int TableClass, uint reserved);

    // State tracking for network bandwidth delta calculation
    public readonly struct SocketKey4 : IEquatable<SocketKey4>
    {
        /// <summary>
        /// Dictionary key for one IPv4 TCP connection: raw addresses plus host-order ports. The
        /// same four-tuple seen in two successive samples maps to the same entry in
        /// _prevSocketBytes4.
        /// </summary>
        public readonly uint LocalAddr;
        public readonly ushort LocalPort;
        public readonly uint RemoteAddr;
        public readonly ushort RemotePort;

        /// <summary>
        /// Ports arrive as the table's network-order dword; normalising them here keeps the upper
        /// 16 bits, which NormalizePort drops, out of the key.
        /// </summary>
        public SocketKey4(uint localAddr, uint localPortNetworkOrder, uint remoteAddr, uint remotePortNetworkOrder)
        {
            LocalAddr = localAddr;
            LocalPort = NormalizePort(localPortNetworkOrder);
            RemoteAddr = remoteAddr;
            RemotePort = NormalizePort(remotePortNetworkOrder);
        }

        public bool Equals(SocketKey4 other)
        {
            return LocalAddr == other.LocalAddr
                && LocalPort == other.LocalPort
                && RemoteAddr == other.RemoteAddr
                && RemotePort == other.RemotePort;
        }

        public override bool Equals(object? obj)
        {
            return obj is SocketKey4 other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Multiply-by-397-and-xor combine; unchecked lets the multiplication wrap instead of
            // throwing even under checked builds. Collisions are settled by Equals, which compares
            // all four fields.
            unchecked
            {
                int hash = (int)LocalAddr;
                hash = hash * 397 ^ LocalPort;
                hash = hash * 397 ^ (int)RemoteAddr;
                hash = hash * 397 ^ RemotePort;
                return hash;
            }
        }
    }

    /// <summary>
    /// IPv6 key with each 16-byte address packed into two ulongs, so the struct stays a value type
    /// with field-wise equality. Scope ids are part of identity: the same link-local address on two
    /// interfaces gives two different keys.
    /// </summary>
    public readonly struct SocketKey6 : IEquatable<SocketKey6>
    {
        public readonly ulong LocalAddrHi;
        public readonly ulong LocalAddrLo;
        public readonly uint LocalScopeId;
        public readonly ushort LocalPort;
        public readonly ulong RemoteAddrHi;
        public readonly ulong RemoteAddrLo;
        public readonly uint RemoteScopeId;
        public readonly ushort RemotePort;

        public SocketKey6(
            byte[] localAddr,
            uint localScopeId,
            uint localPortNetworkOrder,
            byte[] remoteAddr,
            uint remoteScopeId,
            uint remotePortNetworkOrder)
        {
            // Validation runs before the span reads. Arrays longer than 16 bytes are rejected
            // rather than silently truncated, and shorter ones would otherwise fail inside the
            // slicing.
            ArgumentNullException.ThrowIfNull(localAddr);
            ArgumentNullException.ThrowIfNull(remoteAddr);
            if (localAddr.Length != 16)
                throw new ArgumentException("IPv6-адрес должен содержать 16 байт.", nameof(localAddr));
            if (remoteAddr.Length != 16)
                throw new ArgumentException("IPv6-адрес должен содержать 16 байт.", nameof(remoteAddr));

            Span<byte> local = localAddr;
            Span<byte> remote = remoteAddr;
            // The little-endian read is only a packing choice: bytes 0–7 go to Hi and 8–15 to Lo.
            // Both sides of any comparison are packed the same way, and these values are never
            // turned back into an address, so byte order does not matter.
            LocalAddrHi = BinaryPrimitives.ReadUInt64LittleEndian(local[..8]);
            LocalAddrLo = BinaryPrimitives.ReadUInt64LittleEndian(local[8..16]);
            LocalScopeId = localScopeId;
            LocalPort = NormalizePort(localPortNetworkOrder);
            RemoteAddrHi = BinaryPrimitives.ReadUInt64LittleEndian(remote[..8]);
            RemoteAddrLo = BinaryPrimitives.ReadUInt64LittleEndian(remote[8..16]);
            RemoteScopeId = remoteScopeId;
            RemotePort = NormalizePort(remotePortNetworkOrder);
        }

        public bool Equals(SocketKey6 other)
        {
            return LocalAddrHi == other.LocalAddrHi
                && LocalAddrLo == other.LocalAddrLo
                && LocalScopeId == other.LocalScopeId
                && LocalPort == other.LocalPort
                && RemoteAddrHi == other.RemoteAddrHi
                && RemoteAddrLo == other.RemoteAddrLo
                && RemoteScopeId == other.RemoteScopeId
                && RemotePort == other.RemotePort;
        }

        public override bool Equals(object? obj)
        {
            return obj is SocketKey6 other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each ulong contributes its low and high 32 bits as separate terms, so both
                // halves of every address affect the hash, twelve terms in all.
                int hash = (int)LocalAddrHi;
                hash = hash * 397 ^ (int)(LocalAddrHi >> 32);
                hash = hash * 397 ^ (int)LocalAddrLo;
                hash = hash * 397 ^ (int)(LocalAddrLo >> 32);
                hash = hash * 397 ^ (int)LocalScopeId;
                hash = hash * 397 ^ LocalPort;
                hash = hash * 397 ^ (int)RemoteAddrHi;
                hash = hash * 397 ^ (int)(RemoteAddrHi >> 32);
                hash = hash * 397 ^ (int)RemoteAddrLo;
                hash = hash * 397 ^ (int)(RemoteAddrLo >> 32);
                hash = hash * 397 ^ (int)RemoteScopeId;
                hash = hash * 397 ^ RemotePort;
                return hash;
            }
        }
    }

    /// <summary>
    /// Guards all mutable state below, including the unmanaged table buffers that the bandwidth
    /// path and the socket-list path both reuse.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Holds each connection's cumulative DataBytesIn+DataBytesOut from the previous
    /// CaptureNetworkBandwidth call. The map is replaced wholesale on each call, so connections
    /// that vanished drop out on their own; the capacities only set initial sizing.
    /// </summary>
    private Dictionary<SocketKey4, ulong> _prevSocketBytes4 = new(capacity: 128);
    private Dictionary<SocketKey6, ulong> _prevSocketBytes6 = new(capacity: 64);
    /// <summary>
    /// Set at construction, so the first capture measures from the constructor. That first call
    /// reports no throughput anyway, because the previous-byte maps start empty.
    /// </summary>
    private DateTime _lastSampleTime = DateTime.UtcNow;
    /// <summary>
    /// How long one GetSockets snapshot is reused before the tables are read again.
    /// </summary>
    internal static readonly TimeSpan SocketSnapshotLifetime = TimeSpan.FromMilliseconds(500);
    private List<ProcessNetworkSocket> _socketSnapshot = new();
    /// <summary>
    /// Each table has its own buffer and byte capacity. EnsureBuffer grows them on demand, and they
    /// are kept until Dispose.
    /// </summary>
    private nint _tcp4Buffer;
    private int _tcp4Capacity;
    private nint _tcp6Buffer;
    private int _tcp6Capacity;
    private nint _udp4Buffer;
    private int _udp4Capacity;
    private nint _udp6Buffer;
    private int _udp6Capacity;
    /// <summary>
    /// Output buffer for per-connection statistics, sized to _rodSize and reused for every
    /// connection read.
    /// </summary>
    private nint _rodBuffer;
    private int _rodCapacity;
    /// <summary>
    /// The rw block passed to the Set calls: one byte holding 1, which the code uses to switch data
    /// statistics collection on.
    /// </summary>
    private readonly byte[] _rwEnableCollection = [1];
    private readonly int _rodSize = Marshal.SizeOf<TCP_ESTATS_DATA_ROD_v0>();
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Maps a pid to its resolved executable name and the UTC time after which it is looked up
    /// again. Failed lookups are cached too, as an empty string.
    /// </summary>
    private readonly ConcurrentDictionary<int, (string Name, DateTime Expires)> _procNameCache = new();
    /// <summary>
    /// When set, GetSockets takes its socket list from this delegate instead of reading the OS
    /// tables.
    /// </summary>
    private readonly Func<List<ProcessNetworkSocket>>? _socketProvider;
    /// <summary>
    /// A TimeProvider timestamp, compared only through _timeProvider.GetElapsedTime.
    /// _hasSocketSnapshot marks whether it and _socketSnapshot hold a collected list yet.
    /// </summary>
    private long _socketSnapshotTimestamp;
    private bool _hasSocketSnapshot;
    private bool _disposed;

    /// <summary>
    /// Uses the system clock and reads the real OS tables.
    /// </summary>
    public ProcessNetworkTracker()
    {
        _timeProvider = TimeProvider.System;
    }

    /// <summary>
    /// Lets the socket list and its clock be supplied from outside. CaptureNetworkBandwidth still
    /// reads the OS tables and still times itself with DateTime.UtcNow.
    /// </summary>
    internal ProcessNetworkTracker(Func<List<ProcessNetworkSocket>> socketProvider, TimeProvider timeProvider)
    {
        _socketProvider = socketProvider ?? throw new ArgumentNullException(nameof(socketProvider));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Returns, per pid, TCP bytes per second since the previous call, their sum, and the number of
    /// TCP and UDP sockets each pid owns. Socket counts include every TCP state. Throughput comes
    /// only from established connections whose statistics read succeeded in both this call and the
    /// previous one.
    /// </summary>
    public (Dictionary<int, long> BytesPerSecond, long TotalBytesPerSecond, Dictionary<int, int> SocketCounts) CaptureNetworkBandwidth()
    {
        using var profile = ExecutionProfiler.Measure("Service.Network.CaptureBandwidth");
        lock (_sync)
        {
            // Checked inside the lock because Dispose frees the buffers under the same lock.
            ObjectDisposedException.ThrowIf(_disposed, this);

            // The interval is measured with DateTime.UtcNow, independent of the injected
            // TimeProvider.
            var now = DateTime.UtcNow;
            double timeDeltaSeconds = (now - _lastSampleTime).TotalSeconds;
            // For example, two calls 10 ms apart that saw 1,000 new bytes report 1,000 / 0.05 =
            // 20,000 B/s rather than 100,000.
            if (timeDeltaSeconds < 0.05)
                timeDeltaSeconds = 0.05; // Минимальный временной лаг во избежание сверхбольших скоростей

            // Fresh maps are built on every call and swapped in at the end, so connections missing
            // from this sample are forgotten. They are sized from last time to limit rehashing.
            var currentSocketBytes4 = new Dictionary<SocketKey4, ulong>(Math.Max(64, _prevSocketBytes4.Count));
            var currentSocketBytes6 = new Dictionary<SocketKey6, ulong>(Math.Max(32, _prevSocketBytes6.Count));
            var accumulatedBytesByPid = new Dictionary<int, ulong>(64);
            var socketCounts = new Dictionary<int, int>(128);

            // Each collector compares against the previous maps before they are replaced below.
            // Each one also catches its own exceptions, so a failure in one address family does
            // not stop the others.
            CollectIpv4Sockets(currentSocketBytes4, accumulatedBytesByPid, socketCounts);
            CollectIpv6Sockets(currentSocketBytes6, accumulatedBytesByPid, socketCounts);
            CollectUdpPids(socketCounts);

            var resultBytesPerSecond = new Dictionary<int, long>(accumulatedBytesByPid.Count);
            long totalBytesPerSecond = 0;

            // For example, a pid whose two connections grew by 300,000 and 700,000 bytes over a
            // 2-second interval gets 1,000,000 / 2 = 500,000 B/s. The cast to long truncates any
            // fraction.
            foreach (var (pid, accumulatedBytes) in accumulatedBytesByPid)
            {
                if (accumulatedBytes > 0)
                {
                    long bytesPerSec = (long)(accumulatedBytes / timeDeltaSeconds);
                    resultBytesPerSecond[pid] = bytesPerSec;
                    totalBytesPerSecond += bytesPerSec;
                }
            }

            // The swap happens only after all collectors ran, so every collector in this call
            // compared against the same previous sample.
            _prevSocketBytes4 = currentSocketBytes4;
            _prevSocketBytes6 = currentSocketBytes6;
            _lastSampleTime = now;

            return (resultBytesPerSecond, totalBytesPerSecond, socketCounts);
        }
    }

    private void CollectIpv4Sockets(
        Dictionary<SocketKey4, ulong> currentSocketBytes,
        Dictionary<int, ulong> accumulatedBytesByPid,
        Dictionary<int, int> socketCounts)
    {
        int tableSize = 0;
        // Size probe: with a null buffer, the call only writes the needed byte count into
        // tableSize. Its return code is ignored, and a non-positive size means there is nothing to
        // read.
        GetExtendedTcpTable(IntPtr.Zero, ref tableSize, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
        if (tableSize <= 0)
            return;

        var buffer = EnsureBuffer(ref _tcp4Buffer, ref _tcp4Capacity, tableSize);
        uint ret = GetExtendedTcpTable(buffer, ref tableSize, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
        // The table can grow between the probe and the real read; tableSize then holds the new
        // size, and one regrow-and-retry is made. Any other nonzero result, or a second failure,
        // skips IPv4 TCP for this sample without logging.
        if (ret == ERROR_INSUFFICIENT_BUFFER)
        {
            buffer = EnsureBuffer(ref _tcp4Buffer, ref _tcp4Capacity, tableSize);
            ret = GetExtendedTcpTable(buffer, ref tableSize, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
        }
        if (ret != 0)
            return;

        // The statistics buffer is reused for every connection, so each row's counters are copied
        // out with PtrToStructure before the next call overwrites them.
        var estatsBuffer = EnsureBuffer(ref _rodBuffer, ref _rodCapacity, _rodSize);
        try
        {
            // The table starts with a 32-bit row count, and the rows follow from offset 4, each
            // Marshal.SizeOf<MIB_TCPROW_OWNER_PID>() bytes long.
            int rowCount = Marshal.ReadInt32(buffer);
            var tablePtr = IntPtr.Add(buffer, 4);
            int rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();

            for (int i = 0; i < rowCount; i++)
            {
                var rowPtr = IntPtr.Add(tablePtr, i * rowSize);
                var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(rowPtr);
                int pid = (int)row.dwOwningPid;
                // Rows with pid 0 are neither counted nor measured here. The socket list, by
                // contrast, keeps them and labels them "System (Kernel/Idle)".
                if (pid <= 0)
                    continue;

                // Counted for every state, including listening sockets and closing states.
                socketCounts[pid] = socketCounts.GetValueOrDefault(pid) + 1;

                if (row.dwState == MIB_TCP_STATE_ESTABLISHED)
                {
                    // The EStats calls take the pid-less row form, so the endpoint fields are
                    // copied into it.
                    var tcpRow = new MIB_TCPROW
                    {
                        dwState = row.dwState,
                        dwLocalAddr = row.dwLocalAddr,
                        dwLocalPort = row.dwLocalPort,
                        dwRemoteAddr = row.dwRemoteAddr,
                        dwRemotePort = row.dwRemotePort
                    };

                    var key = new SocketKey4(row.dwLocalAddr, row.dwLocalPort, row.dwRemoteAddr, row.dwRemotePort);

                    // Включить сбор статистики, если мы видим этот сокет впервые
                    if (!_prevSocketBytes4.ContainsKey(key))
                    {
                        // Collection is switched on for connections missing from the previous
                        // sample. That covers new connections and also those whose read failed
                        // last time, since only successful reads are stored. The result of this
                        // call is not checked; a failure shows up as a failed Get below.
                        SetPerTcpConnectionEStats(ref tcpRow, TcpConnectionEstatsData, _rwEnableCollection, 0, _rwEnableCollection.Length, 0);
                    }

                    // Вызов API
                    var statsResult = GetPerTcpConnectionEStats(
                        ref tcpRow, TcpConnectionEstatsData,
                        IntPtr.Zero, 0, 0, // RW not requested
                        IntPtr.Zero, 0, 0, // ROS not requested
                        estatsBuffer, 0, _rodSize); // ROD requested (statistics)

                    // On failure, the connection is left out of currentSocketBytes, so the next
                    // sample treats it as new and switches collection on again.
                    if (statsResult == 0)
                    {
                        var stats = Marshal.PtrToStructure<TCP_ESTATS_DATA_ROD_v0>(estatsBuffer);
                        // Application bytes in both directions; the stored previous value is this
                        // same sum, so the two compare directly.
                        ulong totalBytes = stats.DataBytesIn + stats.DataBytesOut;
                        currentSocketBytes[key] = totalBytes;

                        // A first sighting stores the baseline but adds nothing. If the total did
                        // not grow, for instance because it is equal or smaller, no delta is added
                        // and the new total becomes the baseline.
                        if (_prevSocketBytes4.TryGetValue(key, out ulong prev) && totalBytes > prev)
                        {
                            ulong deltaBytes = totalBytes - prev;
                            accumulatedBytesByPid[pid] = accumulatedBytesByPid.GetValueOrDefault(pid) + deltaBytes;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions while walking the rows are logged at Debug level and swallowed. Counts
            // and deltas added before the failing row stay in the caller's maps.
            Log.Debug(ex, "ProcessNetworkTracker: не удалось прочитать системный снимок или метаданные процесса");
            // Ignore API fallback failures (e.g. lack of admin privileges)
        }
    }

    private void CollectIpv6Sockets(
        Dictionary<SocketKey6, ulong> currentSocketBytes,
        Dictionary<int, ulong> accumulatedBytesByPid,
        Dictionary<int, int> socketCounts)
    {
        // Runs the same probe, retry, enable and delta steps as CollectIpv4Sockets, but with the
        // IPv6 table, its own buffer, SocketKey6 and the IPv6 EStats calls. Only the statistics
        // buffer is shared with the IPv4 pass.
        int tableSize6 = 0;
        GetExtendedTcpTable(IntPtr.Zero, ref tableSize6, false, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0);
        if (tableSize6 <= 0)
            return;

        var buffer6 = EnsureBuffer(ref _tcp6Buffer, ref _tcp6Capacity, tableSize6);
        uint ret6 = GetExtendedTcpTable(buffer6, ref tableSize6, false, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0);
        if (ret6 == ERROR_INSUFFICIENT_BUFFER)
        {
            buffer6 = EnsureBuffer(ref _tcp6Buffer, ref _tcp6Capacity, tableSize6);
            ret6 = GetExtendedTcpTable(buffer6, ref tableSize6, false, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0);
        }
        if (ret6 != 0)
            return;

        var estatsBuffer = EnsureBuffer(ref _rodBuffer, ref _rodCapacity, _rodSize);
        try
        {
            int rowCount = Marshal.ReadInt32(buffer6);
            var tablePtr = IntPtr.Add(buffer6, 4);
            int rowSize = Marshal.SizeOf<MIB_TCP6ROW_OWNER_PID>();

            for (int i = 0; i < rowCount; i++)
            {
                var rowPtr = IntPtr.Add(tablePtr, i * rowSize);
                var row = Marshal.PtrToStructure<MIB_TCP6ROW_OWNER_PID>(rowPtr);
                int pid = (int)row.dwOwningPid;
                if (pid <= 0)
                    continue;

                socketCounts[pid] = socketCounts.GetValueOrDefault(pid) + 1;

                if (row.dwState == MIB_TCP_STATE_ESTABLISHED)
                {
                    // Copied by field name because field order differs between the two IPv6 row
                    // types. The address arrays are assigned by reference, not duplicated.
                    var tcpRow6 = new MIB_TCP6ROW
                    {
                        State = row.dwState,
                        LocalAddr = row.ucLocalAddr,
                        dwLocalScopeId = row.dwLocalScopeId,
                        dwLocalPort = row.dwLocalPort,
                        RemoteAddr = row.ucRemoteAddr,
                        dwRemoteScopeId = row.dwRemoteScopeId,
                        dwRemotePort = row.dwRemotePort
                    };

                    // The same marshalled arrays feed the key; SizeConst 16 on the row type gives
                    // them the 16-byte length SocketKey6 requires.
                    var key = new SocketKey6(
                        row.ucLocalAddr, row.dwLocalScopeId, row.dwLocalPort,
                        row.ucRemoteAddr, row.dwRemoteScopeId, row.dwRemotePort);

                    // Enabled for connections missing from the previous sample, exactly as in the
                    // IPv4 pass.
                    if (!_prevSocketBytes6.ContainsKey(key))
                    {
                        SetPerTcp6ConnectionEStats(ref tcpRow6, TcpConnectionEstatsData, _rwEnableCollection, 0, _rwEnableCollection.Length, 0);
                    }

                    var statsResult = GetPerTcp6ConnectionEStats(
                        ref tcpRow6, TcpConnectionEstatsData,
                        IntPtr.Zero, 0, 0,
                        IntPtr.Zero, 0, 0,
                        estatsBuffer, 0, _rodSize);

                    if (statsResult == 0)
                    {
                        var stats = Marshal.PtrToStructure<TCP_ESTATS_DATA_ROD_v0>(estatsBuffer);
                        ulong totalBytes = stats.DataBytesIn + stats.DataBytesOut;
                        currentSocketBytes[key] = totalBytes;

                        // A first sighting or a total that did not grow adds nothing, and the
                        // current total becomes the next baseline.
                        if (_prevSocketBytes6.TryGetValue(key, out ulong prev) && totalBytes > prev)
                        {
                            ulong deltaBytes = totalBytes - prev;
                            accumulatedBytesByPid[pid] = accumulatedBytesByPid.GetValueOrDefault(pid) + deltaBytes;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "ProcessNetworkTracker: не удалось прочитать системный снимок или метаданные процесса");
            // Ignore API fallback failures (e.g. lack of admin privileges)
        }
    }

    /// <summary>
    /// Adds UDP endpoints to the per-pid socket counts only. UDP gets no statistics here, so it
    /// contributes no throughput. IPv4 and IPv6 are handled independently, each with the same
    /// probe-and-retry pattern, so a failure in one does not skip the other.
    /// </summary>
    private void CollectUdpPids(Dictionary<int, int> socketCounts)
    {
        int udpSize4 = 0;
        GetExtendedUdpTable(IntPtr.Zero, ref udpSize4, false, AF_INET, UDP_TABLE_OWNER_PID, 0);
        if (udpSize4 > 0)
        {
            var udpBuffer4 = EnsureBuffer(ref _udp4Buffer, ref _udp4Capacity, udpSize4);
            uint udpRet4 = GetExtendedUdpTable(udpBuffer4, ref udpSize4, false, AF_INET, UDP_TABLE_OWNER_PID, 0);
            if (udpRet4 == ERROR_INSUFFICIENT_BUFFER)
            {
                udpBuffer4 = EnsureBuffer(ref _udp4Buffer, ref _udp4Capacity, udpSize4);
                udpRet4 = GetExtendedUdpTable(udpBuffer4, ref udpSize4, false, AF_INET, UDP_TABLE_OWNER_PID, 0);
            }

            // A failed read here leaves the counts as they are and continues with IPv6.
            if (udpRet4 == 0)
            {
                try
                {
                    int count4 = Marshal.ReadInt32(udpBuffer4);
                    var ptr4 = IntPtr.Add(udpBuffer4, 4);
                    int rowSize4 = Marshal.SizeOf<MIB_UDPROW_OWNER_PID>();

                    for (int i = 0; i < count4; i++)
                    {
                        var rowPtr = IntPtr.Add(ptr4, i * rowSize4);
                        var row = Marshal.PtrToStructure<MIB_UDPROW_OWNER_PID>(rowPtr);
                        int pid = (int)row.dwOwningPid;
                        if (pid > 0)
                            socketCounts[pid] = socketCounts.GetValueOrDefault(pid) + 1;
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "ProcessNetworkTracker: не удалось прочитать системный снимок или метаданные процесса");
                }
            }
        }

        int udpSize6 = 0;
        GetExtendedUdpTable(IntPtr.Zero, ref udpSize6, false, AF_INET6, UDP_TABLE_OWNER_PID, 0);
        if (udpSize6 > 0)
        {
            var udpBuffer6 = EnsureBuffer(ref _udp6Buffer, ref _udp6Capacity, udpSize6);
            uint udpRet6 = GetExtendedUdpTable(udpBuffer6, ref udpSize6, false, AF_INET6, UDP_TABLE_OWNER_PID, 0);
            if (udpRet6 == ERROR_INSUFFICIENT_BUFFER)
            {
                udpBuffer6 = EnsureBuffer(ref _udp6Buffer, ref _udp6Capacity, udpSize6);
                udpRet6 = GetExtendedUdpTable(udpBuffer6, ref udpSize6, false, AF_INET6, UDP_TABLE_OWNER_PID, 0);
            }

            if (udpRet6 == 0)
            {
                try
                {
                    int count6 = Marshal.ReadInt32(udpBuffer6);
                    var ptr6 = IntPtr.Add(udpBuffer6, 4);
                    int rowSize6 = Marshal.SizeOf<MIB_UDP6ROW_OWNER_PID>();

                    for (int i = 0; i < count6; i++)
                    {
                        var rowPtr = IntPtr.Add(ptr6, i * rowSize6);
                        var row = Marshal.PtrToStructure<MIB_UDP6ROW_OWNER_PID>(rowPtr);
                        int pid = (int)row.dwOwningPid;
                        if (pid > 0)
                            socketCounts[pid] = socketCounts.GetValueOrDefault(pid) + 1;
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "ProcessNetworkTracker: не удалось прочитать системный снимок или метаданные процесса");
                }
            }
        }
    }

    /// <summary>
    /// Grows one cached unmanaged buffer to at least requiredSize bytes and returns its current
    /// address. It never shrinks, so capacity ends up as the largest size seen. A zero or negative
    /// request still allocates 1 byte, so the pointer is never left null.
    /// </summary>
    private static IntPtr EnsureBuffer(ref IntPtr buffer, ref int capacity, int requiredSize)
    {
        if (requiredSize <= 0)
            requiredSize = 1;

        if (buffer == IntPtr.Zero)
        {
            buffer = Marshal.AllocHGlobal(requiredSize);
            capacity = requiredSize;
        }
        else if (capacity < requiredSize)
        {
            // ReAllocHGlobal can move the block. The new address is written back through ref so
            // that later calls and FreeBuffer see it, and callers must use the returned pointer.
            buffer = Marshal.ReAllocHGlobal(buffer, (IntPtr)requiredSize);
            capacity = requiredSize;
        }

        return buffer;
    }

    /// <summary>
    /// Returns the sockets of one process, or of all processes when targetPid is zero or negative.
    /// The full list is collected at most once per SocketSnapshotLifetime and filtered per call, so
    /// calls with different pids within 500 ms share one read.
    /// </summary>
    public List<ProcessNetworkSocket> GetSockets(int targetPid = -1)
    {
        using var scanProfile = ExecutionProfiler.Profile("Service.NetworkConnectionsScan");
        using var profile = ExecutionProfiler.Measure("Service.Network.GetSockets");
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            long now = _timeProvider.GetTimestamp();
            // The flag forces the first call to collect, whatever the timestamp's value.
            if (!_hasSocketSnapshot
                || _timeProvider.GetElapsedTime(_socketSnapshotTimestamp, now) >= SocketSnapshotLifetime)
            {
                // Null entries from a supplied provider are dropped. Each socket is cloned on the
                // way in, so later changes to the provider's objects do not alter the cache.
                _socketSnapshot = (_socketProvider is null ? CollectSocketSnapshot() : _socketProvider())
                    .Where(socket => socket is not null)
                    .Select(CloneSocket)
                    .ToList();
                _socketSnapshotTimestamp = now;
                _hasSocketSnapshot = true;
            }

            // Cloned again on the way out, so callers can modify the returned objects without
            // affecting the cache or other callers.
            return _socketSnapshot
                .Where(socket => targetPid <= 0 || socket.ProcessId == targetPid)
                .Select(CloneSocket)
                .ToList();
        }
    }

    /// <summary>
    /// Field-by-field copy. A property added to ProcessNetworkSocket has to be added here as well,
    /// or it is lost from cached and returned sockets.
    /// </summary>
    private static ProcessNetworkSocket CloneSocket(ProcessNetworkSocket socket)
    {
        return new ProcessNetworkSocket
        {
            ProcessId = socket.ProcessId,
            ProcessName = socket.ProcessName,
            Protocol = socket.Protocol,
            LocalAddress = socket.LocalAddress,
            LocalPort = socket.LocalPort,
            RemoteAddress = socket.RemoteAddress,
            RemotePort = socket.RemotePort,
            State = socket.State,
            IsRemotePrivate = socket.IsRemotePrivate
        };
    }

    /// <summary>
    /// Reads all four socket tables into one list, with TCP before UDP and IPv4 before IPv6 within
    /// each, resolving each owner pid to a name through a short-lived cache. It runs inside
    /// GetSockets' lock, which keeps it from using the shared table buffers while
    /// CaptureNetworkBandwidth does.
    /// </summary>
    private List<ProcessNetworkSocket> CollectSocketSnapshot()
    {
        var sockets = new List<ProcessNetworkSocket>(64);
        // One timestamp serves the whole snapshot: every expiry check and every new expiry time
        // uses it.
        var now = DateTime.UtcNow;

        // Очистка просроченного кэша
        if (_procNameCache.Count > 128)
        {
            // Expired names are pruned only once the cache passes 128 entries; below that, stale
            // entries stay until a lookup replaces them. Removing while enumerating is permitted
            // on a ConcurrentDictionary.
            foreach (var kvp in _procNameCache)
            {
                if (kvp.Value.Expires <= now)
                    _procNameCache.TryRemove(kvp.Key, out _);
            }
        }

        // Resolves a pid to an executable file name. Pids 0 and 4 get fixed labels without a
        // lookup, negative pids give an empty string, and every other result is cached for 15
        // seconds.
        string GetProcName(int pid)
        {
            // Обработка системных процессов NT Kernel (0 - Idle/Kernel или 4 - System/Minidump)
            if (pid == 0)
                return "System (Kernel/Idle)";
            if (pid == 4)
                return "System";
            if (pid < 0)
                return string.Empty;

            // Expired entries fall through and are resolved again.
            if (_procNameCache.TryGetValue(pid, out var cached) && cached.Expires > now)
                return cached.Name;

            string name = string.Empty;
            try
            {
                // Попытка получить полный путь (безопасное API)
                string? path = ProcessMetadataEnricher.TryGetProcessPath(pid);
                // Only the file name is kept; for example, a path ending in \app.exe gives
                // "app.exe".
                if (!string.IsNullOrEmpty(path))
                {
                    name = Path.GetFileName(path);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ProcessNetworkTracker: не удалось прочитать системный снимок или метаданные процесса");
            }

            // Запасной вариант (fallback), если путь недоступен или не получен из-за недостатка прав UAC
            if (string.IsNullOrEmpty(name))
            {
                // Fallback through Process. ProcessName has no extension, so ".exe" is appended to
                // match the path-based form.
                try
                {
                    using var proc = Process.GetProcessById(pid);
                    name = proc.ProcessName + ".exe";
                }
                catch (Exception ex)
                {
                    Log.Debug(
                        ex,
                        "ProcessNetworkTracker: процесс {Pid} завершился или недоступен",
                        pid);
                    // A process that exited or cannot be opened gets an empty name. That name is
                    // cached like a real one, so the lookup is not retried for 15 seconds.
                    name = string.Empty;
                }
            }

            // Keyed by pid alone, and the name is not re-checked until this entry expires.
            _procNameCache[pid] = (name, now.AddSeconds(15));
            return name;
        }

        // Сбор TCP IPv4
        CollectTcp4Sockets(sockets, -1, GetProcName);

        // Сбор TCP IPv6
        CollectTcp6Sockets(sockets, -1, GetProcName);

        // Сбор UDP IPv4
        CollectUdp4Sockets(sockets, -1, GetProcName);

        // Сбор UDP IPv6
        CollectUdp6Sockets(sockets, -1, GetProcName);

        // All four collectors were given -1, which turns off their per-row pid filter; GetSockets
        // filters the cached list instead.
        return sockets;
    }

    /// <summary>
    /// Appends every IPv4 TCP row, in any state, as a ProcessNetworkSocket. It uses the same size
    /// probe and single retry as the bandwidth path and shares _tcp4Buffer with CollectIpv4Sockets;
    /// both run under _sync, so they never use the buffer at the same time.
    /// </summary>
    private void CollectTcp4Sockets(List<ProcessNetworkSocket> sockets, int targetPid, Func<int, string> getProcName)
    {
        int size = 0;
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
        if (size <= 0)
            return;

        var buffer = EnsureBuffer(ref _tcp4Buffer, ref _tcp4Capacity, size);
        uint ret = GetExtendedTcpTable(buffer, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
        if (ret == ERROR_INSUFFICIENT_BUFFER)
        {
            buffer = EnsureBuffer(ref _tcp4Buffer, ref _tcp4Capacity, size);
            ret = GetExtendedTcpTable(buffer, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
        }
        if (ret != 0)
            return;

        try
        {
            int rowCount = Marshal.ReadInt32(buffer);
            var tablePtr = IntPtr.Add(buffer, 4);
            int rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();

            for (int i = 0; i < rowCount; i++)
            {
                var rowPtr = IntPtr.Add(tablePtr, i * rowSize);
                var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(rowPtr);

                int pid = (int)row.dwOwningPid;
                // A pid filter applies only when targetPid is positive.
                if (targetPid > 0 && pid != targetPid)
                    continue;

                string localIp = ParseIpv4(row.dwLocalAddr);
                int localPort = ParsePort(row.dwLocalPort);
                string remoteIp = ParseIpv4(row.dwRemoteAddr);
                int remotePort = ParsePort(row.dwRemotePort);
                string state = GetTcpStateString(row.dwState);

                // The name is resolved per row, so a process with many sockets hits the cache
                // after its first row. IsRemotePrivate is derived from the remote address text.
                sockets.Add(new ProcessNetworkSocket
                {
                    ProcessId = pid,
                    ProcessName = getProcName(pid),
                    Protocol = "TCP",
                    LocalAddress = localIp,
                    LocalPort = localPort,
                    RemoteAddress = remoteIp,
                    RemotePort = remotePort,
                    State = state,
                    IsRemotePrivate = ProcessNetworkSocket.CheckIsPrivateAddress(remoteIp)
                });
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "ProcessNetworkTracker: не удалось прочитать системный снимок или метаданные процесса");
        }
    }

    /// <summary>
    /// IPv6 variant of CollectTcp4Sockets: the same steps with the IPv6 table and buffer,
    /// scope-aware address text and the protocol label "TCPv6".
    /// </summary>
    private void CollectTcp6Sockets(List<ProcessNetworkSocket> sockets, int targetPid, Func<int, string> getProcName)
    {
        int size = 0;
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0);
        if (size <= 0)
            return;

        var buffer = EnsureBuffer(ref _tcp6Buffer, ref _tcp6Capacity, size);
        uint ret = GetExtendedTcpTable(buffer, ref size, false, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0);
        if (ret == ERROR_INSUFFICIENT_BUFFER)
        {
            buffer = EnsureBuffer(ref _tcp6Buffer, ref _tcp6Capacity, size);
            ret = GetExtendedTcpTable(buffer, ref size, false, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0);
        }
        if (ret != 0)
            return;

        try
        {
            int rowCount = Marshal.ReadInt32(buffer);
            var tablePtr = IntPtr.Add(buffer, 4);
            int rowSize = Marshal.SizeOf<MIB_TCP6ROW_OWNER_PID>();

            for (int i = 0; i < rowCount; i++)
            {
                var rowPtr = IntPtr.Add(tablePtr, i * rowSize);
                var row = Marshal.PtrToStructure<MIB_TCP6ROW_OWNER_PID>(rowPtr);

                int pid = (int)row.dwOwningPid;
                if (targetPid > 0 && pid != targetPid)
                    continue;

                string localIp = ParseIpv6(row.ucLocalAddr, row.dwLocalScopeId);
                int localPort = ParsePort(row.dwLocalPort);
                string remoteIp = ParseIpv6(row.ucRemoteAddr, row.dwRemoteScopeId);
                int remotePort = ParsePort(row.dwRemotePort);
                string state = GetTcpStateString(row.dwState);

                sockets.Add(new ProcessNetworkSocket
                {
                    ProcessId = pid,
                    ProcessName = getProcName(pid),
                    Protocol = "TCPv6",
                    LocalAddress = localIp,
                    LocalPort = localPort,
                    RemoteAddress = remoteIp,
                    RemotePort = remotePort,
                    State = state,
                    IsRemotePrivate = ProcessNetworkSocket.CheckIsPrivateAddress(remoteIp)
                });
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "ProcessNetworkTracker: не удалось прочитать системный снимок или метаданные процесса");
        }
    }

    /// <summary>
    /// UDP rows have only a local endpoint, so each one is reported with remote "*", port 0, state
    /// "LISTENING" and IsRemotePrivate true, under the label "UDP".
    /// </summary>
    private void CollectUdp4Sockets(List<ProcessNetworkSocket> sockets, int targetPid, Func<int, string> getProcName)
    {
        int size = 0;
        GetExtendedUdpTable(IntPtr.Zero, ref size, false, AF_INET, UDP_TABLE_OWNER_PID, 0);
        if (size <= 0)
            return;

        var buffer = EnsureBuffer(ref _udp4Buffer, ref _udp4Capacity, size);
        uint ret = GetExtendedUdpTable(buffer, ref size, false, AF_INET, UDP_TABLE_OWNER_PID, 0);
        if (ret == ERROR_INSUFFICIENT_BUFFER)
        {
            buffer = EnsureBuffer(ref _udp4Buffer, ref _udp4Capacity, size);
            ret = GetExtendedUdpTable(buffer, ref size, false, AF_INET, UDP_TABLE_OWNER_PID, 0);
        }
        if (ret != 0)
            return;

        try
        {
            int rowCount = Marshal.ReadInt32(buffer);
            var tablePtr = IntPtr.Add(buffer, 4);
            int rowSize = Marshal.SizeOf<MIB_UDPROW_OWNER_PID>();

            for (int i = 0; i < rowCount; i++)
            {
                var rowPtr = IntPtr.Add(tablePtr, i * rowSize);
                var row = Marshal.PtrToStructure<MIB_UDPROW_OWNER_PID>(rowPtr);

                int pid = (int)row.dwOwningPid;
                if (targetPid > 0 && pid != targetPid)
                    continue;

                string localIp = ParseIpv4(row.dwLocalAddr);
                int localPort = ParsePort(row.dwLocalPort);

                sockets.Add(new ProcessNetworkSocket
                {
                    ProcessId = pid,
                    ProcessName = getProcName(pid),
                    Protocol = "UDP",
                    LocalAddress = localIp,
                    LocalPort = localPort,
                    RemoteAddress = "*",
                    RemotePort = 0,
                    State = "LISTENING",
                    IsRemotePrivate = true
                });
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "ProcessNetworkTracker: не удалось прочитать системный снимок или метаданные процесса");
        }
    }

    /// <summary>
    /// IPv6 counterpart of CollectUdp4Sockets, labelled "UDPv6", with scope ids kept in the local
    /// address text.
    /// </summary>
    private void CollectUdp6Sockets(List<ProcessNetworkSocket> sockets, int targetPid, Func<int, string> getProcName)
    {
        int size = 0;
        GetExtendedUdpTable(IntPtr.Zero, ref size, false, AF_INET6, UDP_TABLE_OWNER_PID, 0);
        if (size <= 0)
            return;

        var buffer = EnsureBuffer(ref _udp6Buffer, ref _udp6Capacity, size);
        uint ret = GetExtendedUdpTable(buffer, ref size, false, AF_INET6, UDP_TABLE_OWNER_PID, 0);
        if (ret == ERROR_INSUFFICIENT_BUFFER)
        {
            buffer = EnsureBuffer(ref _udp6Buffer, ref _udp6Capacity, size);
            ret = GetExtendedUdpTable(buffer, ref size, false, AF_INET6, UDP_TABLE_OWNER_PID, 0);
        }
        if (ret != 0)
            return;

        try
        {
            int rowCount = Marshal.ReadInt32(buffer);
            var tablePtr = IntPtr.Add(buffer, 4);
            int rowSize = Marshal.SizeOf<MIB_UDP6ROW_OWNER_PID>();

            for (int i = 0; i < rowCount; i++)
            {
                var rowPtr = IntPtr.Add(tablePtr, i * rowSize);
                var row = Marshal.PtrToStructure<MIB_UDP6ROW_OWNER_PID>(rowPtr);

                int pid = (int)row.dwOwningPid;
                if (targetPid > 0 && pid != targetPid)
                    continue;

                string localIp = ParseIpv6(row.ucLocalAddr, row.dwLocalScopeId);
                int localPort = ParsePort(row.dwLocalPort);

                sockets.Add(new ProcessNetworkSocket
                {
                    ProcessId = pid,
                    ProcessName = getProcName(pid),
                    Protocol = "UDPv6",
                    LocalAddress = localIp,
                    LocalPort = localPort,
                    RemoteAddress = "*",
                    RemotePort = 0,
                    State = "LISTENING",
                    IsRemotePrivate = true
                });
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "ProcessNetworkTracker: не удалось прочитать системный снимок или метаданные процесса");
        }
    }

    // Utility conversion helpers
    public static ushort NormalizePort(uint portNetworkOrder)
    {
        // Конвертация сетевого порядка байт (big-endian) в порядок системы (little-endian)
        return (ushort)(((portNetworkOrder & 0xFF) << 8) | ((portNetworkOrder >> 8) & 0xFF));
    }

    public static int ParsePort(uint portNetworkOrder)
    {
        // NormalizePort swaps the two low bytes of the dword and drops the upper 16 bits: a stored
        // 0x5000 becomes 0x0050, port 80, and 0xBB01 becomes 443. Keys and displayed ports use
        // this same conversion, so they agree.
        return NormalizePort(portNetworkOrder);
    }

    public static string ParseIpv4(uint ipDword)
    {
        // Windows хранит dwLocalAddr обычно в memory order. Преобразуем через System.Net.IPAddress
        var ip = new IPAddress(ipDword);
        return ip.ToString();
    }

    public static string ParseIpv6(byte[] bytes, uint scopeId)
    {
        // System.Net.IPAddress напрямую поддерживает
        // масштабные идентификаторы (ScopeId) для локальных линков IPv6 (fe80::...%id)
        var ip = new IPAddress(bytes, scopeId);
        // A scope id of 0 adds no suffix, so only scoped addresses get the "%id" part.
        return ip.ToString();
    }

    public static string GetTcpStateString(uint state)
    {
        // Codes follow the MIB TCP state numbering, so 5 here matches MIB_TCP_STATE_ESTABLISHED.
        // Anything outside 1–12 is shown with its number; for example, 13 gives "UNKNOWN(13)".
        return state switch
        {
            1 => "CLOSED",
            2 => "LISTENING",
            3 => "SYN_SENT",
            4 => "SYN_RCVD",
            5 => "ESTABLISHED",
            6 => "FIN_WAIT1",
            7 => "FIN_WAIT2",
            8 => "CLOSE_WAIT",
            9 => "CLOSING",
            10 => "LAST_ACK",
            11 => "TIME_WAIT",
            12 => "DELETE_TCB",
            _ => $"UNKNOWN({state})"
        };
    }

    /// <summary>
    /// A second call returns at once. Because it takes _sync, buffers are not freed while a capture
    /// or scan is using them, and later calls to CaptureNetworkBandwidth or GetSockets throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;

            _disposed = true;
            _socketSnapshot.Clear();
            _procNameCache.Clear();

            FreeBuffer(ref _tcp4Buffer, ref _tcp4Capacity);
            FreeBuffer(ref _tcp6Buffer, ref _tcp6Capacity);
            FreeBuffer(ref _udp4Buffer, ref _udp4Capacity);
            FreeBuffer(ref _udp6Buffer, ref _udp6Capacity);
            FreeBuffer(ref _rodBuffer, ref _rodCapacity);
        }
    }

    /// <summary>
    /// The pointer is zeroed after freeing, so a repeated call never frees the same block twice.
    /// Capacity is reset even when nothing was allocated.
    /// </summary>
    private static void FreeBuffer(ref nint buffer, ref int capacity)
    {
        if (buffer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(buffer);
            buffer = IntPtr.Zero;
        }
        capacity = 0;
    }
}
