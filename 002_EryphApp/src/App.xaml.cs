/*
 * Runs the WPF application lifetime on top of a generic host that a bootstrapper builds, so Init
 * must run before OnStartup; if it has not, startup stops with a fatal log entry. OnStartup gets
 * the SimpleInjector container from the host and subscribes to ApplicationMessage to shut down,
 * open the main window or relaunch the process elevated. It then starts the host in the background
 * and either installs a hidden BackgroundWindow or asks for the main window. Toast activations are
 * handled only outside background mode, activation changes send log minimize and maximize
 * messages, and OnExit stops and disposes the host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Garrodex.MVVM;
using Eryph.App.Framework;
using Eryph.App.Messages;
using Eryph.App.Properties;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SimpleInjector;
using SimpleInjector.Lifestyles;
using Toolkit = Microsoft.Toolkit.Uwp.Notifications;

namespace Eryph.App;

/// <summary>
///     Interaction logic for App.xaml
/// </summary>
public partial class App
{
    private Microsoft.Extensions.Hosting.IHost _host;

    public IServiceProvider Services { get; private set; }

    public static App Instance { get; private set; }

    public void Init(IBootstrapper bootstrapper, string[] args)
    {
        _host = bootstrapper.Bootstrap(false, args);
        Instance = this;

    }

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            if (_host is null)
                throw new NullReferenceException("Startup error. Host should not be null");

            // Replaces WPF's default element language with the current culture's IETF tag, so
            // culture-aware bindings and formatting follow the user's regional settings.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

            // The container becomes Services, so later lookups such as the main window are
            // resolved through SimpleInjector.
            var container = _host.Services.GetRequiredService<Container>();
            Services = container;

            var messenger = container.GetRequiredService<IMessenger>();

            // Captured on the startup thread, so Shutdown requests sent from any thread are queued
            // back onto the UI dispatcher.
            var dispatcher = Dispatcher.CurrentDispatcher;
            messenger.Register<ApplicationMessage>(this, (_, m) =>
            {

                switch (m.Type)
                {
                    case ApplicationMessageType.Shutdown:
                    case ApplicationMessageType.ExitForError:
                        dispatcher.BeginInvoke((Action)Shutdown);
                        break;

                    case ApplicationMessageType.OpenApp:
                        // Unlike the shutdown case, this queues on the dispatcher of whichever
                        // thread handles the message.
                        Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
                        {
                            // A thread-scoped scope lets scoped dependencies of MainWindow
                            // resolve; ??= creates the window once and reuses it on later OpenApp
                            // messages.
                            using (ThreadScopedLifestyle.BeginScope(container))
                            {
                                MainWindow ??= Services.GetRequiredService<MainWindow>();
                                ((MainWindow)MainWindow)?.Show();
                            }

                        }));
                        break;

                    case ApplicationMessageType.Elevate:
                    {
                        
                        // A missing or wrong payload falls back to a default state, which is
                        // serialized to JSON, Base64-encoded and saved in settings before the new
                        // process is launched.
                        var state = m.Payload as StartupAppState ?? new StartupAppState();
                        var serStartupState = JsonSerializer.SerializeToUtf8Bytes(state);
                        var encodedState = System.Convert.ToBase64String(serStartupState);

                            var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                Process.GetCurrentProcess().ProcessName + ".exe");


                        Settings.Default.AppState = encodedState;
                        Settings.Default.Save();

                        // The new process gets the same arguments, minus the executable path that
                        // comes first.
                        var args = Environment.GetCommandLineArgs().Skip(1);

                        try
                        {

                            // With shell execute, the runas verb requests UAC elevation; if the
                            // launch fails, the catch below logs the error and clears the saved
                            // state.
                            var elevatedProcess = Process.Start(new ProcessStartInfo(exePath, args)
                            {
                                UseShellExecute = true,
                                Verb = "runas"
                            });

                            // Polls every 100 ms, blocking this handler, until the new process has
                            // exited or reports that it responds.
                            while (elevatedProcess?.HasExited is not true)
                            {
                                if (elevatedProcess?.Responding is true)
                                    break;
                                Thread.Sleep(100);
                            }

                            // If the elevated instance is still running, this one shuts down; if
                            // it has already exited, the saved state is cleared so it is not
                            // picked up later.
                            if (elevatedProcess?.HasExited is not true)
                                Dispatcher.CurrentDispatcher.BeginInvoke(
                                    (Action)(() => { Shutdown(); }));
                            else
                            {
                                Settings.Default.AppState = "";
                                Settings.Default.Save();
                            }
                        }
                        catch (Exception exception)
                        {
                            Log.Logger.Error(exception, "Error during elevation");
                            Settings.Default.AppState = "";
                            Settings.Default.Save();
                        }
                    }
                        break;
                }
            });

            // Started on a thread-pool thread without awaiting, so the window appears without
            // waiting for hosted services, and failures there are not caught by this method.
            Task.Run(()
                => _host.StartAsync()
            );

            var backgroundMode = container.GetInstance<ApplicationStateService>().BackgroundMode;

            // In background mode no OpenApp message is sent, and a BackgroundWindow becomes
            // MainWindow instead.
            if (backgroundMode)
                MainWindow = new BackgroundWindow();
            else
                messenger.Send(new ApplicationMessage { Type = ApplicationMessageType.OpenApp });

            if (!backgroundMode)
            {
                Toolkit.ToastNotificationManagerCompat.OnActivated += toastArgs =>
                {
                    Log.Logger.Debug("Toast activated: {@args}", toastArgs.Argument);
                    var args = Toolkit.ToastArguments.Parse(toastArgs.Argument);

                    if (args.Contains("EryphUpdate"))
                    {
                        // Window changes are marshalled onto the UI thread; Topmost is set and
                        // then cleared to bring the window forward without leaving it pinned above
                        // others.
                        Dispatcher.Invoke(() =>
                        {
                            container.GetInstance<ApplicationStateService>().EryphUpdateActivation = true;
                            WeakReferenceMessenger.Default.Send(new GotoPathMessage(["apps"]));

                            if (MainWindow == null) return;
                            MainWindow.Topmost = true;
                            if (MainWindow.WindowState == WindowState.Minimized)
                                MainWindow.WindowState = WindowState.Maximized;

                            MainWindow.Show();
                            MainWindow.Topmost = false;
                        });
                    }

                    // Both keys are checked independently, so a toast carrying both triggers both
                    // actions.
                    if (!args.Contains("EryphAppUpdate")) return;
                    Process.Start(new ProcessStartInfo("https://www.product-site.example/downloads")
                        { UseShellExecute = true });
                };
            }

            base.OnStartup(e);
        }
        catch (Exception exception)
        {
            // When startup throws, base.OnStartup is skipped and the error is only logged.
            Log.Logger.Fatal(exception, "Error during startup");
        }
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);

        WeakReferenceMessenger.Default.Send(new ApplicationMessage { Type = ApplicationMessageType.MinimizeLog });

    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);

        WeakReferenceMessenger.Default.Send(new ApplicationMessage { Type = ApplicationMessageType.MaximizeLog });
    }

    /// <summary>
    /// Because this is async void, the override returns at the await, and the host gets up to five
    /// seconds to stop; using disposes the host even when stopping throws.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        try
        {
            using (_host)
            {
                if (_host is not null)
                    await _host.StopAsync(TimeSpan.FromSeconds(5));
            }

            base.OnExit(e);

        }
        catch (Exception exception)
        {
            Log.Logger.Error(exception, "Error during shutdown");
        }
    }
}
