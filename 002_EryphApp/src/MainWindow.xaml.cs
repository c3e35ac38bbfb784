/*
 * Main window whose data context comes from a view-model accessor; it registers itself with the
 * weak messenger for InstallationModeMessage. While an installation is active, closing is
 * cancelled and an ApplicationError is sent instead.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Garrodex.MVVM;
using Eryph.App.Messages;
using Eryph.App.ViewModels;
using Wpf.Ui.Controls;


namespace Eryph.App;

/// <summary>
///     Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : FluentWindow, CommunityToolkit.Mvvm.Messaging.IRecipient<InstallationModeMessage>
{
    private bool _installationMode;

    public MainWindow(IViewModelAccessor<MainViewModel> viewModelAccessor)
    {
        InitializeComponent();

        
        DataContext = viewModelAccessor.Current;
        WeakReferenceMessenger.Default.Register(this);

    }

    private void MainWindow_OnClosing(object sender, CancelEventArgs e)
    {
        if (!_installationMode) return;

        WeakReferenceMessenger.Default.Send(
            new ApplicationError("Cannot close the eryph App during an installation."));
        e.Cancel = true;
    }

    public void Receive(InstallationModeMessage message)
    {
        // The flag is written through Dispatcher.Invoke because the message may arrive on another
        // thread, while the Closing handler reads it on the UI thread.
        Dispatcher.Invoke(() => _installationMode = message.ActiveInstallation);
    }
}
