// Stand-in for DefaultEnvironment of the Eryph.IdentityModel.Clients library (not served by NuGet here):
// only the members the app calls.
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Eryph.IdentityModel.Clients;

public class DefaultEnvironment
{
    [SupportedOSPlatform("windows")]
    public virtual bool IsWindowsAdminUser
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public virtual bool IsProcessRunning(string processName, int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited &&
                   string.Equals(process.ProcessName, processName, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
