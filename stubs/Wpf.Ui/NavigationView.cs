// Stand-in for the WPF-UI control library: a navigation view that shows its menu items, its header
// and the current page, navigating through the page provider with a back stack.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Wpf.Ui.Abstractions;

namespace Wpf.Ui.Controls;

public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);

public class NavigatingCancelEventArgs : EventArgs
{
    public object? Page { get; init; }
    public bool Cancel { get; set; }
}

public class NavigatedEventArgs : EventArgs
{
    public object? Page { get; init; }
}

public class NavigationViewItem : ButtonBase
{
    static NavigationViewItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationViewItem),
            new FrameworkPropertyMetadata(typeof(NavigationViewItem)));
    }

    public NavigationViewItem(string content, SymbolRegular icon, Type targetPageType)
    {
        Content = content;
        Icon = new SymbolIcon(icon);
        TargetPageType = targetPageType;
    }

    public Type TargetPageType { get; }
    public string? TargetPageTag { get; set; }
    public object? Icon { get; set; }

    protected override void OnClick()
    {
        base.OnClick();
        DependencyObject? parent = this;
        while (parent is not null and not NavigationView)
            parent = VisualTreeHelper.GetParent(parent);

        (parent as NavigationView)?.Navigate(TargetPageType);
    }
}

public class NavigationView : Control
{
    public static readonly DependencyProperty MenuItemsSourceProperty = DependencyProperty.Register(
        nameof(MenuItemsSource), typeof(IEnumerable), typeof(NavigationView));

    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
        nameof(Header), typeof(object), typeof(NavigationView));

    public static readonly DependencyProperty HeaderVisibilityProperty = DependencyProperty.Register(
        nameof(HeaderVisibility), typeof(Visibility), typeof(NavigationView), new PropertyMetadata(Visibility.Visible));

    public static readonly DependencyProperty OpenPaneLengthProperty = DependencyProperty.Register(
        nameof(OpenPaneLength), typeof(double), typeof(NavigationView), new PropertyMetadata(320d));

    public static readonly DependencyProperty IsPaneOpenProperty = DependencyProperty.Register(
        nameof(IsPaneOpen), typeof(bool), typeof(NavigationView),
        new PropertyMetadata(true, (d, e) => ((NavigationView)d).OnPaneToggled((bool)e.NewValue)));

    public static readonly DependencyProperty CurrentPageProperty = DependencyProperty.Register(
        nameof(CurrentPage), typeof(object), typeof(NavigationView));

    private readonly Stack<object> _backStack = new();
    private INavigationViewPageProvider? _pageProvider;

    static NavigationView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView),
            new FrameworkPropertyMetadata(typeof(NavigationView)));
    }

    public event TypedEventHandler<NavigationView, RoutedEventArgs>? PaneOpened;
    public event TypedEventHandler<NavigationView, RoutedEventArgs>? PaneClosed;
    public event TypedEventHandler<NavigationView, RoutedEventArgs>? SelectionChanged;
    public event TypedEventHandler<NavigationView, NavigatingCancelEventArgs>? Navigating;
    public event TypedEventHandler<NavigationView, NavigatedEventArgs>? Navigated;

    public IEnumerable? MenuItemsSource
    {
        get => (IEnumerable?)GetValue(MenuItemsSourceProperty);
        set => SetValue(MenuItemsSourceProperty, value);
    }

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public Visibility HeaderVisibility
    {
        get => (Visibility)GetValue(HeaderVisibilityProperty);
        set => SetValue(HeaderVisibilityProperty, value);
    }

    public double OpenPaneLength
    {
        get => (double)GetValue(OpenPaneLengthProperty);
        set => SetValue(OpenPaneLengthProperty, value);
    }

    public bool IsPaneOpen
    {
        get => (bool)GetValue(IsPaneOpenProperty);
        set => SetValue(IsPaneOpenProperty, value);
    }

    public object? CurrentPage
    {
        get => GetValue(CurrentPageProperty);
        private set => SetValue(CurrentPageProperty, value);
    }

    public NavigationViewItem? SelectedItem { get; private set; }

    public void SetPageProviderService(INavigationViewPageProvider pageProvider) => _pageProvider = pageProvider;

    public bool Navigate(Type pageType, object? dataContext = null)
    {
        var page = _pageProvider?.GetPage(pageType);
        if (page is null)
            return false;

        if (dataContext is not null && page is FrameworkElement element)
            element.DataContext = dataContext;

        var previous = CurrentPage;
        if (!Show(page))
            return false;

        if (previous is not null)
            _backStack.Push(previous);
        return true;
    }

    /// <summary>
    /// Here it only calls Navigate, unlike WPF-UI, where it also records the page as a child in the
    /// navigation hierarchy used by the breadcrumb.
    /// </summary>
    public bool NavigateWithHierarchy(Type pageType, object? dataContext = null) => Navigate(pageType, dataContext);

    public bool GoBack()
    {
        if (_backStack.Count == 0)
            return false;

        var page = _backStack.Pop();
        if (Show(page))
            return true;

        _backStack.Push(page);
        return false;
    }

    private bool Show(object page)
    {
        var navigating = new NavigatingCancelEventArgs { Page = page };
        Navigating?.Invoke(this, navigating);
        if (navigating.Cancel)
            return false;

        CurrentPage = page;

        var item = MenuItemsSource?.OfType<NavigationViewItem>()
            .FirstOrDefault(x => x.TargetPageType == page.GetType());
        if (item is not null && item != SelectedItem)
        {
            SelectedItem = item;
            SelectionChanged?.Invoke(this, new RoutedEventArgs());
        }

        Navigated?.Invoke(this, new NavigatedEventArgs { Page = page });
        return true;
    }

    private void OnPaneToggled(bool isOpen)
    {
        if (isOpen)
            PaneOpened?.Invoke(this, new RoutedEventArgs());
        else
            PaneClosed?.Invoke(this, new RoutedEventArgs());
    }
}
