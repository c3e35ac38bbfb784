/*
 * Keeps the application's cached system, product and PowerShell module state current, and shows
 * Windows toasts when newer component or app versions are found. As a hosted service, StartAsync
 * launches DoWork, which first decides whether this process should do the watching or whether
 * another instance's pipe server already does it; in the second case it polls that server every
 * ten seconds until it stops answering. DoWork then starts an online version check, a file system
 * watcher on the machine-wide PowerShell modules folder, and two periodic loops. All work shares
 * one cancellation token that StopAsync cancels. The _inInstallation flag, set through
 * InstallationModeMessage, makes every refresh return early while an installation is in progress.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Garrodex.MVVM;
using Eryph.App.Services.BackgroundSync;
using Eryph.App.Framework;
using Eryph.App.IPC;
using Eryph.App.Messages;
using Eryph.App.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Eryph.App.Services;

/// <summary>
/// Runs as a hosted service, talks to the background instance through the inherited pipe client,
/// and receives installation mode changes from the messenger.
/// </summary>
internal class SystemStateBackgroundWatcher(
    ApplicationStateService stateService,
    ILogger<SystemStateBackgroundWatcher> logger,
    ISystemInfoService systemInfoService,
    IProductInfoService productInfoService,
    IModulesInfoService modulesInfoService,
    IMessenger messenger,
    PackageInfo packageInfo,
    IInterProcessConnectionPool connectionPool)
    : EryphAppPipeClientBase(connectionPool), IHostedService, IDisposable, IRecipient<InstallationModeMessage>
{
    /// <summary>
    /// Cancelled by StopAsync; its token goes to every service call and timer wait, so all loops
    /// end together.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set from each InstallationModeMessage; while true, system, product and module refreshes
    /// return without calling their services.
    /// </summary>
    private bool _inInstallation;
    /// <summary>
    /// Receive refreshes state after an installation only when this flag is set.
    /// </summary>
    private bool _isActive;
    /// <summary>
    /// Set only after the self-update toast has been shown, so that toast appears at most once per
    /// process; a failed check or no newer version leaves it false, and the check repeats on the
    /// next pass.
    /// </summary>
    private bool _selfUpdateNotified;
    /// <summary>
    /// Created only when the modules folder exists; UpdateModulesState switches its events off and
    /// on around each refresh.
    /// </summary>
    private FileSystemWatcher? _powershellWatcher;
    private CancellationToken CancellationToken => _cts.Token;

    /// <summary>
    /// Registers for messages before DoWork starts, so a message that arrives during the first
    /// refresh already sets _inInstallation. DoWork is not awaited: it runs until cancellation, and
    /// host startup continues as soon as its first await yields.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        messenger.Register<InstallationModeMessage>(this);
        DoWork();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only cancels the token; DoWork's finally block then unregisters from messages and stops
    /// watcher events.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _cts.Cancel();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs for the whole lifetime of the service. An exception that the helpers do not handle is
    /// logged and ends the work, and the finally block then detaches this instance.
    /// </summary>
    private async void DoWork()
    {
        try
        {
            logger.LogInformation("Starting SystemStateBackgroundWatcher");
            if (!stateService.BackgroundTaskRunning)
            {
                _isActive = true;
            }

            // In foreground mode, the result of probing the pipe server is stored in
            // BackgroundTaskRunning, and local watching is enabled when no server answers.
            // Background mode always enables it.
            if (!stateService.BackgroundMode)
            {
                logger.LogDebug(
                    "Not running in Background mode - checking for active background instance.");
                stateService.BackgroundTaskRunning = connectionPool.IsServerAlive();
                if (!stateService.BackgroundTaskRunning)
                {
                    _isActive = true;
                    logger.LogInformation(
                        "Pipe Server is not alive. Starting local watcher tasks.");
                }
            }
            else
            {
                logger.LogDebug(
                    "Running in Background mode - enabling System watcher");
                _isActive = true;
            }

            logger.LogDebug("First time update of system and product info");
            // The first refresh runs whether or not this process is active, so cached state is
            // filled at once.
            await UpdateSystemInfo();
            await UpdateProductsState(true);
            await UpdateModulesState(true);

            // When another instance is watching, execution blocks here and re-probes its pipe
            // server every ten seconds. The loop ends when a probe fails or the token is
            // cancelled, and execution then falls through to start the local watchers and loops,
            // so this process takes over the work.
            if (!_isActive)
            {

                using var backgroundCheck = new PeriodicTimer(TimeSpan.FromSeconds(10));
                try
                {
                    // Set to true first so the while condition holds on the first tick. Each later
                    // tick stores the fresh probe result, which both ends the loop and marks the
                    // background task as gone in the shared state.
                    stateService.BackgroundTaskRunning = true;
                    while (await backgroundCheck.WaitForNextTickAsync(CancellationToken) &&
                           stateService.BackgroundTaskRunning)
                        stateService.BackgroundTaskRunning = connectionPool.IsServerAlive();
                }
                catch (OperationCanceledException)
                {
                    // Ignore
                }
            }

            // The online check is started without awaiting, so the periodic loops begin
            // immediately; the method catches its own exceptions.
            logger.LogDebug(
                "Starting first time update of products with remote info");
            // check if some products has no online version and retry
            _ = UpdateMissingOnlineStates();

            // Watches the machine-wide PowerShell module folder under Program Files, including
            // subfolders, so installing or removing modules there triggers a local module refresh.
            var psModulesPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "WindowsPowerShell", "Modules");

            if (Path.Exists(psModulesPath))
            {
                logger.LogDebug("Creating module files file system watcher.");
                _powershellWatcher = new FileSystemWatcher
                {
                    Path = psModulesPath,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                                   NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    Filter = "*\\Eryph.*.psm1",
                    IncludeSubdirectories = true
                };
                // Only Created and Deleted are subscribed, and each event runs a refresh with
                // localChange true. The handlers are async void, so they rely on
                // UpdateModulesState catching its own errors.
                _powershellWatcher.Created += async (_, e) =>
                {
                    logger.LogDebug(
                        "Detected change in modules path. Event: {@event}", e);
                    await UpdateModulesState(true);
                };

                _powershellWatcher.Deleted += async (_, e) =>
                {
                    logger.LogDebug(
                        "Detected change in modules path. Event: {@event}", e);
                    await UpdateModulesState(true);
                };

                _powershellWatcher.EnableRaisingEvents = true;
            }
            else
            {
                logger.LogWarning(
                    "Powershell modules folder {psModulesPath} not found. This is unusal.",
                    psModulesPath);
            }

            // Both loops run until the token is cancelled. Each swallows
            // OperationCanceledException, so this await completes normally on stop.
            await Task.WhenAll(
                SystemInformationUpdater(),
                ProductsUpdater()
            );
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error in SystemStateBackgroundWatcher");
        }
        finally
        {
            // Runs on stop or on failure: it stops receiving installation messages and silences
            // the module watcher, which stays allocated until Dispose.
            messenger.UnregisterAll(this);
            if (_powershellWatcher != null)
            {
                _powershellWatcher.EnableRaisingEvents = false;
            }

        }
    }

    /// <summary>
    /// Fills in online versions missing from the cached product and module state and shows one
    /// update toast when any installed item is older than its online version. On Windows 10 it then
    /// runs the self-update check for the standalone package. It runs once at start and then every
    /// six hours from ProductsUpdater; every error is logged and none is rethrown.
    /// </summary>
    private async Task UpdateMissingOnlineStates()
    {
        try
        {
            logger.LogTrace("Online update check");
            var products = await productInfoService.GetCachedInstallState(CancellationToken);
            var modules = await modulesInfoService.GetCachedModulesState(CancellationToken);
            var anyUpdateAvailable = false;
            foreach (var product in products) logger.LogTrace("Current Product state: {@product}", product);

            foreach (var module in modules) logger.LogTrace("Current module state: {@module}", module);

            // Only installed items that lack an online version trigger an online refresh.
            // anyUpdateAvailable is set only inside these branches. If every installed item already
            // had an online version, no component toast is shown on this pass.
            if (products.Where(x => !string.IsNullOrWhiteSpace(x.InstalledVersion))
                .Any(x => string.IsNullOrWhiteSpace(x.AvailableVersion)))
            {
                logger.LogDebug(
                    "Products have missing online version, trying to update");
                // Refreshes with localChange false, unlike the local refreshes, then rereads the
                // cache so the comparison uses the new online versions.
                await UpdateProductsState(false);
                products = await productInfoService.GetCachedInstallState(CancellationToken);

                // Versions are compared as System.Version, so installed 1.2.0 against available
                // 1.10.0 counts as an update, which an ordinal string comparison would not.
                // Entries whose strings fail to parse are skipped without logging.
                foreach (var product in products.Where(x => !string.IsNullOrWhiteSpace(x.InstalledVersion) &&
                                                            !string.IsNullOrWhiteSpace(x.AvailableVersion)))
                    if (Version.TryParse(product.InstalledVersion, out var installedVersion) &&
                        Version.TryParse(product.AvailableVersion, out var availableVersion))
                    {
                        if (availableVersion > installedVersion)
                        {
                            logger.LogInformation(
                                "Product {product} has new version available: {availableVersion}",
                                product.Name,
                                product.AvailableVersion);
                            anyUpdateAvailable = true;
                        }
                        else
                        {
                            logger.LogTrace(
                                "Product {product} has no new version available. Installed: {installedVersion}, Available: {availableVersion}",
                                product.Name,
                                product.InstalledVersion,
                                product.AvailableVersion);
                        }
                    }
            }
            else
            {
                logger.LogTrace("All products have online version");
            }


            if (modules.Where(x => !string.IsNullOrWhiteSpace(x.InstalledVersion))
                .Any(x => string.IsNullOrWhiteSpace(x.AvailableVersion)))
            {
                logger.LogDebug(
                    "Modules have missing online version, trying to update");
                // Same pattern as for products: refresh with localChange false, reread the cache,
                // then compare the parsed versions.
                await UpdateModulesState(false);
                modules = await modulesInfoService.GetCachedModulesState(CancellationToken);

                foreach (var module in modules.Where(x =>
                                 !string.IsNullOrWhiteSpace(x.InstalledVersion) &&
                                 !string.IsNullOrWhiteSpace(x.AvailableVersion)))
                    if (Version.TryParse(module.InstalledVersion, out var installedVersion) &&
                        Version.TryParse(module.AvailableVersion, out var availableVersion))
                    {
                        if (availableVersion > installedVersion)
                        {
                            logger.LogInformation(
                                "Module {product} has new version available: {availableVersion}",
                                module.Name, module.AvailableVersion);
                            anyUpdateAvailable = true;
                        }
                        else
                        {
                            logger.LogTrace(
                                "Module {product} has no new version available. Installed: {installedVersion}, Available: {availableVersion}",
                                module.Name,
                                module.InstalledVersion,
                                module.AvailableVersion);
                        }
                    }
            }
            else
            {
                logger.LogTrace("All modules have online version");
            }

            if (anyUpdateAvailable)
            {
                // Because && binds tighter than ||, the toast is skipped either for a foreground
                // instance that was launched normally while a background task runs, or for any
                // instance activated from a toast. Returning here also skips the self-update check
                // below.
                if (stateService is { BackgroundMode: false, BackgroundTaskRunning: true } &&
                    stateService.ActivationKind == Windows.ApplicationModel.Activation.ActivationKind.Launch ||
                    stateService.ActivationKind == Windows.ApplicationModel.Activation.ActivationKind.ToastNotification)
                {
                    logger.LogDebug(
                        "Not showing update notification");
                    return;
                }

                // A fixed Tag and Group make a later update toast replace an earlier one instead
                // of stacking, and the toast is dropped on reboot.
                new ToastContentBuilder()
                    .AddArgument("EryphUpdate")
                    .AddText("Eryph Update")
                    .AddText("Updates are available for installed eryph components.")
                    .Show(toast =>
                    {
                        toast.Tag = "EryphUpdate";
                        toast.Group = "EryphUpdate";
                        toast.SuppressPopup = false;
                        toast.ExpiresOnReboot = true;
                    });
            }


            var os = Environment.OSVersion.Version;
            // The self-update check runs only on Windows 10 builds below 22000. For example,
            // 10.0.19045 enters it, while 10.0.22631 or any other major version skips it and
            // leaves updates to App Installer.
            if (os is not { Major: 10, Build: < 22000 })
            {
                logger.LogTrace(
                    "App is running on Windows 11 or higher, using appinstaller for self update");
            }
            else
            {
                try
                {
                    // Only packages whose family name contains this identifier go through the
                    // check.
                    if (!packageInfo.PackageFamily.Contains("bd9jfqpvxdg0r"))
                    {
                        logger.LogTrace(
                            "No need for self update, not in standalone package");
                    }
                    else
                    {
                        // Only an instance running in background mode downloads and compares the
                        // App Installer version.
                        if (stateService is not { BackgroundMode: true })
                        {
                            logger.LogTrace(
                                "Skipping self update check - not running in background mode");
                        }
                        else
                        {
                            if (_selfUpdateNotified)
                            {
                                logger.LogTrace(
                                    "Skipping self update check - already notified once.");
                            }
                            else
                            {
                                logger.LogTrace("Checking for current package version");
                                logger.LogTrace("Current package version: {version}",
                                    packageInfo.Version);
                                logger.LogTrace(
                                    "Reading appinstaller from https://releases.vendor.example/eryph/app/stable.appinstaller");
                                var url = new Uri(
                                    "https://releases.vendor.example/eryph/app/stable.appinstaller");
                                // A new HttpClient is created for each check and disposed when the
                                // block ends. HTTP errors, non-success status codes and parse
                                // failures are all logged by the catch below and leave
                                // _selfUpdateNotified false.
                                using var httpClient = new HttpClient();
                                try
                                {
                                    var httpResponse =
                                        await httpClient.GetAsync(url, CancellationToken);

                                    httpResponse.EnsureSuccessStatusCode();
                                    await using var httpResponseStream =
                                        await httpResponse.Content.ReadAsStreamAsync(CancellationToken);
                                    // Takes only the version from the downloaded App Installer
                                    // file; an empty or unparsable value counts as no version.
                                    var appInstallerVersion =
                                        AppInstallerReader.GetVersionFromAppInstaller(
                                            httpResponseStream);

                                    if (string.IsNullOrWhiteSpace(appInstallerVersion) ||
                                        !Version.TryParse(appInstallerVersion, out var stableVersion))
                                    {
                                        logger.LogDebug("No version found in appinstaller file");
                                    }
                                    else
                                    {
                                        logger.LogTrace("Appinstaller stable version: {version}",
                                            stableVersion);

                                        // The Version constructor throws if the package version
                                        // string is not a valid version; that exception is caught
                                        // below and logged as a read error.
                                        var currentVersion = new Version(packageInfo.Version);

                                        if (stableVersion > currentVersion)
                                        {
                                            logger.LogInformation(
                                                "New eryph App version available: {version}", stableVersion);
                                            // Shares the group of the component toast but has its
                                            // own tag, so both toasts can be shown at the same
                                            // time. Its button opens the download page through
                                            // protocol activation.
                                            new ToastContentBuilder()
                                                .AddArgument("EryphAppUpdate")
                                                .AddText("eryph App Update")
                                                .AddText(
                                                    $"The version {stableVersion} of eryph App is available for download.")
                                                .AddButton(new ToastButton()
                                                    .SetContent("Download")
                                                    .SetProtocolActivation(
                                                        new Uri(
                                                            "https://www.vendor.example/downloads")))
                                                .Show(toast =>
                                                {
                                                    toast.Tag = "EryphAppUpdate";
                                                    toast.Group = "EryphUpdate";
                                                    toast.SuppressPopup = false;
                                                    toast.ExpiresOnReboot = true;
                                                });
                                            _selfUpdateNotified = true;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.LogError(ex, "Error reading appinstaller file");
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Error checking for self update");
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error updating missing online states");
        }
    }

    /// <summary>
    /// Refreshes product install state unless an installation is active, and logs failures only at
    /// debug level, so callers continue. The initial, file-event and post-installation refreshes
    /// pass true; the online retry passes false.
    /// </summary>
    private async Task UpdateProductsState(bool localChange)
    {
        try
        {
            if (_inInstallation)
                return;

            await productInfoService.UpdateInstallState(localChange, CancellationToken);
        }
        catch (Exception e)
        {
            logger.LogDebug(e, "Error updating products state");
        }
    }

    /// <summary>
    /// Follows the same pattern for modules, but watcher events are switched off for the duration
    /// of the call so that file events raised during the refresh do not start further refreshes.
    /// The finally block switches them back on, even after an early return because an installation
    /// is active.
    /// </summary>
    private async Task UpdateModulesState(bool localChange)
    {
        try
        {
            if (_powershellWatcher != null)
                _powershellWatcher.EnableRaisingEvents = false;

            if (_inInstallation)
                return;

            await modulesInfoService.UpdatePsModulesState(localChange, CancellationToken);
        }
        catch (Exception e)
        {
            logger.LogDebug(e, "Error updating modules state");
        }
        finally
        {
            if (_powershellWatcher != null)
                _powershellWatcher.EnableRaisingEvents = true;
        }
    }

    /// <summary>
    /// The installation flag is checked before the try, so during an installation the service is
    /// not called and nothing is logged.
    /// </summary>
    private async Task UpdateSystemInfo()
    {
        if (_inInstallation)
            return;
        try
        {
            await systemInfoService.UpdateSystemInformation(CancellationToken);
        }
        catch (Exception e)
        {
            logger.LogDebug(e, "Error updating system information");
        }
    }

    /// <summary>
    /// Disposes only the watcher; setting the field to null makes later UpdateModulesState calls
    /// skip toggling it.
    /// </summary>
    public void Dispose()
    {
        _powershellWatcher?.Dispose();
        _powershellWatcher = null;
    }

    /// <summary>
    /// Handles the start and end of an installation. A foreground instance with a running
    /// background task forwards the new mode to the pipe server and waits for its boolean reply.
    /// Timeouts are logged at debug level and other errors at error level, and neither stops the
    /// local handling.
    /// </summary>
    public async void Receive(InstallationModeMessage message)
    {
        try
        {

            // prev keeps the old value so the end of an installation can still be detected after
            // _inInstallation is overwritten.
            var prev = _inInstallation;
            _inInstallation = message.ActiveInstallation;
            logger.LogDebug("Received InstallationModeMessage. Active: {Active}", _inInstallation);

            if (stateService is { BackgroundMode: false, BackgroundTaskRunning: true })
            {
                try
                {
                    await this.SendAndWaitReplyAsync<InstallModeChangeRequest, BooleanResponse>(
                        "install_mode_change_request", "boolean_response",
                        new InstallModeChangeRequest
                        {
                            InstallMode = _inInstallation
                        }, CancellationToken);
                }
                catch (TimeoutException)
                {
                    logger.LogDebug("Timeout sending InstallationModeMessage to pipe server");
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error sending InstallationModeMessage to pipe server");
                }
            }

            // Continues only on a change from true to false: prev true with a new value of false
            // refreshes everything, while false to true, or the same value again, returns.
            if (!(prev && !_inInstallation))
                return;

            // An inactive instance does not refresh after the installation ends.
            if (!_isActive)
                return;

            logger.LogDebug("Installation mode ended. Updating system and product info.");
            await UpdateSystemInfo();
            await UpdateProductsState(true);
            await UpdateModulesState(true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error while processing InstallationModeMessage");
        }
    }

    /// <summary>
    /// Refreshes system information every ten minutes until the token is cancelled.
    /// UpdateSystemInfo logs its own failures, so one failed refresh does not stop the loop.
    /// </summary>
    private async Task SystemInformationUpdater()
    {
        // The first tick arrives after 10 minutes, not immediately. The initial system info comes
        // from the first time update in DoWork.
        using var systemUpdater = new PeriodicTimer(TimeSpan.FromMinutes(10));
        try
        {
            while (await systemUpdater.WaitForNextTickAsync(CancellationToken))
            {
                logger.LogDebug("Running scheduled system update");
                await UpdateSystemInfo();
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore, service is stopping

        }
    }


    /// <summary>
    /// Repeats the online version and self-update check every six hours. As with the system loop,
    /// the first tick comes only after a full period; the check at start comes from DoWork.
    /// </summary>
    private async Task ProductsUpdater()
    {
        using var versionsUpdater = new PeriodicTimer(TimeSpan.FromHours(6));
        try
        {
            while (await versionsUpdater.WaitForNextTickAsync(CancellationToken))
            {
                logger.LogDebug("Running scheduled update of product versions.");
                await UpdateMissingOnlineStates();
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore, service is stopping

        }
    }
}
