/*
 * Tracks installed and gallery versions of the eryph PowerShell modules by running one small
 * script per module and version kind. The last result is cached in a field and returned by
 * GetCachedModulesState, which runs a local-only update on first use. A counter of running online
 * updates backs IsUpdatingModules.
 */
using Eryph.App.Core;
using Microsoft.Extensions.Logging;

namespace Eryph.App.Services;

public interface IModulesInfoService
{
    Task<ProductState[]> UpdatePsModulesState(bool localChange, CancellationToken cancellationToken);
    Task<ProductState[]> GetCachedModulesState(CancellationToken cancellationToken);
    Task<bool> IsUpdatingModules(CancellationToken cancellationToken);
}

/// <summary>
/// Installed module versions come from Get-Module, available ones from the gallery (Find-Module).
/// </summary>
public class ModulesInfoService(IPowershellScriptHost scriptHost, ILogger<ModulesInfoService> logger)
    : IModulesInfoService
{
    /// <summary>
    /// The modules checked, in the order of the returned states.
    /// </summary>
    private static readonly string[] Modules = ["Eryph.ComputeClient", "Eryph.IdentityClient"];

    /// <summary>
    /// Prints the highest installed version; no output means not installed, which ReadVersion turns
    /// into null.
    /// </summary>
    private const string InstalledVersionScript =
        "param($Name) Get-Module -ListAvailable -Name $Name | Sort-Object Version -Descending | " +
        "Select-Object -First 1 | ForEach-Object { $_.Version.ToString() }";

    /// <summary>
    /// Non-terminating errors are silenced, so a module that is not found yields no output and a
    /// null version.
    /// </summary>
    private const string AvailableVersionScript =
        "param($Name) Find-Module -Name $Name -ErrorAction SilentlyContinue | ForEach-Object { $_.Version.ToString() }";

    private ProductState[]? _states;
    /// <summary>
    /// Counts online updates in flight; Interlocked keeps it exact under concurrent calls.
    /// </summary>
    private int _onlineUpdates;

    public async Task<ProductState[]> UpdatePsModulesState(bool localChange, CancellationToken cancellationToken)
    {
        // Only online updates are counted, and the finally block undoes the increment even when a
        // script fails or is cancelled.
        if (!localChange)
            Interlocked.Increment(ref _onlineUpdates);
        try
        {
            var states = new List<ProductState>();
            foreach (var module in Modules)
            {
                // A local change keeps the available version read before.
                states.Add(new ProductState
                {
                    Name = module,
                    InstalledVersion = await ReadVersion(InstalledVersionScript, module, cancellationToken),
                    AvailableVersion = localChange
                        ? _states?.FirstOrDefault(x => x.Name == module)?.AvailableVersion
                        : await ReadVersion(AvailableVersionScript, module, cancellationToken)
                });
            }

            // The cache is replaced as a whole, after every module is read.
            _states = states.ToArray();
            logger.LogDebug("Module states updated: {@states}", _states);
            return _states;
        }
        finally
        {
            if (!localChange)
                Interlocked.Decrement(ref _onlineUpdates);
        }
    }

    public async Task<ProductState[]> GetCachedModulesState(CancellationToken cancellationToken)
    {
        // A first call without a cache reads only installed versions, so AvailableVersion stays
        // null until an online update.
        return _states ?? await UpdatePsModulesState(true, cancellationToken);
    }

    public Task<bool> IsUpdatingModules(CancellationToken cancellationToken)
    {
        return Task.FromResult(_onlineUpdates > 0);
    }

    private async Task<string?> ReadVersion(string script, string module, CancellationToken cancellationToken)
    {
        var result = await scriptHost.RunScript(script, new Dictionary<string, object> { ["Name"] = module },
            _ => { }, cancellationToken);
        return result.FirstOrDefault()?.ToString();
    }
}
