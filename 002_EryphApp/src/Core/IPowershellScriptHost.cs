/*
 * Runs a PowerShell script with named parameters, reports progress as InstallationMessage values,
 * and returns the script's output objects.
 */
using Eryph.App.ViewModels.ViewData.Installations;

namespace Eryph.App.Core;

public interface IPowershellScriptHost
{
    Task<object[]> RunScript(string script, Dictionary<string, object> parameters,
        Action<InstallationMessage> reportProgress, CancellationToken cancellationToken);
}
