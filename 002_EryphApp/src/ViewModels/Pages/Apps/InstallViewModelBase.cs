/*
 * Runs an install page's embedded PowerShell script and keeps what it reports for the page. The
 * "install" command starts Install without waiting. Install runs the script with the subclass's
 * parameters and Report as its callback, and calls OnInstalled on success. Once a run has started,
 * it always ends by clearing the running flag and sending InstallationModeMessage(false) and
 * PageStateChanged.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Core;
using Eryph.App.Framework;
using Eryph.App.Messages;
using Eryph.App.ViewModels.ViewData.Installations;

namespace Eryph.App.ViewModels.Pages.Apps;

public record InstallViewData(InstallationMessage[] Messages, double Progress, bool Running, string? Error);

/// <summary>
/// Runs the page's embedded install script on the "install" command and keeps what it reports.
/// </summary>
public abstract class InstallViewModelBase(IMessenger messenger, IPowershellScriptHost scriptHost, string path, string scriptName)
    : PageViewModelBase(messenger, path), IViewDataProvider
{
    /// <summary>
    /// Latest message per key; also the lock shared with GetViewData.
    /// </summary>
    private readonly Dictionary<string, InstallationMessage> _messages = new();
    private double _progress;
    private bool _running;
    private string? _error;

    /// <summary>
    /// True when the script needs an administrator that the current user is not.
    /// </summary>
    protected virtual bool NeedsElevation => false;

    public object GetViewData()
    {
        lock (_messages)
            return new InstallViewData(_messages.Values.ToArray(), _progress, _running, _error);
    }

    public void HandleCommand(string command, string? data)
    {
        if (command == "install")
            _ = Install();
    }

    protected virtual Task<Dictionary<string, object>> GetScriptParameters() => Task.FromResult(new Dictionary<string, object>());

    protected virtual void OnInstalled()
    {
    }

    internal async Task Install()
    {
        if (_running)
            return;

        // Nothing runs here: the elevate request carries this page's path for the new instance,
        // and the running flag stays false.
        if (NeedsElevation)
        {
            // The elevated instance continues on this page.
            Messenger.Send(new ApplicationMessage
                { Type = ApplicationMessageType.Elevate, Payload = new StartupAppState { Path = Path } });
            return;
        }

        _running = true;
        // Only the error is cleared; messages and progress of an earlier run stay.
        _error = null;
        Messenger.Send(new InstallationModeMessage(true));
        try
        {
            // Reading the script and building parameters happen inside the try, so a missing
            // resource or failed lookup becomes the page's error too.
            await scriptHost.RunScript(ReadScript(), await GetScriptParameters(), Report, CancellationToken.None);
            OnInstalled();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            Messenger.Send(new ApplicationError(ex.Message) { Exception = ex, Scope = Path });
        }
        finally
        {
            _running = false;
            Messenger.Send(new InstallationModeMessage(false));
            Messenger.Send(new PageStateChanged());
        }
    }

    private void Report(InstallationMessage message)
    {
        lock (_messages)
        {
            // Messages with an empty key only carry progress and are not listed.
            if (message.Key != "")
                _messages[message.Key] = message;
            // Null or negative progress keeps the old value: 0.4 sets 0.4, and -1 is skipped.
            if (message.Progress is >= 0)
                _progress = message.Progress.Value;
        }

        Messenger.Send(new PageStateChanged());
    }

    private string ReadScript()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"Eryph.App.Scripts.{scriptName}")
                           ?? throw new InvalidOperationException($"Script {scriptName} not found");
        return new StreamReader(stream).ReadToEnd();
    }
}
