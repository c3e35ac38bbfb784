/*
 * Shows the startup page inside this control and lets the user install the WebView2 runtime. On
 * load it puts a StartupPage bound to the StartupViewModel's StartupPage into PageContent, leaving
 * it empty for any other DataContext. The button runs the embedded installer and announces
 * completion through the messenger.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Dependencies;
using Eryph.App.Messages;
using Eryph.App.ViewModels;
using Serilog;

namespace Eryph.App.Views;

public partial class StartupView  : UserControl
{
    public StartupView()
    {
        InitializeComponent();
    }

    private void StartupView_OnLoaded(object sender, RoutedEventArgs e)
    {
        if(DataContext is not StartupViewModel viewModel)
            return;

        PageContent.Content = new Pages.StartupPage
        {
            DataContext = viewModel.StartupPage,
        };
    }

    /// <summary>
    /// Completion is sent only after the installer task finishes; on any failure the error is
    /// logged and the download page is opened through the shell instead, and a failure to start a
    /// browser is ignored.
    /// </summary>
    private async void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await DependencyInstaller.StartWebView2Installer();
            WeakReferenceMessenger.Default.Send(new ApplicationMessage
            {
                Type = ApplicationMessageType.DependencyInstallCompleted
            });
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "Failed to start embedded Webview2 Installer");
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = @"https://developer.microsoft.com/en-us/microsoft-edge/webview2",
                    UseShellExecute = true
                });
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

    }
}
