/*
 * Navigable page whose ViewModel casts DataContext to InstallEryphZeroViewModel; a non-null
 * DataContext of another type throws InvalidCastException on access.
 */
using Eryph.App.ViewModels.Pages.Apps;
using Wpf.Ui.Abstractions.Controls;

using Page = System.Windows.Controls.Page;

namespace Eryph.App.Views.Pages.Apps
{
    public partial class InstallEryphZeroPage : Page, INavigableView<InstallEryphZeroViewModel>
    {

        public InstallEryphZeroPage()
        {
            this.InitializeComponent();
        }

        public InstallEryphZeroViewModel ViewModel => (InstallEryphZeroViewModel)this.DataContext;
    }
}
