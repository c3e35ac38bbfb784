/*
 * A scroll viewer that skips its own key handling when the key press starts in a WebView2 or
 * WebView2CompositionControl, leaving those keys to the web content.
 */
using System.Windows.Input;
using Microsoft.Web.WebView2.Wpf;
using Wpf.Ui.Controls;

namespace Eryph.App.Controls;

public class WebViewScrollViewer : DynamicScrollViewer
{
    protected override void OnKeyDown(KeyEventArgs e)
    {
        var source = e.OriginalSource;
        var isWebViewControl = source is WebView2 || source is WebView2CompositionControl;
            
        if(!isWebViewControl)
            base.OnKeyDown(e);
    }
}
