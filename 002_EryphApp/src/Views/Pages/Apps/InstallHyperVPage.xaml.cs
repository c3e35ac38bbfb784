/*
 * Navigable page whose ViewModel casts DataContext to InstallHyperVViewModel; a non-null
 * DataContext of another type throws InvalidCastException on access.
 */
using Eryph.App.ViewModels.Pages.Apps;
using Wpf.Ui.Abstractions.Controls;

using Page = System.Windows.Controls.Page;

namespace Eryph.App.Views.Pages.Apps
{
    public partial class InstallHyperVPage : Page, INavigableView<InstallHyperVViewModel>
    {

        public InstallHyperVPage()
        {
            this.InitializeComponent();
        }

        public InstallHyperVViewModel ViewModel => (InstallHyperVViewModel)this.DataContext;
    }
}
