/*
 * Code-behind for the dashboard page; ViewModel's declared type is what ShellView matches by
 * reflection when assigning its DataContext.
 */
using Eryph.App.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace Eryph.App.Views.Pages;

public partial class DashboardPage : INavigableView<DashboardViewModel>
{
    public DashboardPage()
    {
        InitializeComponent();
    }

    public DashboardViewModel ViewModel => (DashboardViewModel)DataContext;
}
