/*
 * Hosted service that refreshes eryph client configuration once at start, then every five minutes
 * until the host stops. It pauses while an installation is active. Installation state comes in as
 * InstallationModeMessage through the messenger and is kept in a flag that every refresh checks.
 * Leaving installation mode starts a refresh at once, limited by a ten-second timeout.
 */
using CommunityToolkit.Mvvm.Messaging;

using Eryph.App.Messages;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Eryph.App.Services;

public class EryphClientsBackgroundWatcher : BackgroundService, IRecipient<InstallationModeMessage>
{
    private readonly IEryphConfigurationReaderService _configurationReaderService;
    private readonly ILogger<EryphClientsBackgroundWatcher> _logger;
    private bool _inInstallation;
    private IMessenger _messenger;

    public EryphClientsBackgroundWatcher(
        IEryphConfigurationReaderService configurationReaderService,
        ILogger<EryphClientsBackgroundWatcher> logger, IMessenger messenger)
    {
        _configurationReaderService = configurationReaderService;
        _logger = logger;
        _messenger = messenger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {

            // Registered before the first refresh and removed in the finally block, however the
            // loop ends.
            _messenger.Register<InstallationModeMessage>(this);

            await UpdateClients(stoppingToken);
            using var clientsUpdater = new PeriodicTimer(TimeSpan.FromMinutes(5));

            try
            {
                while (await clientsUpdater.WaitForNextTickAsync(stoppingToken))
                    await UpdateClients(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Handle cancellation
                return;
            }
        }
        finally
        {
            _messenger.UnregisterAll(this);
        }
    }

    /// <summary>
    /// Exceptions are not caught here. A failure during the periodic loop propagates out of
    /// ExecuteAsync, while a failure started from Receive is logged.
    /// </summary>
    private async Task UpdateClients(CancellationToken cancellationToken)
    {
        if (_inInstallation)
            return;

        await _configurationReaderService.RefreshClients(cancellationToken);
    }

    public async void Receive(InstallationModeMessage message)
    {
        try
        {
            var old = _inInstallation;
            _inInstallation = message.ActiveInstallation;
            // Only a change from active to inactive installation goes on to the refresh.
            if (old == false || _inInstallation)
                return;

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await UpdateClients(cts.Token);

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during installation mode change");
        }
    }

}
