using CommunityToolkit.Mvvm.ComponentModel;

namespace StartupMonitor.UI.Models;

/// <summary>A protected port in the port defender lists, with the service known for it.</summary>
public partial class PortDefenderPortItem : ObservableObject
{
    [ObservableProperty]
    private int _port;

    [ObservableProperty]
    private string _serviceName = string.Empty;

    public PortDefenderPortItem(int port)
    {
        UpdatePort(port);
    }

    /// <summary>Moves the item to another port; the service name follows.</summary>
    public void UpdatePort(int port)
    {
        Port = port;
        ServiceName = PortDefenderPortHelper.GetPortInfo(port).ServiceName;
    }
}
