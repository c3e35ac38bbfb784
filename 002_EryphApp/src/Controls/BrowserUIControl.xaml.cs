/*
 * Hosts each page view model in a WebView2 that loads its UI from an embedded ui.zip archive and
 * talks to the page script through a BrowserAppBridge host object. When the DataContext changes, a
 * new WebView2 replaces the old one and is initialized asynchronously, and requests to the local
 * UI host are answered from the archive. SyncPage pushes the page path and instance to the bridge.
 * The script reports back through PageLoaded, which leads to PageInSync or to another SyncPage.
 * Messenger messages pass state changes and background or foreground transitions on to the web
 * view.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Resources;
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Framework.BrowserBridge;
using Eryph.App.Messages;
using Eryph.App.Services;
using Eryph.App.ViewModels.Pages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Serilog;
using Windows.ApplicationModel;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;

namespace Eryph.App.Controls;

public partial class BrowserUIControl : IRecipient<PageStateChanged>,
    IBridgeOwner, IRecipient<ApplicationMessage>
{
    private readonly BrowserAppBridge _bridge;
    /// <summary>
    /// Serializes access to the view model's state, its commands and the bridge page info across
    /// GetPageState, SendCommand, PageInSync and SyncPage.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Stays null if ui.zip is missing or fails to open, and then every intercepted request gets a
    /// 404.
    /// </summary>
    private ZipArchive _componentArchive;
    private Uri _baseUri;
    private IConfiguration _configuration;
    /// <summary>
    /// Lets the Loaded handler do its setup once, since WPF can raise Loaded again when the control
    /// is re-added to the visual tree.
    /// </summary>
    private bool _firstLoad = true;
    private ISystemInfoService _systemInfoService;
    private WebViewEnvironmentProvider _environmentProvider;

    public BrowserUIControl()
    {
        _bridge = new BrowserAppBridge(this);
        InitializeComponent();
    }

    /// <summary>
    /// GetRequiredService throws if either service is not registered.
    /// </summary>
    public void InitializeDependencies(IServiceProvider serviceProvider)
    {
        _configuration = serviceProvider.GetRequiredService<IConfiguration>();
        _systemInfoService = serviceProvider.GetRequiredService<ISystemInfoService>();
    }

    private void BrowserPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (DesignMode.DesignModeEnabled)
            return;

        if (!_firstLoad)
            return;

        // Without an App instance, the fields keep whatever an earlier explicit
        // InitializeDependencies call set, if any.
        if (App.Instance?.Services != null)
            InitializeDependencies(App.Instance.Services);

        if (_configuration == null)
            throw new InvalidOperationException("Configuration not found");

        // Falls back to the local UI host when there is no uiSource setting; page paths are
        // resolved relative to this base.
        _baseUri = new Uri(_configuration["uiSource"] ?? "http://eryph-app.local.ui/");

        try
        {
            StreamResourceInfo componentArchiveResource =
                Application.GetResourceStream(new Uri("ui.zip", UriKind.Relative));
            if (componentArchiveResource is not null)
                _componentArchive =
                    new ZipArchive(componentArchiveResource.Stream,
                        ZipArchiveMode.Read);
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "Failed to load component archive.");
        }

        // Set only after setup, so a throw above leaves the next Loaded to try again.
        _firstLoad = false;
    }

    public CoreWebView2Environment WebViewEnvironment => _environmentProvider?.WebViewEnvironment;

    /// <summary>
    /// Because this is async void, failures are caught here, logged, and announced as
    /// WebViewInitFailed instead of reaching the caller.
    /// </summary>
    private async void InitAsync(WebView2 webView, string page)
    {
        try
        {
            _environmentProvider = Application.Current.FindResource("WebViewEnvironmentProvider") as WebViewEnvironmentProvider;
            // The provider's environment must be ready before the core is created with it.
            await _environmentProvider.EnsureReady();

            await webView.EnsureCoreWebView2Async(_environmentProvider.WebViewEnvironment);

            // Browser accelerator keys, default context menus, pinch and control zoom, autofill
            // and swipe navigation are all turned off for the hosted page.
            webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
            webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            webView.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
            
            webView.CoreWebView2.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;

            // Only requests to this fixed local host reach the handler below and are served from
            // the archive.
            webView.CoreWebView2.AddWebResourceRequestedFilter("http://eryph-app.local.ui/*",
                CoreWebView2WebResourceContext.All);
            webView.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
            webView.CoreWebView2.DOMContentLoaded += CoreWebView2_DOMContentLoaded;

            webView.Source = new Uri(_baseUri, new Uri(page, UriKind.Relative));
            webView.CoreWebView2.AddHostObjectToScript("bridge", _bridge);
            WeakReferenceMessenger.Default.Register<PageStateChanged>(this);
            WeakReferenceMessenger.Default.Register<ApplicationMessage>(this);
        }
        catch (Exception e)
        {
            Log.Logger.Fatal(e, "Failed to init page control.");
            WeakReferenceMessenger.Default.Send(new WebViewInitFailed());
        }
    }

    /// <summary>
    /// Each DOMContentLoaded sends the page info again, so it is current once the script runs.
    /// </summary>
    private void CoreWebView2_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
    {
        SyncPage();
    }

    private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Disposing the deferral at the end of the handler completes it after the response has
        // been set.
        using var deferral = e.GetDeferral();

        var uri = new Uri(e.Request.Uri);
        var path = uri.AbsolutePath.TrimStart('/');
        // Extensionless paths map to an index page, e.g. /vms becomes vms\index.html and the root
        // becomes index.html.
        if (Path.GetExtension(path) == "")
            path = Path.Combine(path, "index.html");

        // Path.Combine inserts a backslash on Windows, but zip entry names use forward slashes, so
        // vms\index.html becomes vms/index.html.
        path = path.Replace("\\", "/");

        var entry = _componentArchive?.GetEntry(path);
        if (entry != null)
        {
            using (var stream = entry.Open())
            {
                // The buffer is sized to the entry's uncompressed length, and the position is
                // reset so the response reads from the start.
                var ms = new MemoryStream(new byte[entry.Length]);
                stream.CopyTo(ms);
                ms.Position = 0;

                // The response stays null if no environment is available, hence the
                // null-conditional header calls.
                e.Response = WebViewEnvironment?.CreateWebResourceResponse(ms, 200, "Ok", null);
                e.Response?.Headers.AppendHeader("Content-Type", MimeTypes.FindForFile(path));
                // Lets the browser cache archive files for one year (31536000 seconds).
                e.Response?.Headers.AppendHeader("Cache-Control", "max-age=31536000");
            }
        }
        else
        {
            e.Response = WebViewEnvironment?.CreateWebResourceResponse(null, 404, "NotFound", null);
        }
    }

    public void Receive(PageStateChanged message)
    {
        // Marshals to the UI thread, because messages may be sent from any thread.
        Dispatcher.Invoke(() =>
        {
            if (ContentPresenter.Content is not WebView2 control)
                return;

            control.CoreWebView2?.PostWebMessageAsString("pageStateChanged");
        });
    }

    /// <summary>
    /// Returns null when the DataContext is not an IViewDataProvider, and the bridge turns that
    /// null into an empty StateTransfer.
    /// </summary>
    public object GetPageState()
    {
        return Dispatcher.Invoke(() =>
        {
            using var _ = _lock.EnterScope();

            if (DataContext is IViewDataProvider viewDataProvider)
                return viewDataProvider.GetViewData();
            return null;
        });
    }

    public async ValueTask<SystemInfo> GetSystemInfo()
    {
        if (_systemInfoService is null)
            throw new InvalidOperationException("SystemInfoService not found");

        // The cached system info request is cancelled after 5000 ms.
        using var cts = new CancellationTokenSource(5000);
        return await _systemInfoService.GetCachedSystemInfo(cts.Token);
    }

    public UserInfo GetUserInfo()
    {
        return UserInfo.CurrentUserInfo();
    }

    public void SendCommand(string command, string data)
    {
        Dispatcher.Invoke(() =>
        {
            using var _ = _lock.EnterScope();

            if (DataContext is IViewDataProvider viewDataProvider)
                viewDataProvider.HandleCommand(command, data);
        });
    }

    /// <summary>
    /// Runs when the script confirms it shows the current instance. At ApplicationIdle priority it
    /// waits until higher-priority dispatcher work is done, then posts pageStateChanged and sends
    /// CompletePageNavigation for the page path. Exceptions are logged, not rethrown.
    /// </summary>
    public void PageInSync()
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                if (DataContext is not IPageViewModel pageViewModel) return;

                if (ContentPresenter.Content is not WebView2 { } c)
                    return;

                using var _ = _lock.EnterScope();

                c.CoreWebView2?.PostWebMessageAsString("pageStateChanged");

                WeakReferenceMessenger.Default.Send(new CompletePageNavigation(pageViewModel.Path));
                
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        catch (Exception e)
        {
            Log.Logger.Error(e, "Failed to sync page.");
        }
    }

    /// <summary>
    /// Stores the view model's path and instance in the bridge and posts pageChanged. Does nothing
    /// if the DataContext is not a page view model or no WebView2 is present.
    /// </summary>
    public void SyncPage()
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                using var _ = _lock.EnterScope();

                if (DataContext is not IPageViewModel pageViewModel) return;

                if (ContentPresenter.Content is not WebView2 { } control) return;

                _bridge.SetPageInfo(pageViewModel.Path, pageViewModel.Instance);
                control.CoreWebView2?.PostWebMessageAsString("pageChanged");
            });
        }
        catch (Exception e)
        {
            Log.Logger.Error(e, "Failed to sync page.");
        }
    }

    private void BrowserPage_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only page view models get a browser; any other value leaves the current WebView2 in
        // place.
        if (e.NewValue is not IPageViewModel pageView)
            return;

        CreatePageBrowser(pageView);
    }


    /// <summary>
    /// InitAsync returns at its first pending await, so the new control is placed while its core is
    /// still being created. The SyncPage here updates the bridge page info at once, but its post is
    /// skipped while CoreWebView2 is null, and DOMContentLoaded repeats it later.
    /// </summary>
    private void CreatePageBrowser(IPageViewModel pageView)
    {
        var newControl = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.Transparent }; 
        InitAsync(newControl, pageView.Path);

        if (ContentPresenter.Content is WebView2 oldControl)
        {
            oldControl.Dispose();
            ContentPresenter.Content = null;
        }

        ContentPresenter.Content = newControl;
        SyncPage();
    }

    private void BrowserUIControl_OnGotFocus(object sender, RoutedEventArgs e)
    {
        // Focus is forwarded as a focus command with null data.
        if (DataContext is IViewDataProvider viewDataProvider)
            viewDataProvider.HandleCommand("focus", null);
    }

    private void BrowserUIControl_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Continues only when the control goes from visible to hidden; false to true, or true to
        // true, returns.
        if (!e.NewValue.Equals(false) || !e.OldValue.Equals(true)) return;

        if (ContentPresenter.Content is WebView2 { } control)
            control.CoreWebView2?.TrySuspendAsync();
    }

    /// <summary>
    /// Suspends on EnterBackground and resumes on EnterForeground; other message types are ignored.
    /// </summary>
    public void Receive(ApplicationMessage message)
    {
        switch (message.Type)
        {
            case ApplicationMessageType.EnterBackground:
                if (ContentPresenter.Content is WebView2 c)
                    c.CoreWebView2?.TrySuspendAsync();
                break;
            case ApplicationMessageType.EnterForeground:
                if (ContentPresenter.Content is WebView2 ctrl)
                    ctrl.CoreWebView2?.Resume();
                break;
        }
    }
}
