/*
 * Code-behind for the startup page, exposing DataContext cast to StartupPageViewModel; StartupView
 * sets that DataContext when it creates the page.
 */
using Eryph.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace Eryph.App.Views.Pages;

public partial class StartupPage : INavigableView<StartupPageViewModel>
{
    public StartupPage()
    {
        InitializeComponent();
    }

    public StartupPageViewModel ViewModel => (StartupPageViewModel)DataContext;
}
