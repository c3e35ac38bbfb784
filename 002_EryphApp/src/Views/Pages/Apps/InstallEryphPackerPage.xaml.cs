/*
 * Navigable page whose ViewModel casts DataContext to InstallEryphPackerViewModel; a non-null
 * DataContext of another type throws InvalidCastException on access.
 */
using Wpf.Ui.Abstractions.Controls;

using Page = System.Windows.Controls.Page;

namespace Eryph.App.Views.Pages.Apps
{
    using ViewModels.Pages.Apps;

    public partial class InstallEryphPackerPage : Page, INavigableView<InstallEryphPackerViewModel>
    {

        public InstallEryphPackerPage()
        {
            this.InitializeComponent();
        }

        public InstallEryphPackerViewModel ViewModel => (InstallEryphPackerViewModel)base.DataContext;
    }
}
