using CommunityToolkit.Mvvm.ComponentModel;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.UI.Models;

/// <summary>
/// A program's row in the network access matrix. State changes only through SetState, after the
/// service has accepted the new policy.
/// </summary>
public partial class AppAccessMatrixItemViewModel : ObservableObject
{
    public AppAccessMatrixItemViewModel(AppAccessMatrixItemDto dto)
    {
        ProcessName = dto.ProcessName;
        FullPath = dto.FullPath;
        State = dto.State;
        Scope = dto.Scope;
        ProtectionLevel = dto.ProtectionLevel;
        CanBlock = dto.CanBlock;
    }

    public string ProcessName { get; }
    public string FullPath { get; }
    public ProcessProtectionLevel ProtectionLevel { get; }
    public bool CanBlock { get; }

    /// <summary>A core Windows component whose blocking is refused.</summary>
    public bool IsCriticalSystem => ProtectionLevel == ProcessProtectionLevel.Critical;

    /// <summary>A protected Windows subsystem whose blocking needs confirmation.</summary>
    public bool IsProtectedSubsystem => ProtectionLevel == ProcessProtectionLevel.Warning;

    [ObservableProperty]
    private AccessControlState _state;

    public AccessRuleScope Scope { get; }

    public void SetState(AccessControlState state)
    {
        State = state;
    }
}
