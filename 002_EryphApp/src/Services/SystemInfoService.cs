/*
 * Gathers a snapshot of how ready the host is to run virtual machines and caches it as a
 * SystemInfo record. The snapshot covers the Windows caption, process architecture, CPU count,
 * memory, installed eryph tools, hypervisor and Hyper-V state, internet connectivity, the
 * pending-restart flag, IPv4 networks and the VC runtime version. UpdateSystemInformation holds a
 * one-slot semaphore and opens a single out-of-process Windows PowerShell 5.1 runspace that every
 * PowerShell-based check shares. The other values come from WMI, the registry, the .NET runtime
 * and the network interfaces. GetCachedSystemInfo serves the cache, waiting for any running update
 * before it decides to collect.
 */
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Eryph.App.Services;

public class SystemInfoService : ISystemInfoService
{
    private ILogger _logger;
    /// <summary>
    /// Created once in the constructor and read by HasInternetConnection, both on demand and when a
    /// snapshot is built.
    /// </summary>
    private readonly NETWORKLIST.INetworkListManager _networkListManager;

    /// <summary>
    /// Works as a latch through the PendingRestart setter, and its value is copied into each new
    /// snapshot.
    /// </summary>
    private bool _pendingRestart;
    private SystemInfo? _currentSystemInfo;
    /// <summary>
    /// A count of one serializes UpdateSystemInformation. GetCachedSystemInfo takes it only to wait
    /// and never collects data while holding it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new SemaphoreSlim(1);

    public SystemInfoService(
        ILogger log)
    {
        _logger = log;
        _networkListManager = new NETWORKLIST.NetworkListManagerClass();
    }

    public async ValueTask<SystemInfo?> GetCachedSystemInfo(CancellationToken cancellationToken)
    {
        // This fast path reads the cache without the lock, so once any snapshot exists no caller
        // ever waits.
        if (_currentSystemInfo is not null)
            return _currentSystemInfo;

        // Acquiring and at once releasing the lock blocks until a running update ends. The second
        // null check then sees what that update stored.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        _lock.Release();

        if (_currentSystemInfo == null)
        {
            // Reached on the first call, or when the earlier update threw and left the cache
            // empty.
            return await UpdateSystemInformation(cancellationToken).ConfigureAwait(false);
        }

        return _currentSystemInfo;
    }

    public bool HasInternetConnection()
    {
        return _networkListManager.IsConnectedToInternet;
    }


    public bool PendingRestart
    {
        get => _pendingRestart;
        set
        {
            // Once true, later assignments are ignored, so setting true and then false still
            // leaves true.
            if (_pendingRestart)
                return;

            _pendingRestart = value;
        }
    }

    public void SetSystemInfo(SystemInfo systemInfo)
    {
        // Replaces the cache without taking the lock, and GetCachedSystemInfo returns this value
        // from then on.
        _currentSystemInfo = systemInfo;
    }

    public async ValueTask<SystemInfo?> UpdateSystemInformation(CancellationToken cancellationToken)
    {
        // If WaitAsync is cancelled it throws before acquiring the lock, and this flag keeps
        // finally from releasing a slot that was never taken.
        var lockTaken = false;
        try
        {
            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            lockTaken = true;

            _logger.LogDebug("Updating system info");
            
            // Asks for a child PowerShell 5.1 process. Both the process and the runspace are
            // disposed when this method returns or throws.
            using var runSpaceProcess = new PowerShellProcessInstance(new Version(5, 1), null, null, false);
            using var runSpace = RunspaceFactory.CreateOutOfProcessRunspace(
                new TypeTable(Array.Empty<string>()), runSpaceProcess);

            // The runspace must be open before the helper methods create PowerShell instances on
            // it.
            runSpace.Open();

            var hyperVInstalled = await CheckHyperVInstalled(runSpace, cancellationToken)
                .ConfigureAwait(false);

            var windowsVersion = GetWindowsVersion();
            var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
            var processorCount = Environment.ProcessorCount;
            var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            var eryphAppsInstalled = await GetEryphAppsInstalled(runSpace, cancellationToken).ConfigureAwait(false);
            // Receives the Hyper-V result, but the check returns true whenever a hypervisor is
            // present, whatever that value is.
            var virtualizationEnabled = CheckVirtualizationEnabled(hyperVInstalled);
            var canVirtualize = hyperVInstalled;
            var hyperVPowerShellInstalled = await CheckHyperVPowerShellInstalled(runSpace, cancellationToken)
                    .ConfigureAwait(false);

            // Arguments are positional, so their order must match the SystemInfo constructor.
            // Connectivity and PendingRestart are read at this moment.
            var result = new SystemInfo(
                windowsVersion, architecture, processorCount, memory, eryphAppsInstalled,
                virtualizationEnabled, canVirtualize,
                hyperVPowerShellInstalled, HasInternetConnection(), PendingRestart, GetIpV4Networks().ToArray(), 
                GetVcRuntimeVersion()
            );
            
            _logger.LogTrace("Dumping new systemInfo: {@systeminfo}", result);
            
            // The cache is written only on success. A failure is logged and rethrown and leaves
            // the previous snapshot in place.
            _currentSystemInfo = result;

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting system information");
            throw;
        }
        finally
        {
            if (lockTaken)
                _lock.Release();
        }
    }

    /// <summary>
    /// Returns an empty Version (0.0) when the key or value is missing, empty or unparsable, or
    /// when reading throws, so callers always get a non-null value to compare.
    /// </summary>
    private Version GetVcRuntimeVersion()
    {
        try
        {
            const string registryKeyPath = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";

            using var key = Registry.LocalMachine.OpenSubKey(registryKeyPath);
            if (key == null)
                return new Version();

            var versionString = key.GetValue("Version")?.ToString();
            if (string.IsNullOrEmpty(versionString))
                return new Version();

            // Version string may be formatted like "v14.44.35208.00"
            // Remove leading 'v' if present
            _logger.LogTrace("VC Runtime Version: {Version}", versionString);
            // TrimStart removes every leading 'v', so the shown format parses to 14.44.35208.0.
            return Version.TryParse(versionString.TrimStart('v'), out var version) ? version : new Version();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading VC Runtime version from registry");
            return new Version();
        }
    }

    private string GetWindowsVersion()
    {
        _logger.LogTrace("Reading WIndows Version");
        // Using WMI to get the OS caption
        using var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
        // Only the first WMI row is used. A null Caption yields an empty string, and only an empty
        // result set falls through to the runtime's version string.
        foreach (var obj in searcher.Get())
        {
            var version = obj["Caption"]?.ToString() ?? string.Empty;
            _logger.LogTrace("Windows Version: {Caption}", version);
            return version;
        }

        return Environment.OSVersion.VersionString;
    }

    /// <summary>
    /// Returns the names of the eryph tools found, in a fixed order: the two executables first,
    /// then the two PowerShell modules.
    /// </summary>
    private async ValueTask<string[]> GetEryphAppsInstalled(Runspace runSpace, CancellationToken cancellationToken)
    {
        var result = new List<string>();

        // Check for eryph-zero
        _logger.LogTrace("Checking for Eryph Apps");

        // A null result sends the lookup on to the default install folder below.
        var eryphZeroExecutablePath = FilePathHelper.GetFullPathFromWindows("eryph-zero.exe");
        if (eryphZeroExecutablePath is not null)
        {
            _logger.LogTrace("Found eryph-zero at {ExecutablePath}", eryphZeroExecutablePath);
        }

        if (eryphZeroExecutablePath is null)
        {
            _logger.LogTrace("eryph-zero not found in PATH, checking default installation path");        
            // eryph-zero is expected under Program Files, while eryph-packer's default further
            // down sits in the per-user LocalApplicationData folder.
            eryphZeroExecutablePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "eryph",
                "zero",
                "bin",
                "eryph-zero.exe");
        }

        // File.Exists is checked even for a path the lookup returned, so both branches end in the
        // same test.
        if (File.Exists(eryphZeroExecutablePath))
        {
            _logger.LogTrace("Found eryph-zero at {ExecutablePath}", eryphZeroExecutablePath);
            result.Add("eryph-zero");
        }

        // Check for eryph-packer
        _logger.LogTrace("Checking for eryph-packer");
        
        var eryphPackerExecutablePath = FilePathHelper.GetFullPathFromWindows("eryph-packer.exe");
        if (eryphPackerExecutablePath is not null)
        {
            _logger.LogTrace("Found eryph-packer at {ExecutablePath}", eryphPackerExecutablePath);
        }
        
        if (eryphPackerExecutablePath is null)
        {
            _logger.LogTrace("eryph-packer not found in PATH, checking default installation path");
            eryphPackerExecutablePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "eryph",
                "packer",
                "bin",
                "eryph-packer.exe");
        }

        if (File.Exists(eryphPackerExecutablePath))
        {
            _logger.LogTrace("Found eryph-packer at {ExecutablePath}", eryphPackerExecutablePath);
            result.Add("eryph-packer");
        }

        // Check for eryph-compute-client module
        {
            _logger.LogTrace("Checking for eryph-compute-client");
            // Each PowerShell instance runs one pipeline, and the braces scope it so it is
            // disposed before the next check.
            using var powerShell = PowerShell.Create(runSpace);
            
            var moduleResult = await powerShell
                .AddCommand("Get-Module")
                .AddParameter("Name", "Eryph.ComputeClient")
                .AddParameter("ListAvailable")
                .AddParameter("ErrorAction", "SilentlyContinue")
                .InvokeAsync().WaitAsync(cancellationToken).ConfigureAwait(false);

            // With ErrorAction SilentlyContinue a missing module yields empty output rather than
            // an error, so any returned object means the module is available.
            if (moduleResult.Count > 0)
            {
                _logger.LogTrace("Found eryph-compute-client");
                result.Add("eryph-compute-client");
            }
        }

        // Check for eryph-identity-client module
        {
            using var powerShell = PowerShell.Create(runSpace);
            _logger.LogTrace("Checking for eryph-identity-client");
            
            var moduleResult = await powerShell
                .AddCommand("Get-Module")
                .AddParameter("Name", "Eryph.IdentityClient")
                .AddParameter("ListAvailable")
                .AddParameter("ErrorAction", "SilentlyContinue")
                .InvokeAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            
            // Returning early gives the same array as the final return, just without the identity
            // client.
            if (moduleResult.Count <= 0) 
                return result.ToArray();

            _logger.LogTrace("Found eryph-identity-client");
            result.Add("eryph-identity-client");
        }

        return result.ToArray();
    }

    /// <summary>
    /// Returns true when a hypervisor is already running. Otherwise the first processor must report
    /// both firmware virtualization and monitor-mode extensions. Any WMI error gives false.
    /// </summary>
    private bool CheckVirtualizationEnabled(bool hyperVInstalled)
    {
        try
        {
            _logger.LogTrace("Checking if virtualization is enabled");
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
            
            // A missing row, a missing property or a non-bool value all count as false.
            var hypervisorPresent = searcher.Get().Cast<ManagementObject>().FirstOrDefault()?["HypervisorPresent"] as bool? ?? false;
            _logger.LogTrace("Hypervisor Present: {HypervisorPresent}", hypervisorPresent);

            if (hypervisorPresent)
            {
                // Both branches return true. This one only adds a trace entry.
                if (hyperVInstalled)
                {
                    _logger.LogTrace("Hypervisor present and Hyper-V installed");
                    return true;
                }

                return true;
            }
            
            using var processorSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
            var processor = processorSearcher.Get().Cast<ManagementObject>().FirstOrDefault();
            var virtualizationFirmwareEnabled = processor?["VirtualizationFirmwareEnabled"] as bool? ?? false;
            var vmMonitorModeExtensions = processor?["VMMonitorModeExtensions"] as bool? ?? false;
            
            _logger.LogTrace("Virtualization Enabled: {VirtualizationEnabled}, VM Monitor Mode Extensions: {VmMonitorModeExtensions}", virtualizationFirmwareEnabled, vmMonitorModeExtensions);
            
            // Check if virtualization is enabled in BIOS/UEFI
            // This checks both the CPU feature and if it's actually enabled in firmware
            return virtualizationFirmwareEnabled && vmMonitorModeExtensions;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking virtualization status");
            // If we can't determine, return false
            return false;
        }
    }

    /// <summary>
    /// Counts Hyper-V as installed when Get-Service returns a service named vmms. The service's
    /// running state is not looked at.
    /// </summary>
    private async ValueTask<bool> CheckHyperVInstalled(Runspace runSpace, CancellationToken cancellationToken)
    {
        using var powerShell = PowerShell.Create(runSpace);
        // Check for Hyper-V Service
        
        _logger.LogTrace("Checking for Hyper-V Service");
        
        var serviceResult = await powerShell
            .AddCommand("Get-Service")
            .AddParameter("Name", "vmms")
            .AddParameter("ErrorAction", "SilentlyContinue")
            .InvokeAsync().WaitAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogTrace("Hyper-V Service found: {found}", serviceResult.Count > 0);
        
        return serviceResult.Count > 0;
    }
    
    private async ValueTask<bool> CheckHyperVPowerShellInstalled(Runspace runSpace, CancellationToken cancellationToken)
    {
        using var powerShell = PowerShell.Create(runSpace);
        // Check for Hyper-V PowerShell Module
        _logger.LogTrace("Checking for Hyper-V PowerShell Module");
        // Any returned command named Get-VM counts as the Hyper-V module being present.
        var moduleResult = await powerShell
            .AddCommand("Get-Command")
            .AddParameter("Name", "Get-VM")
            .AddParameter("ErrorAction", "SilentlyContinue")
            .InvokeAsync().WaitAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogTrace("Hyper-V PowerShell Module found: {found}", moduleResult.Count > 0);
        
        return moduleResult.Count > 0;
    }

    private IEnumerable<string> GetIpV4Networks()
    {
        _logger.LogTrace("Getting IPv4 Networks");
        try
        {
            // ToArray forces the query inside the try, so exceptions raised while enumerating are
            // caught here rather than later by the caller.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Select(ni => ni.GetIPProperties())
                .SelectMany(ipProps => ipProps.UnicastAddresses, (ipProps,ip) => new {ipProps, ip})
                .Where(c=> c.ip.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(c => new
                {
                    c,
                    baseAddress = GetNetworkBaseAddress(c.ip.Address, c.ip.PrefixLength)
                })
                .Select(cc =>
                    new IPNetwork(cc.baseAddress, cc.c.ip.PrefixLength))
                .Select(nw => nw.ToString())
                .ToArray();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error getting IPv4 Networks");
            return [];
        }
    }
    
    private static IPAddress GetNetworkBaseAddress(IPAddress address, int prefixLength)
    {
        var addressBytes = address.GetAddressBytes();
        // For prefix 24: 32-24=8, (1<<8)-1=255, and its complement is 0xFFFFFF00. For prefix 32
        // the mask is all ones and the address is unchanged.
        var mask = BitConverter.GetBytes(~((1 << (32 - prefixLength)) - 1));

        // GetBytes returns host byte order. Reversing on little-endian machines yields FF FF FF
        // 00, matching the network-order bytes from GetAddressBytes.
        if (BitConverter.IsLittleEndian)
            Array.Reverse(mask);

        for (var i = 0; i < addressBytes.Length; i++)
        {
            addressBytes[i] &= mask[i];
        }

        return new IPAddress(addressBytes);
    }

}
