/*
 * Runs a PowerShell script with named parameters in a separate Windows PowerShell 5.1 process and
 * returns its pipeline output as objects. While the script runs, information, warning, error and
 * progress records go to the caller's callback as InstallationMessage values. Each message carries
 * a key built from a hash of record fields. Cancellation stops the pipeline, and the runspace and
 * process are disposed when the method returns.
 */
using System.Collections.Concurrent;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

using Eryph.App.Core;
using Eryph.App.ViewModels.ViewData.Installations;

using Serilog;

namespace Eryph.App.Services;

internal class PowershellScriptHost : IPowershellScriptHost
{
    public async Task<object[]> RunScript(string script, Dictionary<string, object> parameters, Action<InstallationMessage> reportProgress, CancellationToken cancellationToken)
    {
        // The process instance comes first because the out-of-process runspace runs inside it; the
        // using declarations dispose them in reverse order.
        using var runSpacePowershellProcessInstance = new PowerShellProcessInstance(new Version(5, 1),
            credential: null, null, useWow64: false);

        using var processRunSpace = RunspaceFactory.CreateOutOfProcessRunspace(new TypeTable(Array.Empty<string>()), runSpacePowershellProcessInstance);
        processRunSpace.Open();

        using var powershell = PowerShell.Create(processRunSpace);

        powershell.AddScript(script);

        foreach (var parameter in parameters)
            powershell.AddParameter(parameter.Key, parameter.Value);

        powershell.Streams.Information.DataAdded += (_, args) =>
        {
            var info = powershell.Streams.Information[args.Index];
            var message = info.ToString();
            // The key hashes the timestamp plus the text, so the same text at different times gets
            // separate keys.
            var key = (info.TimeGenerated + message).GetHashCode().ToString();

            reportProgress(new InstallationMessage
            {
                Key = key,
                Message = message,
                Type = InstallationMessageType.Info,
            });
            
        };

        powershell.Streams.Warning.DataAdded += (_, args) =>
        {
            var warning = powershell.Streams.Warning[args.Index];
            var message = warning.ToString();
            // Keyed by warning id and text, so a repeated identical warning shares one key.
            var key = (warning.FullyQualifiedWarningId + message).GetHashCode().ToString();
            reportProgress(new InstallationMessage
            {
                Key = key,
                Message = message,
                Type = InstallationMessageType.Info,
            });

        };

        powershell.Streams.Error.DataAdded += (_, args) =>
        {
            var error = powershell.Streams.Error[args.Index];
            var errorMessage = error.ToString();
            var key = (error.FullyQualifiedErrorId + errorMessage).GetHashCode().ToString();
            reportProgress(new InstallationMessage
            {
                Key = key,
                Message = errorMessage,
                Type = InstallationMessageType.Error,
            });

        };

        // Each progress activity keeps one entry, which shows its latest status.
        powershell.Streams.Progress.DataAdded += (_, args) =>
        {
            var progress = powershell.Streams.Progress[args.Index];

            // PercentComplete becomes a fraction: 45 gives 0.45, and -1, which PowerShell uses for
            // an unspecified percentage, gives -0.01.
            double percent = progress.PercentComplete * 1d / 100;

            reportProgress(new InstallationMessage
            {
                Key = (progress.ActivityId + progress.Activity).GetHashCode().ToString(),
                Message = progress.StatusDescription,
                Type = InstallationMessageType.Info,
                Progress = percent
            });

        };

        // Invocation starts here, so all stream handlers must already be attached above.
        var asyncResult = powershell.InvokeAsync();

        // Registered after invocation starts so Stop targets a running pipeline.
        await using var registration = cancellationToken.Register(() =>
        {
            try
            {
                powershell.Stop();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception while trying to close powershell script runner.");
            }
        });


        // Each PSObject in the output collection is returned as a plain object in an array.
        var results = await asyncResult;
        return results.Select(r => (object) r).ToArray();
    }
}
