/*
 * Reads catlets through a PowerShell script that prints them as JSON, keeps the last result, and
 * announces each refresh with PageStateChanged.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Core;
using Eryph.App.Messages;
using Eryph.App.ViewModels.Data;

namespace Eryph.App.Services;

public interface ICatletReaderService
{
    CatletData[] Catlets { get; }
    Task RefreshCatlets(CancellationToken cancellationToken);
}

public class CatletReaderService(IPowershellScriptHost scriptHost, IMessenger messenger) : ICatletReaderService
{
    /// <summary>
    /// @() keeps the output a JSON array even for one catlet, and each field is turned into a
    /// string.
    /// </summary>
    private const string Script =
        "Import-Module Eryph.ComputeClient; ConvertTo-Json -Compress -InputObject @(Get-Catlet | " +
        "ForEach-Object { @{ Id = \"$($_.Id)\"; Name = \"$($_.Name)\"; Status = \"$($_.Status)\" } })";

    public CatletData[] Catlets { get; private set; } = [];

    public async Task RefreshCatlets(CancellationToken cancellationToken)
    {
        var result = await scriptHost.RunScript(Script, [], _ => { }, cancellationToken);
        // Output objects are joined into one string before parsing; JSON null gives an empty
        // array.
        Catlets = JsonSerializer.Deserialize<CatletData[]>(string.Concat(result)) ?? [];
        messenger.Send(new PageStateChanged());
    }
}
