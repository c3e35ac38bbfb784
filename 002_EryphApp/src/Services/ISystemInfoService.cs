/*
 * Contract for reading, caching and setting a snapshot of host facts such as Windows version,
 * virtualization support, networks and pending restart.
 */
namespace Eryph.App.Services;

public interface ISystemInfoService
{
    ValueTask<SystemInfo?> GetCachedSystemInfo(CancellationToken cancellationToken);
    ValueTask<SystemInfo?> UpdateSystemInformation(CancellationToken cancellationToken);
    bool PendingRestart { get; set; }
    void SetSystemInfo(SystemInfo systemInfo);
    bool HasInternetConnection();
}

/// <summary>
/// Positional record: compared by value, with members set only through the constructor or a with
/// expression.
/// </summary>
public record SystemInfo(
    string WindowsVersion,
    string Architecture,
    int ProcessorCount,
    long Memory,
    string[] EryphAppsInstalled,
    bool VirtualizationEnabled,
    bool CanVirtualize,
    bool HyperVPowerShellInstalled,
    bool HasInternetConnection,
    bool PendingRestart,
    string[] Networks,
    Version VcRuntimeVersion);
