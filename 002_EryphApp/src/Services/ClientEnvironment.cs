/*
 * Environment that computes the Windows admin check once and answers process-running queries. For
 * non-admin users it runs a WMI lookup and caches the result for ten seconds in the memory cache,
 * keyed by name and process id.
 */
using System.Dynamic;
using System.Management;
using Eryph.IdentityModel.Clients;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;

namespace Eryph.App.Services;

public class ClientEnvironment : DefaultEnvironment
{
    private readonly ILogger _logger;
    private readonly IMemoryCache _cache;
    private bool? _isAdminUser;

    public ClientEnvironment(ILogger logger, IMemoryCache cache)
    {
        _logger = logger;
        _cache = cache;
    }

    public override bool IsWindowsAdminUser
    {
        get
        {
            // The admin flag is taken from the base class on first use and reused for the life of
            // the instance.
            if (_isAdminUser.HasValue)
                return _isAdminUser.Value;

            _isAdminUser = base.IsWindowsAdminUser;
            return _isAdminUser.GetValueOrDefault();

        }
    }

    public override bool IsProcessRunning(string processName, int processId)
    {
        var key = $"{processName}:{processId}";

        if (_cache.TryGetValue(key, out object? cached) && cached != null)
            return (bool)cached;

        try
        {
            // Admins use the base implementation directly, and those results are not cached.
            if (IsWindowsAdminUser)
                return base.IsProcessRunning(processName, processId);

            // Backslashes and single quotes are escaped for the WQL string literal; for example,
            // a'b becomes a\'b.
            var escapedProcessName = processName?.Replace("\\", "\\\\").Replace("'", "\\'");

            using var searcher = new ManagementObjectSearcher(
                $"SELECT ProcessId FROM Win32_Process WHERE Name = '{escapedProcessName}.exe' AND ProcessId = {processId}"
            );

            using var results = searcher.Get();
            var result = results.Count > 0;
            // Cache result for 10 seconds
            _cache.Set(key, result, DateTimeOffset.Now.AddSeconds(10));
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to lookup process state in client environment.");
        }
        // A failed lookup is logged, reported as not running and not cached.
        return false;
    }
}
