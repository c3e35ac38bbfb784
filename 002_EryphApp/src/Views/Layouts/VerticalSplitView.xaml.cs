/*
 * Code-behind for a vertical split layout user control; the constructor only loads its XAML
 * content.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using Wpf.Ui.Abstractions;
using Wpf.Ui.Abstractions.Controls;

namespace Eryph.App.Views.Layouts;

using UserControl = System.Windows.Controls.UserControl;

public partial class VerticalSplitView : UserControl
{
    public VerticalSplitView() 
    {
        InitializeComponent();
    }
}
