/*
 * Reads the configured eryph clients through a PowerShell script that prints them as JSON, stores
 * them, and sends PageStateChanged after each refresh.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Core;
using Eryph.App.Messages;
using Eryph.App.ViewModels.Data;

namespace Eryph.App.Services;

public interface IEryphConfigurationReaderService
{
    ClientData[] Clients { get; }
    Task RefreshClients(CancellationToken cancellationToken);
}

public class EryphConfigurationReaderService(IPowershellScriptHost scriptHost, IMessenger messenger)
    : IEryphConfigurationReaderService
{
    /// <summary>
    /// @() keeps a single client in a JSON array; Id and Name are written as strings.
    /// </summary>
    private const string Script =
        "Import-Module Eryph.IdentityClient; ConvertTo-Json -Compress -InputObject @(Get-EryphClient | " +
        "ForEach-Object { @{ Id = \"$($_.Id)\"; Name = \"$($_.Name)\" } })";

    public ClientData[] Clients { get; private set; } = [];

    public async Task RefreshClients(CancellationToken cancellationToken)
    {
        var result = await scriptHost.RunScript(Script, [], _ => { }, cancellationToken);
        // The joined output is parsed as one JSON text; JSON null leaves an empty array.
        Clients = JsonSerializer.Deserialize<ClientData[]>(string.Concat(result)) ?? [];
        messenger.Send(new PageStateChanged());
    }
}
