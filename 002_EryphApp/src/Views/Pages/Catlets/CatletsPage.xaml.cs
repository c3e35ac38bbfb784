/*
 * Code-behind for the catlets page. ShellView reads the declared type of its ViewModel property by
 * reflection to pick the DataContext it assigns.
 */
using System.Management.Automation;
using System.Windows;
using Eryph.App.ViewModels.Data;
using Eryph.App.ViewModels.Pages.Catlets;
using Wpf.Ui.Abstractions.Controls;


namespace Eryph.App.Views.Pages.Catlets;


public partial class CatletsPage : INavigableView<CatletsViewModel>
{
    public CatletsPage()
    {
        InitializeComponent();
    }

    public CatletsViewModel ViewModel => (CatletsViewModel)DataContext;



}
