/*
 * Code-behind for the catlet edit page. ViewModel casts the DataContext, and ShellView reads this
 * property's type by reflection to choose which view model to give the page.
 */
using Eryph.App.Properties;
using Eryph.App.ViewModels.Pages.Catlets;
using Serilog;
using Serilog.Events;
using SimpleInjector;
using Wpf.Ui.Abstractions.Controls;

namespace Eryph.App.Views.Pages.Catlets;

public partial class EditCatletPage : INavigableView<EditCatletViewModel>
{

    public EditCatletPage()
    {
        InitializeComponent();
    }

    public EditCatletViewModel ViewModel => (EditCatletViewModel)DataContext;

}
