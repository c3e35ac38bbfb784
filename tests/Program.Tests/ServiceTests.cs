/*
 * Tests the release, module, catlet and client services against local fakes: a loopback HTTP
 * listener serving a fixed releases index, and script hosts answered by delegates. The index holds
 * two Windows zero builds, a newer Linux zero build and one packer build. This lets the tests tell
 * apart selection by product, by component and by version.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Messages;
using Eryph.App.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace Program.Tests;

public class ServiceTests
{
    private const string Releases = """
        [
          {"product": "eryph-zero", "component": "windows", "version": "0.9.0", "url": "https://host/zero-0.9.0.zip"},
          {"product": "eryph-zero", "component": "windows", "version": "0.10.0", "url": "https://host/zero-0.10.0.zip"},
          {"product": "eryph-zero", "component": "linux", "version": "0.11.0", "url": "https://host/zero-linux.zip"},
          {"product": "eryph-packer", "component": "windows", "version": "1.2.0", "url": "https://host/packer.zip"}
        ]
        """;

    private readonly IMessenger _messenger = new WeakReferenceMessenger();

    /// <summary>
    /// Serves the releases index on 127.0.0.1 for as long as the listener lives.
    /// </summary>
    private static HttpListener ServeReleases(out string url)
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/releases.json";
        probe.Stop();

        var listener = new HttpListener();
        // Cutting off the file name leaves the URL ending in a slash, as an HttpListener prefix
        // requires.
        listener.Prefixes.Add(url[..^"releases.json".Length]);
        listener.Start();
        // The background loop answers every request with the whole index, whatever the path, while
        // the listener is listening.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Releases));
                context.Response.Close();
            }
        });
        return listener;
    }

    /// <summary>
    /// The service reads the index URL from the releasesUrl configuration key.
    /// </summary>
    private static ProductInfoService CreateProductInfoService(string url) =>
        new(new ConfigurationBuilder().AddInMemoryCollection([new("releasesUrl", url)]).Build(),
            NullLogger<ProductInfoService>.Instance);

    [Fact]
    public async Task Product_info_is_the_newest_matching_release()
    {
        using var listener = ServeReleases(out var url);
        var service = CreateProductInfoService(url);

        // With no component, the newest eryph-zero is 0.11.0 from the Linux entry. Restricting to
        // windows gives 0.10.0, which shows versions ranking as numbers, since as text 0.9.0 would
        // win. A version absent from the index gives null.
        var newest = await service.GetProductInfo("eryph-zero", null, null, CancellationToken.None);
        var windows = await service.GetProductInfo("eryph-zero", "windows", null, CancellationToken.None);
        var pinned = await service.GetProductInfo("eryph-zero", "windows", "0.9.0", CancellationToken.None);
        var unknown = await service.GetProductInfo("eryph-zero", "windows", "2.0", CancellationToken.None);

        Assert.Equal("0.11.0", newest?.Version);
        Assert.Equal("https://host/zero-0.10.0.zip", windows?.Url);
        Assert.Equal("https://host/zero-0.9.0.zip", pinned?.Url);
        Assert.Null(unknown);
    }

    [Fact]
    public async Task Online_update_fills_available_versions_and_local_update_keeps_them()
    {
        using var listener = ServeReleases(out var url);
        var service = CreateProductInfoService(url);

        await service.UpdateInstallState(false, CancellationToken.None);
        // Stopping the listener before the local update shows that a local change does not need
        // the index, yet the available versions from the first call survive.
        listener.Stop();
        var states = await service.UpdateInstallState(true, CancellationToken.None);

        // One state per product in index order, each with its newest version across components:
        // 0.11.0 for zero and 1.2.0 for packer.
        Assert.Equal(["eryph-zero", "eryph-packer"], states.Select(x => x.Name));
        Assert.Equal(["0.11.0", "1.2.0"], states.Select(x => x.AvailableVersion));
        Assert.Same(states, await service.GetCachedInstallState(CancellationToken.None));
        Assert.False(await service.IsUpdatingProducts(CancellationToken.None));
    }

    [Fact]
    public async Task Module_versions_come_from_the_script_host()
    {
        // Only Eryph.ComputeClient gets output: a Find-Module script answers the available 0.3.0
        // and any other script the installed 0.2.0. The identity module gets nothing and stays
        // null on both.
        var host = new FakeScriptHost((script, parameters, _) =>
            parameters["Name"] is "Eryph.ComputeClient"
                ? [script.Contains("Find-Module") ? "0.3.0" : "0.2.0"]
                : []);
        var service = new ModulesInfoService(host, NullLogger<ModulesInfoService>.Instance);

        var online = await service.UpdatePsModulesState(false, CancellationToken.None);
        var local = await service.UpdatePsModulesState(true, CancellationToken.None);

        Assert.Equal(["Eryph.ComputeClient", "Eryph.IdentityClient"], online.Select(x => x.Name));
        Assert.Equal(("0.2.0", "0.3.0"), (online[0].InstalledVersion, online[0].AvailableVersion));
        Assert.Equal((null, null), (online[1].InstalledVersion, online[1].AvailableVersion));
        Assert.Equal("0.3.0", local[0].AvailableVersion);
        // The two calls together run six scripts for the two modules, and the local update still
        // reports 0.3.0 as available.
        Assert.Equal(6, host.Scripts.Count);
    }

    [Fact]
    public async Task Catlets_and_clients_are_read_from_the_script_output()
    {
        var log = new MessageLog().Listen<PageStateChanged>(_messenger);
        // Each fake returns one JSON string for its matching command and an empty array otherwise,
        // and the services read that JSON into records.
        var catlets = new CatletReaderService(new FakeScriptHost((script, _, _) =>
        [
            script.Contains("Get-Catlet") ? """[{"Id":"c1","Name":"web","Status":"Running"}]""" : "[]"
        ]), _messenger);
        var clients = new EryphConfigurationReaderService(new FakeScriptHost((script, _, _) =>
        [
            script.Contains("Get-EryphClient") ? """[{"Id":"system-client","Name":"system"}]""" : "[]"
        ]), _messenger);

        await catlets.RefreshCatlets(CancellationToken.None);
        await clients.RefreshClients(CancellationToken.None);

        Assert.Equal([new("c1", "web", "Running")], catlets.Catlets);
        Assert.Equal([new("system-client", "system")], clients.Clients);
        // Each refresh is expected to announce one PageStateChanged, two in all.
        Assert.Equal(2, log.Of<PageStateChanged>().Length);
    }
}
