/*
 * Holds the shell's three top-level pages and its navigation state. The constructor creates each
 * page view model once, keeps it in its navigation item, and starts at the startup state's path or
 * "home". A GotoPathMessage stores its state and then the joined path, and an
 * InstallationModeMessage is mirrored in InstallationMode. SelectCurrentView switches the shown
 * page only for a known top-level tag.
 */
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Framework;
using Eryph.App.Messages;
using Eryph.App.ViewModels.Pages;
using Eryph.App.ViewModels.Pages.Apps;
using Eryph.App.ViewModels.Pages.Catlets;
using Eryph.App.ViewModels.ViewData;
using Eryph.App.Views.Pages;
using Eryph.App.Views.Pages.Apps;
using Eryph.App.Views.Pages.Catlets;
using Garrodex.MVVM;

namespace Eryph.App.ViewModels;

public class ShellViewModel : ViewModelBase, IRecipient<GotoPathMessage>, IRecipient<InstallationModeMessage>
{
    private string? _currentPath;
    private IPageViewModel? _currentPageView;
    private bool _installationMode;

    public ShellViewModel(IMessenger messenger, IViewModelFactory viewModelFactory, ApplicationStateService stateService)
        : base(messenger)
    {
        NavigationItems =
        [
            new NavigationItem("home", "Home", IconType.Compute, typeof(DashboardPage),
                viewModelFactory.CreateViewModel<DashboardViewModel>()),
            new NavigationItem("catlets", "Catlets", IconType.Api, typeof(CatletsPage),
                viewModelFactory.CreateViewModel<CatletsViewModel>()),
            new NavigationItem("apps", "Apps", IconType.Settings, typeof(AppsPage),
                viewModelFactory.CreateViewModel<AppsViewModel>())
        ];
        // A missing startup state or path falls back to "home".
        _currentPath = stateService.StartupState?.Path ?? "home";
    }

    public IReadOnlyList<INavigationItem> NavigationItems { get; }

    /// <summary>
    /// Set before CurrentPath, so code reacting to the path change finds the matching state.
    /// </summary>
    public object? PathState { get; private set; }

    public string? CurrentPath
    {
        get => _currentPath;
        set => SetProperty(ref _currentPath, value);
    }

    public IPageViewModel? CurrentPageView
    {
        get => _currentPageView;
        set => SetProperty(ref _currentPageView, value);
    }

    public bool InstallationMode
    {
        get => _installationMode;
        private set => SetProperty(ref _installationMode, value);
    }

    public void SelectCurrentView(string? tag)
    {
        // A null or unknown tag leaves the page unchanged; tags are top-level, like "apps", never
        // "apps/install-zero".
        if (tag is not null && FindItemByTag(tag) is { } item)
            CurrentPageView = item.Instance;
    }

    public INavigationItem? FindItemByTag(string tag) => NavigationItems.FirstOrDefault(x => x.Tag == tag);

    public INavigationItem? FindItemByType(Type viewModelType) =>
        NavigationItems.FirstOrDefault(x => x.Instance.GetType() == viewModelType);

    public void Receive(GotoPathMessage message)
    {
        PathState = message.State;
        // ["catlets", "edit"] becomes "catlets/edit".
        CurrentPath = string.Join('/', message.Path);
    }

    public void Receive(InstallationModeMessage message)
    {
        InstallationMode = message.ActiveInstallation;
    }
}
