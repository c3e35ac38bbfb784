/*
 * Hosted service that refreshes catlets through the reader service once at start, then every
 * minute until the host stops. It skips refreshes while an installation is active. Installation
 * state arrives as InstallationModeMessage through the messenger; Receive writes the flag and each
 * refresh reads it. When installation mode ends, Receive starts a refresh at once instead of
 * waiting for the next tick.
 */
using CommunityToolkit.Mvvm.Messaging;

using Eryph.App.Messages;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Eryph.App.Services;

public class CatletsBackgroundWatcher : BackgroundService, IRecipient<InstallationModeMessage>
{
    private readonly ICatletReaderService _catletReaderService;
    private readonly ILogger<CatletsBackgroundWatcher> _logger;
    private readonly IMessenger _messenger;
    private bool _inInstallation;

    public CatletsBackgroundWatcher(
        ICatletReaderService catletReaderService,
        ILogger<CatletsBackgroundWatcher> logger, IMessenger messenger)
    {
        _catletReaderService = catletReaderService;
        _logger = logger;
        _messenger = messenger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {

        try
        {

            // Registration comes before the first refresh, so installation messages are already
            // seen; the finally block unregisters on every exit path.
            _messenger.Register<InstallationModeMessage>(this);

            await UpdateCatlets(stoppingToken);

            using var catletsUpdater = new PeriodicTimer(TimeSpan.FromMinutes(1));
            try
            {
                while (await catletsUpdater.WaitForNextTickAsync(stoppingToken))
                    await UpdateCatlets(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
        finally
        {
            _messenger.UnregisterAll(this);
        }
    }

    private async Task UpdateCatlets(CancellationToken cancellationToken)
    {

        if (_inInstallation)
            return;

        try
        {

            await _catletReaderService.RefreshCatlets(
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Refresh failures are logged at debug level and swallowed, so one failure does not
            // end the periodic loop.
            _logger.LogDebug(ex, "Error in catlet background update");
        }
    }

    public async void Receive(InstallationModeMessage message)
    {
        try
        {
            var old = _inInstallation;
            _inInstallation = message.ActiveInstallation;
            // Only a change from true to false goes on to refresh. For example, old true and new
            // false proceeds; every other combination returns.
            if (old == false || _inInstallation)
                return;

            await UpdateCatlets(CancellationToken.None);

        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error in catlet background update");
        }
    }
}
