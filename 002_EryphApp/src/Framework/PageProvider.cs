using System.Windows;
using SimpleInjector;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Abstractions.Controls;

namespace Eryph.App.Framework;

/// <summary>
/// Creates pages from the container. Given a view model type, it creates the page that is
/// INavigableView of that type.
/// </summary>
internal class PageProvider(Container container) : INavigationViewPageProvider
{
    public object? GetPage(Type pageType)
    {
        if (typeof(FrameworkElement).IsAssignableFrom(pageType))
            return container.GetInstance(pageType);

        var viewType = typeof(INavigableView<>).MakeGenericType(pageType);
        var page = typeof(PageProvider).Assembly.GetTypes()
            .FirstOrDefault(t => !t.IsAbstract && viewType.IsAssignableFrom(t));
        return page is null ? null : container.GetInstance(page);
    }
}
