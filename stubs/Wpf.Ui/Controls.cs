// Stand-in for the WPF-UI control library: the plain controls the app uses, with the default look
// of Themes/Generic.xaml.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public enum SymbolRegular
{
    Search24,
    DesktopPulse24,
    MeshNetwork24,
    Settings24,
    ErrorCircle24
}

public enum ControlAppearance
{
    Secondary
}

public class FluentWindow : Window;

public class MessageBox : Window;

public class DynamicScrollViewer : ScrollViewer;

public class BreadcrumbBar : ItemsControl;

public class ImageIcon : Image;

public class SymbolIcon : TextBlock
{
    public SymbolIcon(SymbolRegular symbol)
    {
        Symbol = symbol;
        // This stub shows the enum name as text, unlike WPF-UI, which draws the symbol's glyph
        // from its icon font.
        Text = symbol.ToString();
    }

    public SymbolRegular Symbol { get; }
}

public class TitleBar : Control
{
    static TitleBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(typeof(TitleBar)));
    }
}

public class SnackbarPresenter : ContentControl
{
    static SnackbarPresenter()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SnackbarPresenter),
            new FrameworkPropertyMetadata(typeof(SnackbarPresenter)));
    }
}
