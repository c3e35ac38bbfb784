/*
 * Tests the background watchers with counting fakes and a WeakReferenceMessenger created per test
 * class instance. The catlet and client watchers must refresh once at start, not while an
 * installation runs, and once when it ends. Given a state with BackgroundTaskRunning, the system
 * state watcher must forward each installation mode change as a request through the connection
 * pool. Given BackgroundMode, it must refresh system info, products and modules at start and after
 * an installation without sending requests, and refresh modules when a file appears in the Program
 * Files PowerShell module folder.
 */
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Framework;
using Eryph.App.IPC;
using Eryph.App.Messages;
using Eryph.App.Services;
using Eryph.App.ViewModels.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace Program.Tests;

public class BackgroundWatcherTests
{
    /// <summary>
    /// One fake serves both reader interfaces with empty data. Either refresh method bumps the same
    /// counter, using Interlocked so counts from the watcher's tasks are not lost.
    /// </summary>
    private class CountingReader : ICatletReaderService, IEryphConfigurationReaderService
    {
        public int Refreshes;
        public CatletData[] Catlets => [];
        public ClientData[] Clients => [];

        public Task RefreshCatlets(CancellationToken cancellationToken) => Refresh();
        public Task RefreshClients(CancellationToken cancellationToken) => Refresh();

        private Task Refresh()
        {
            Interlocked.Increment(ref Refreshes);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// xUnit creates the class anew for each test, so every test gets its own messenger and each
    /// watcher sees only its own test's messages.
    /// </summary>
    private readonly IMessenger _messenger = new WeakReferenceMessenger();

    /// <summary>
    /// One refresh at start, none while an installation runs, one when it ends.
    /// </summary>
    private async Task AssertRefreshesAroundInstallation(BackgroundService watcher, CountingReader reader)
    {
        await watcher.StartAsync(CancellationToken.None);
        await Wait.Until(() => reader.Refreshes == 1);

        _messenger.Send(new InstallationModeMessage(true));
        // Sent twice to check that a repeated start message triggers no refresh.
        _messenger.Send(new InstallationModeMessage(true));
        Assert.Equal(1, reader.Refreshes);

        _messenger.Send(new InstallationModeMessage(false));
        // The end of the installation must bring the count to 2.
        await Wait.Until(() => reader.Refreshes == 2);
        await watcher.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Catlets_watcher_refreshes_at_start_and_after_an_installation()
    {
        var reader = new CountingReader();
        await AssertRefreshesAroundInstallation(
            new CatletsBackgroundWatcher(reader, NullLogger<CatletsBackgroundWatcher>.Instance, _messenger), reader);
    }

    [Fact]
    public async Task Clients_watcher_refreshes_at_start_and_after_an_installation()
    {
        var reader = new CountingReader();
        await AssertRefreshesAroundInstallation(
            new EryphClientsBackgroundWatcher(reader, NullLogger<EryphClientsBackgroundWatcher>.Instance, _messenger),
            reader);
    }

    /// <summary>
    /// The product fake is passed twice, filling both the product and the module service arguments.
    /// </summary>
    private SystemStateBackgroundWatcher CreateSystemWatcher(ApplicationStateService state,
        CountingSystemInfoService systemInfo, CountingProductServices products, FakeConnectionPool pool) =>
        new(state, NullLogger<SystemStateBackgroundWatcher>.Instance, systemInfo, products, products, _messenger,
            new PackageInfo { PackageFamily = "test", Version = "1.0.0.0" }, pool);

    [Fact]
    public async Task Foreground_instance_forwards_installation_mode_to_the_background_instance()
    {
        var pool = new FakeConnectionPool();
        // With BackgroundTaskRunning set, the test expects mode changes to go out as pool
        // requests.
        var watcher = CreateSystemWatcher(new ApplicationStateService { BackgroundTaskRunning = true },
            new CountingSystemInfoService(), new CountingProductServices(), pool);
        await watcher.StartAsync(CancellationToken.None);

        _messenger.Send(new InstallationModeMessage(true));
        _messenger.Send(new InstallationModeMessage(false));

        await Wait.Until(() => pool.Requests.Count == 2);
        Assert.All(pool.Requests, r => Assert.Equal("install_mode_change_request", r.Name));
        // Both requests carry the mode change payload in send order: true, then false.
        Assert.Equal([true, false], pool.Requests.Select(r => ((InstallModeChangeRequest)r.Request!).InstallMode));
        await watcher.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Active_instance_refreshes_state_when_an_installation_ends()
    {
        var systemInfo = new CountingSystemInfoService();
        var products = new CountingProductServices();
        var pool = new FakeConnectionPool();
        var watcher = CreateSystemWatcher(new ApplicationStateService { BackgroundMode = true }, systemInfo,
            products, pool);
        await watcher.StartAsync(CancellationToken.None);
        await Wait.Until(() => systemInfo.Updates == 1 && products.ProductUpdates == 1 && products.ModuleUpdates == 1);

        _messenger.Send(new InstallationModeMessage(true));
        // No system info update right after the installation starts.
        Assert.Equal(1, systemInfo.Updates);
        _messenger.Send(new InstallationModeMessage(false));

        await Wait.Until(() => products.ProductUpdates == 2 && products.ModuleUpdates == 2);
        Assert.Equal(2, systemInfo.Updates);
        // An instance in background mode sends no requests to the pool.
        Assert.Empty(pool.Requests);
        await watcher.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Active_instance_refreshes_modules_when_a_module_file_is_created()
    {
        // Uses the machine's real Program Files folder, so the test needs write access there.
        var modulesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "WindowsPowerShell", "Modules");
        var moduleFolder = Path.Combine(modulesPath, "Eryph.Test", "1.0.0");
        Directory.CreateDirectory(moduleFolder);
        var products = new CountingProductServices();
        var watcher = CreateSystemWatcher(new ApplicationStateService { BackgroundMode = true },
            new CountingSystemInfoService(), products, new FakeConnectionPool());
        try
        {
            await watcher.StartAsync(CancellationToken.None);
            await Wait.Until(() => products.ModuleUpdates == 1);

            var files = 0;
            // Writes a new file (Eryph.Test0.psm1, Eryph.Test1.psm1 and so on) each time the
            // condition is evaluated, until a second module update is seen.
            await Wait.Until(() =>
            {
                File.WriteAllText(Path.Combine(moduleFolder, $"Eryph.Test{files++}.psm1"), "");
                return products.ModuleUpdates > 1;
            });
        }
        finally
        {
            // Stops and disposes the watcher and deletes the whole Eryph.Test folder, even when a
            // wait fails.
            await watcher.StopAsync(CancellationToken.None);
            watcher.Dispose();
            Directory.Delete(Path.Combine(modulesPath, "Eryph.Test"), true);
        }
    }
}
