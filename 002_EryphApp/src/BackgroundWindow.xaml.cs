using System.Windows;
using System.Windows.Controls;

namespace Eryph.App;

/// <summary>
/// Interaction logic for BackgroundWindow.xaml
/// </summary>
public partial class BackgroundWindow : Window
{
    /// <summary>
    /// Empty window used as MainWindow in background mode.
    /// </summary>
    public BackgroundWindow()
    {
        InitializeComponent();
    }
}
