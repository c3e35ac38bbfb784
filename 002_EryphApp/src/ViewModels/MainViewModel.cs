/*
 * Chooses what the main window shows: the shell when the WebView2 runtime is found, otherwise a
 * startup view. Initialize creates and activates one shell even when the startup view comes first.
 * A WebViewInitFailed message swaps in a new startup view, and a DependencyInstallCompleted
 * application message switches back to that same shell.
 */
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Messages;
using Garrodex.MVVM;
using Microsoft.Web.WebView2.Core;

namespace Eryph.App.ViewModels;

/// <summary>
/// Shows the shell, or the startup view while the WebView2 runtime is missing or failed.
/// </summary>
public class MainViewModel(IMessenger messenger, IViewModelFactory viewModelFactory)
    : ViewModelBase(messenger), IHasInitialize, IRecipient<WebViewInitFailed>, IRecipient<ApplicationMessage>
{
    private ShellViewModel? _shell;
    private IViewModel? _currentView;

    public IViewModel? CurrentView
    {
        get => _currentView;
        private set => SetProperty(ref _currentView, value);
    }

    public void Initialize()
    {
        _shell = viewModelFactory.CreateViewModel<ShellViewModel>();
        ((IViewModel)_shell).IsActive = true;
        CurrentView = IsWebViewRuntimeInstalled() ? _shell : viewModelFactory.CreateViewModel<StartupViewModel>();
    }

    public void Receive(WebViewInitFailed message)
    {
        CurrentView = viewModelFactory.CreateViewModel<StartupViewModel>();
    }

    public void Receive(ApplicationMessage message)
    {
        if (message.Type == ApplicationMessageType.DependencyInstallCompleted)
            CurrentView = _shell;
    }

    private static bool IsWebViewRuntimeInstalled()
    {
        try
        {
            // A missing runtime can show as a null version or as this exception; both count as not
            // installed.
            return CoreWebView2Environment.GetAvailableBrowserVersionString() is not null;
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return false;
        }
    }
}

public class StartupViewModel(IMessenger messenger, IViewModelFactory viewModelFactory) : ViewModelBase(messenger)
{
    public Pages.StartupPageViewModel StartupPage { get; } = viewModelFactory.CreateViewModel<Pages.StartupPageViewModel>();
}
