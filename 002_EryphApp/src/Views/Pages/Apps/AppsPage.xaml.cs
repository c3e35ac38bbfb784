/*
 * Navigable page whose ViewModel casts DataContext to AppsViewModel; a non-null DataContext of
 * another type throws on access.
 */
using Eryph.App.ViewModels.Pages.Apps;

using Wpf.Ui.Abstractions.Controls;

using Page = System.Windows.Controls.Page;

namespace Eryph.App.Views.Pages.Apps;

public partial class AppsPage : Page, INavigableView<AppsViewModel>
{

    public AppsPage()
    {
        this.InitializeComponent();
    }

    public AppsViewModel ViewModel => (AppsViewModel)DataContext;
}
