/*
 * Ranks a port's risk from Low to Critical, plus a Custom value.
 */
namespace StartupMonitor.UI.Models;

public enum PortRiskLevel
{
    Low,
    Medium,
    High,
    Critical,
    Custom
}
