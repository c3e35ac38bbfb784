/*
 * Navigable page whose ViewModel casts DataContext to InstallPowershellViewModel; a non-null
 * DataContext of another type throws InvalidCastException on access.
 */
using Eryph.App.ViewModels.Pages.Apps;
using Wpf.Ui.Abstractions.Controls;

using Page = System.Windows.Controls.Page;

namespace Eryph.App.Views.Pages.Apps
{
    public partial class InstallPowershellPage : Page, INavigableView<InstallPowershellViewModel>
    {

        public InstallPowershellPage()
        {
            this.InitializeComponent();
        }

        public InstallPowershellViewModel ViewModel => (InstallPowershellViewModel)this.DataContext;
    }
}
