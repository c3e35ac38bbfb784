// Stand-in for the WPF-UI control library: the navigation abstractions the app implements.
namespace Wpf.Ui.Abstractions
{
    public interface INavigationViewPageProvider
    {
        object? GetPage(Type pageType);
    }
}

namespace Wpf.Ui.Abstractions.Controls
{
    public interface INavigableView<out T>
    {
        T ViewModel { get; }
    }
}
