/*
 * Creates one WebView2 environment and keeps it for every caller; call EnsureReady before reading
 * WebViewEnvironment, which stays null until then.
 */
using Microsoft.Web.WebView2.Core;

namespace Eryph.App.Controls;

/// <summary>
/// Shares one WebView2 environment between all browser controls.
/// </summary>
public class WebViewEnvironmentProvider
{
    private Task<CoreWebView2Environment>? _creation;

    public CoreWebView2Environment? WebViewEnvironment { get; private set; }

    public async Task EnsureReady()
    {
        // ??= makes concurrent and later calls await the same creation task.
        _creation ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eryph", "app", "webview"));
        WebViewEnvironment = await _creation;
    }
}
