/*
 * Reads cumulative received and sent byte counts for every network interface that is up and is
 * neither loopback nor tunnel, returning one record per interface. The interface list is cached
 * and enumerated again at most once a minute. It is also enumerated again on the next call after
 * any interface fails to report statistics.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace StartupMonitor.Service.Services;

/// <summary>Снимок кумулятивных счётчиков сетевого интерфейса.</summary>
public sealed record NetworkInterfaceTrafficCounter(
    string Id,
    long ReceivedBytes,
    long SentBytes);

/// <summary>Читает кумулятивные счётчики интерфейсов.</summary>
public interface INetworkTrafficCounterSource
{
    IReadOnlyList<NetworkInterfaceTrafficCounter> ReadCounters();
}

/// <summary>Читает счётчики активных интерфейсов, обновляя их список не чаще раза в минуту.</summary>
public sealed class NetworkTrafficCounterSource : INetworkTrafficCounterSource
{
    private NetworkInterface[] _interfaces = [];
    private DateTime _refreshAfterUtc = DateTime.MinValue;

    public IReadOnlyList<NetworkInterfaceTrafficCounter> ReadCounters()
    {
        var nowUtc = DateTime.UtcNow;
        // _refreshAfterUtc starts at MinValue, so the first call always enumerates interfaces.
        if (nowUtc >= _refreshAfterUtc)
        {
            _interfaces = NetworkInterface.GetAllNetworkInterfaces();
            _refreshAfterUtc = nowUtc.AddMinutes(1);
        }

        var counters = new List<NetworkInterfaceTrafficCounter>(_interfaces.Length);
        foreach (var network in _interfaces)
        {
            if (network.OperationalStatus != OperationalStatus.Up
                || network.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            try
            {
                var statistics = network.GetIPStatistics();
                counters.Add(new NetworkInterfaceTrafficCounter(
                    network.Id,
                    statistics.BytesReceived,
                    statistics.BytesSent));
            }
            catch (NetworkInformationException ex)
            {
                Trace.TraceWarning("Счётчики интерфейса {0} недоступны: {1}", network.Id, ex.Message);
                // The failing interface is left out of this result, and the cache is expired so
                // that the list is read again on the next call.
                _refreshAfterUtc = DateTime.MinValue;
            }
        }
        return counters;
    }
}
