/*
 * Backs the apps page: its view data pairs system info with product and module install states,
 * read from cached services on a background task. Each completed read replaces the data and
 * announces it with PageStateChanged. A failed read reports an ApplicationError scoped to the page
 * and keeps the old data. The "install" command navigates to a child path whose tag GetChildView
 * maps to an install view model.
 */
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Messages;
using Eryph.App.Services;
using Garrodex.MVVM;

namespace Eryph.App.ViewModels.Pages.Apps;

public record AppsViewData(SystemInfo? SystemInfo, ProductState[] Products, ProductState[] Modules);

public class AppsViewModel(
    IMessenger messenger,
    IViewModelFactory viewModelFactory,
    ISystemInfoService systemInfoService,
    IProductInfoService productInfoService,
    IModulesInfoService modulesInfoService)
    : PageViewModelBase(messenger, "apps"), IViewDataProvider
{
    private AppsViewData? _viewData;

    /// <summary>
    /// Returns what was read last; the first call and each focus read again and announce the new
    /// state with PageStateChanged.
    /// </summary>
    public object GetViewData()
    {
        // Until the first read finishes, every call starts another read.
        if (_viewData is null)
            _ = Task.Run(Refresh);
        // Placeholder while nothing has been read: no system info and empty lists.
        return _viewData ?? new AppsViewData(null, [], []);
    }

    public void HandleCommand(string command, string? data)
    {
        switch (command)
        {
            case "install":
                // Data "zero" goes to apps/install-zero, which GetChildView maps to the eryph-zero
                // installer; null data gives "install-", which maps to nothing.
                Messenger.Send(new GotoPathMessage(["apps", $"install-{data}"]));
                break;
            case "focus":
                _ = Task.Run(Refresh);
                break;
        }
    }

    public override IPageViewModel? GetChildView(string tag, object? state)
    {
        return tag switch
        {
            "install-hyperv" => viewModelFactory.CreateViewModel<InstallHyperVViewModel>(),
            "install-zero" => viewModelFactory.CreateViewModel<InstallEryphZeroViewModel>(),
            "install-packer" => viewModelFactory.CreateViewModel<InstallEryphPackerViewModel>(),
            "install-powershell" => viewModelFactory.CreateViewModel<InstallPowershellViewModel>(),
            _ => null
        };
    }

    private async Task Refresh()
    {
        try
        {
            // The three reads run one after another, and the field changes only when all of them
            // succeed.
            _viewData = new AppsViewData(
                await systemInfoService.GetCachedSystemInfo(CancellationToken.None),
                await productInfoService.GetCachedInstallState(CancellationToken.None),
                await modulesInfoService.GetCachedModulesState(CancellationToken.None));
            Messenger.Send(new PageStateChanged());
        }
        catch (Exception ex)
        {
            Messenger.Send(new ApplicationError(ex.Message) { Exception = ex, Scope = Path });
        }
    }
}
