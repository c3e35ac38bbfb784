/*
 * Builds the application host: configures Serilog, creates a Simple Injector container cross-wired
 * into a .NET generic host, registers the hosted watchers and services, and works out the startup
 * state. The --background argument picks the log file, adds the pipe server that other instances
 * talk to, and skips probing for that server. A pending elevation state is read once from the user
 * settings and then cleared, and the host is tied to the container only after Build.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Core;
using Eryph.App.IPC;
using Eryph.App.Properties;
using Eryph.App.Services;
using Eryph.App.Services.BackgroundSync;
using Eryph.IdentityModel.Clients;
using Garrodex.MVVM;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using Serilog;
using SimpleInjector;
using SimpleInjector.Lifestyles;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Abstractions.Controls;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Eryph.App.Framework;

public class Bootstrapper : IBootstrapper
{
    public IHost Bootstrap(bool designMode, string[] args)
    {
        // Only the exact argument "--background" counts here.
        var backgroundMode = args.Contains("--background");

        // Background and foreground instances log to different files, and the daily rolling
        // interval adds the date to each name, so a new file starts every day.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "eryph", "app", "logs", backgroundMode ? "background-.log" : "app-.log"),
                rollingInterval: RollingInterval.Day)
            .CreateLogger();

        var container = new Container();
        container.Options.DefaultScopedLifestyle = new ThreadScopedLifestyle();
        // Verification would create the windows and pages off the UI thread.
        container.Options.EnableAutoVerification = false;

        // The content root is the executable's folder, so configuration files such as
        // appsettings.json are read from beside the app; ProductInfoService takes releasesUrl from
        // this configuration.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.AddSerilog();
        // An exception in one background service ends only that service.
        builder.Services.Configure<HostOptions>(options =>
            options.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore);
        // Hosted services are resolved from the container; AddLogging lets it supply ILogger<T>
        // and ILoggerFactory to the services registered below.
        builder.Services.AddSimpleInjector(container, options =>
        {
            options.AddLogging();
            options.AddHostedService<SystemStateBackgroundWatcher>();
            options.AddHostedService<CatletsBackgroundWatcher>();
            options.AddHostedService<EryphClientsBackgroundWatcher>();
            // Only the background instance serves the pipe; a foreground instance is a client of
            // it.
            if (backgroundMode)
                options.AddHostedService<EryphAppPipeServer>();
        });

        var userInfo = UserInfo.CurrentUserInfo();
        var packageInfo = ReadPackageInfo();
        // Built before the container so the probe below can run; its pipe name depends on both the
        // user and the package info.
        var connectionPool = new InterProcessConnectionPool(userInfo, packageInfo);
        // A background instance never probes, as it is the server itself; a foreground probe
        // blocks for up to 500 ms when no server answers.
        var stateService = new ApplicationStateService
        {
            BackgroundMode = backgroundMode,
            BackgroundTaskRunning = !backgroundMode && connectionPool.IsServerAlive(),
            ActivationKind = ToastNotificationManagerCompat.WasCurrentProcessToastActivated()
                ? ActivationKind.ToastNotification
                : ActivationKind.Launch
        };

        // The Elevate handler leaves the state for the elevated instance in the settings.
        if (!string.IsNullOrEmpty(Settings.Default.AppState))
        {
            // The Base64 text decodes to UTF-8 JSON of StartupAppState; the setting is cleared and
            // saved after reading so a later start does not resume the same state.
            stateService.StartupState = JsonSerializer.Deserialize<StartupAppState>(
                Convert.FromBase64String(Settings.Default.AppState));
            Settings.Default.AppState = "";
            Settings.Default.Save();
        }

        // All receivers share the default weak-reference messenger, which the services below also
        // use to send PageStateChanged.
        container.RegisterInstance<IMessenger>(WeakReferenceMessenger.Default);
        container.RegisterInstance(userInfo);
        container.RegisterInstance(packageInfo);
        container.RegisterInstance<IInterProcessConnectionPool>(connectionPool);
        container.RegisterInstance(stateService);
        container.RegisterInstance<IMemoryCache>(new MemoryCache(new MemoryCacheOptions()));
        // The lambda delays resolving ILoggerFactory until first use; the log category is the
        // assembly name.
        container.RegisterSingleton<ILogger>(() =>
            container.GetInstance<ILoggerFactory>().CreateLogger(ThisAssembly.AssemblyName));
        container.RegisterSingleton<DefaultEnvironment, ClientEnvironment>();
        container.RegisterSingleton<IPowershellScriptHost, PowershellScriptHost>();
        container.RegisterSingleton<ISystemInfoService, SystemInfoService>();
        container.RegisterSingleton<IProductInfoService, ProductInfoService>();
        container.RegisterSingleton<IModulesInfoService, ModulesInfoService>();
        container.RegisterSingleton<ICatletReaderService, CatletReaderService>();
        container.RegisterSingleton<IEryphConfigurationReaderService, EryphConfigurationReaderService>();
        container.RegisterSingleton<IViewModelFactory, SimpleInjectorViewModelFactory>();
        container.Register(typeof(IViewModelAccessor<>), typeof(ViewModelAccessor<>), Lifestyle.Singleton);
        container.RegisterSingleton<ISnackbarService, SnackbarService>();
        container.RegisterSingleton<INavigationViewPageProvider, PageProvider>();
        // Register without a lifestyle is transient, so each resolve builds a new window.
        container.Register<MainWindow>();

        // Registers every concrete view model and every page implementing INavigableView<> as
        // transient, which PageProvider relies on when it resolves pages by type.
        foreach (var type in typeof(Bootstrapper).Assembly.GetTypes().Where(t => !t.IsAbstract &&
                     (typeof(IViewModel).IsAssignableFrom(t) || t.GetInterfaces().Any(i =>
                         i.IsGenericType && i.GetGenericTypeDefinition() == typeof(INavigableView<>)))))
            container.Register(type);

        var host = builder.Build();
        // Completes the cross-wiring between the built host's services and the container, so it
        // must follow Build.
        host.UseSimpleInjector(container);
        return host;
    }

    /// <summary>
    /// Package.Current throws outside an app package, which the catch turns into assembly-based
    /// info; the packaged version joins four parts, e.g. 1.4.2.0.
    /// </summary>
    private static PackageInfo ReadPackageInfo()
    {
        try
        {
            var id = Package.Current.Id;
            return new PackageInfo
            {
                PackageFamily = id.FamilyName,
                Version = $"{id.Version.Major}.{id.Version.Minor}.{id.Version.Build}.{id.Version.Revision}"
            };
        }
        catch (Exception)
        {
            // Not running from an app package.
            return new PackageInfo
                { PackageFamily = ThisAssembly.AssemblyName, Version = ThisAssembly.AssemblyFileVersion };
        }
    }
}
