/*
 * The home dashboard page, shown without the page header, and the plain startup page.
 */
using CommunityToolkit.Mvvm.Messaging;

namespace Eryph.App.ViewModels.Pages;

public class DashboardViewModel(IMessenger messenger) : PageViewModelBase(messenger, "home")
{
    public override bool ShowHeader => false;
}

public class StartupPageViewModel(IMessenger messenger) : PageViewModelBase(messenger, "startup");
