using StartupMonitor.Shared.Models;

namespace StartupMonitor.UI.Models;

/// <summary>A row of the live connections grid: one socket of a process and its block status.</summary>
public class LiveConnectionRow
{
    public LiveConnectionRow(ProcessNetworkSocket socket, string status)
    {
        ProcessId = socket.ProcessId;
        ProcessName = socket.ProcessName;
        Protocol = socket.Protocol;
        LocalEndPoint = FormatEndPoint(socket.LocalAddress, socket.LocalPort);
        RemoteAddress = socket.RemoteAddress;
        RemoteEndPoint = socket.RemoteEndPoint;
        State = socket.State;
        IsPrivate = socket.IsRemotePrivate;
        Status = status;
    }

    public int ProcessId { get; }
    public int Pid => ProcessId;
    public string ProcessName { get; }
    public string Protocol { get; }
    public string LocalEndPoint { get; }
    public string RemoteAddress { get; }
    public string RemoteEndPoint { get; }
    public string State { get; }
    /// <summary>The remote side is a LAN, loopback or otherwise non-public address.</summary>
    public bool IsPrivate { get; }
    /// <summary>"Blocked" / "Allowed" text shown in the grid.</summary>
    public string Status { get; }

    /// <summary>Only a public remote address can be banned from this row.</summary>
    public bool CanBlockIp => !IsPrivate && !string.IsNullOrWhiteSpace(RemoteAddress);

    private static string FormatEndPoint(string? address, int port)
    {
        if (string.IsNullOrWhiteSpace(address)) return string.Empty;
        if (port <= 0) return address;
        return address.Contains(':') ? $"[{address}]:{port}" : $"{address}:{port}";
    }
}
