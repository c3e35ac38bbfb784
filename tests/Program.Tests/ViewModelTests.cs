/*
 * Builds the page view models through a SimpleInjector container filled with fakes, then checks
 * what their commands do: which scripts run, which messages are sent and what view data is kept.
 * Each test first registers the environment's admin flag through Factory, then resolves the view
 * model factory. The shared script host reports two step messages and one done message for every
 * script and returns nothing. A message log records navigation, installation-mode and application
 * messages in arrival order.
 */
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Core;
using Eryph.App.Framework;
using Eryph.App.Messages;
using Eryph.App.Services;
using Eryph.App.ViewModels.Pages;
using Eryph.App.ViewModels.Pages.Apps;
using Eryph.App.ViewModels.Pages.Catlets;
using Eryph.App.ViewModels.ViewData.Installations;
using Eryph.IdentityModel.Clients;
using Garrodex.MVVM;
using SimpleInjector;

namespace Program.Tests;

public class ViewModelTests
{
    private readonly IMessenger _messenger = new WeakReferenceMessenger();
    private readonly CountingSystemInfoService _systemInfo = new();
    private readonly Container _container = new();
    private readonly MessageLog _log;
    /// <summary>
    /// Two messages share the key step, so a view model keeping one message per key shows Unpacking
    /// replacing Downloading; only Unpacking carries a progress value.
    /// </summary>
    private readonly FakeScriptHost _scriptHost = new((_, _, report) =>
    {
        report(new InstallationMessage { Key = "step", Message = "Downloading" });
        report(new InstallationMessage { Key = "step", Message = "Unpacking", Progress = 0.6 });
        report(new InstallationMessage { Key = "done", Message = "Installed" });
        return [];
    });

    public ViewModelTests()
    {
        _log = new MessageLog().Listen<GotoPathMessage>(_messenger).Listen<InstallationModeMessage>(_messenger)
            .Listen<ApplicationMessage>(_messenger);
        _container.RegisterInstance(_messenger);
        _container.RegisterInstance<IPowershellScriptHost>(_scriptHost);
        _container.RegisterInstance<ISystemInfoService>(_systemInfo);
        // One object serves both the product and module interfaces, and every release lookup
        // returns the packer 1.2.0 build.
        var products = new CountingProductServices
            { Release = new ProductInfo { Product = "eryph-packer", Version = "1.2.0", Url = "https://host/packer.zip" } };
        _container.RegisterInstance<IProductInfoService>(products);
        _container.RegisterInstance<IModulesInfoService>(products);
        _container.RegisterInstance<ICatletReaderService>(new CatletReaderService(_scriptHost, _messenger));
        _container.RegisterInstance<IEryphConfigurationReaderService>(
            new EryphConfigurationReaderService(_scriptHost, _messenger));
        _container.RegisterSingleton<IViewModelFactory, SimpleInjectorViewModelFactory>();
        // MessageLog resolves from the container but is not a view model, which lets the factory's
        // handling of other types be tested.
        _container.Register<MessageLog>();
        foreach (var type in new[]
                 {
                     typeof(AppsViewModel), typeof(InstallHyperVViewModel), typeof(InstallEryphZeroViewModel),
                     typeof(InstallEryphPackerViewModel), typeof(InstallPowershellViewModel),
                     typeof(CatletsViewModel), typeof(NewCatletViewModel), typeof(EditCatletViewModel)
                 })
            _container.Register(type);
    }

    private IViewModelFactory Factory(bool isAdmin)
    {
        // Each test calls this once, before anything is resolved, since SimpleInjector allows no
        // registrations after the first GetInstance.
        _container.RegisterInstance<DefaultEnvironment>(new FakeEnvironment(isAdmin));
        return _container.GetInstance<IViewModelFactory>();
    }

    [Fact]
    public void Factory_creates_view_models_and_gives_null_for_other_types()
    {
        var factory = Factory(isAdmin: true);

        Assert.IsType<AppsViewModel>(factory.CreateViewModel(typeof(AppsViewModel)));
        // A type that resolves but is not a view model yields null rather than an exception.
        Assert.Null(factory.CreateViewModel(typeof(MessageLog)));
    }

    [Fact]
    public void Install_runs_the_page_script_and_keeps_its_messages_by_key()
    {
        var viewModel = Factory(isAdmin: true).CreateViewModel<InstallHyperVViewModel>();

        // The asserts follow with no wait, so with the synchronous fake the install has finished
        // when HandleCommand returns.
        viewModel.HandleCommand("install", null);

        Assert.Contains("Microsoft-Hyper-V", Assert.Single(_scriptHost.Scripts));
        // Installation mode is switched on before the script runs and off after it.
        Assert.Equal([true, false], _log.Of<InstallationModeMessage>().Select(x => x.ActiveInstallation));
        var data = (InstallViewData)viewModel.GetViewData();
        // Downloading is gone because Unpacking has the same key, and progress stays 0.6 even
        // though the done message gives none. The Hyper-V install also sets PendingRestart on the
        // system info service.
        Assert.Equal(["Unpacking", "Installed"], data.Messages.Select(x => x.Message));
        Assert.Equal(0.6, data.Progress);
        Assert.False(data.Running);
        Assert.Null(data.Error);
        Assert.True(_systemInfo.PendingRestart);
    }

    [Fact]
    public void Product_install_unpacks_the_release_into_the_product_folder()
    {
        // Runs as a non-administrator: the packer install needs no elevation and still runs its
        // script.
        var viewModel = Factory(isAdmin: false).CreateViewModel<InstallEryphPackerViewModel>();

        viewModel.HandleCommand("install", null);

        Assert.Contains("Expand-Archive", Assert.Single(_scriptHost.Scripts));
        var parameters = Assert.Single(_scriptHost.Parameters);
        Assert.Equal("https://host/packer.zip", parameters["Url"]);
        // The destination ends in eryph, packer, bin joined with the platform separator.
        Assert.EndsWith(Path.Combine("eryph", "packer", "bin"), (string)parameters["Destination"]);
    }

    [Fact]
    public void Without_an_administrator_hyperv_and_zero_ask_for_elevation()
    {
        var factory = Factory(isAdmin: false);
        IPageViewModel[] pages =
            [factory.CreateViewModel<InstallHyperVViewModel>(), factory.CreateViewModel<InstallEryphZeroViewModel>()];

        // Without admin rights, the Hyper-V and zero installs run no script and do not switch
        // installation mode. Instead each sends an Elevate message whose StartupAppState Path is
        // that page's route.
        foreach (var page in pages)
            ((IViewDataProvider)page).HandleCommand("install", null);

        Assert.Empty(_scriptHost.Scripts);
        Assert.Empty(_log.Of<InstallationModeMessage>());
        var elevations = _log.Of<ApplicationMessage>();
        Assert.All(elevations, x => Assert.Equal(ApplicationMessageType.Elevate, x.Type));
        Assert.Equal(["apps/install-hyperv", "apps/install-zero"],
            elevations.Select(x => ((StartupAppState)x.Payload!).Path));
    }

    [Fact]
    public void Apps_commands_go_to_the_install_pages()
    {
        var apps = Factory(isAdmin: true).CreateViewModel<AppsViewModel>();

        // Each product name maps to a path under apps, and resolving the second path segment
        // through GetChildView confirms the page type.
        foreach (var product in new[] { "hyperv", "zero", "packer", "powershell" })
            apps.HandleCommand("install", product);

        var paths = _log.Of<GotoPathMessage>().Select(x => x.Path).ToArray();
        Assert.All(paths, path => Assert.Equal("apps", path[0]));
        Assert.Equal([typeof(InstallHyperVViewModel), typeof(InstallEryphZeroViewModel),
                typeof(InstallEryphPackerViewModel), typeof(InstallPowershellViewModel)],
            paths.Select(path => apps.GetChildView(path[1], null)?.GetType()));
    }

    [Fact]
    public void Catlets_commands_go_to_the_new_and_edit_pages()
    {
        var catlets = Factory(isAdmin: true).CreateViewModel<CatletsViewModel>();

        catlets.HandleCommand("new", null);
        // edit carries the catlet id c1 as navigation state, which GetChildView passes on to
        // EditCatletViewModel as CatletId.
        catlets.HandleCommand("edit", "c1");

        var messages = _log.Of<GotoPathMessage>();
        Assert.Equal(["catlets/new", "catlets/edit"], messages.Select(x => string.Join('/', x.Path)));
        Assert.IsType<NewCatletViewModel>(catlets.GetChildView(messages[0].Path[1], messages[0].State));
        var edit = Assert.IsType<EditCatletViewModel>(catlets.GetChildView(messages[1].Path[1], messages[1].State));
        Assert.Equal("c1", edit.CatletId);
    }
}
