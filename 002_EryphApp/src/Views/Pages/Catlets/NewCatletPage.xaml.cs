/*
 * Navigable page whose ViewModel casts DataContext to NewCatletViewModel; a non-null DataContext
 * of another type throws on access.
 */
using Wpf.Ui.Abstractions.Controls;

using Page = System.Windows.Controls.Page;

namespace Eryph.App.Views.Pages.Catlets;

using ViewModels.Pages.Catlets;

public partial class NewCatletPage : Page, INavigableView<NewCatletViewModel>
{

    public NewCatletPage()
    {
        this.InitializeComponent();
    }

    public NewCatletViewModel ViewModel => (NewCatletViewModel)DataContext;
}
