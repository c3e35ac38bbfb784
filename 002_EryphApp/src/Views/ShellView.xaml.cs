/*
 * Hosts the navigation shell, mirroring the ShellViewModel's navigation items into a
 * NavigationView and keeping the view model's slash-separated CurrentPath in step with the shown
 * page in both directions. A CurrentPath change drives NavigateToPath, which opens the top-level
 * page for the first segment and child views for the rest. NavigationView events in turn give each
 * page its DataContext, record the CurrentPageView and write the page's Path back. The shared
 * _navigatingToPath flag stops these two directions from triggering each other. It also sizes the
 * pane with the window, shows scoped errors in a snackbar, and takes messenger messages only while
 * loaded.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Messaging;
using Garrodex.MVVM;
using Eryph.App.Messages;
using Eryph.App.ViewModels;
using Eryph.App.ViewModels.Pages;
using Eryph.App.ViewModels.ViewData;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using Page = System.Windows.Controls.Page;

namespace Eryph.App.Views;

public partial class ShellView : IHasDependencies, IRecipient<ApplicationError>, IRecipient<NavigationItemVisibilityChanged>
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(Uri), typeof(ShellView), new PropertyMetadata(default(Uri)));

    /// <summary>
    /// Backs NavigationItems, which OnDataContextChanged replaces with a fresh collection for each
    /// new ShellViewModel.
    /// </summary>
    public static readonly DependencyProperty NavigationItemsProperty = DependencyProperty.Register(
        nameof(NavigationItems), typeof(ObservableCollection<NavigationViewItem>), typeof(ShellView), new PropertyMetadata(default(ObservableCollection<NavigationViewItem>)));

    /// <summary>
    /// Set once the user closes the pane by hand; while true OnSizeChanged leaves the pane alone,
    /// and a manual reopen clears it.
    /// </summary>
    private bool _isUserClosedPane;

    /// <summary>
    /// True only around the code-driven IsPaneOpen change in OnSizeChanged, so the pane events can
    /// tell it apart from a user click.
    /// </summary>
    private bool _isPaneOpenedOrClosedFromCode;
    /// <summary>
    /// Stays null in design mode because the constructor returns before resolving it.
    /// </summary>
    private readonly ISnackbarService _snackbarService;

    public ShellView()
    {
        InitializeComponent();

        // Returns before the service lookups below, which throw when the App services are absent.
        if(DesignerProperties.GetIsInDesignMode(this))
            return;

        // Throws InvalidOperationException if the App instance, its services or the page provider
        // is missing.
        NavigationView.SetPageProviderService(App.Instance?.Services?.GetService<INavigationViewPageProvider>() ??
                                              throw new InvalidOperationException("Navigation view page provider not found"));

        _snackbarService = App.Instance.Services.GetService<ISnackbarService>() ?? throw new InvalidOperationException("Snackbar service not found");

        // Messages shown through the snackbar service appear in this view's SnackbarPresenter.
        _snackbarService.SetSnackbarPresenter(SnackbarPresenter);
    }

    public void InitializeDependencies(IServiceProvider serviceProvider)
    {
    }

    public Uri Source
    {
        get => (Uri)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // if user clicked on open/close button, then do not adapt the
        // content of the pane anymore.
        if (_isUserClosedPane)
            return;

        // Marks the change as code-driven so the PaneOpened/PaneClosed handlers do not record it
        // as a user toggle.
        _isPaneOpenedOrClosedFromCode = true;
        // Opens the pane when the new width exceeds 1200 and closes it otherwise, e.g. 1300 opens
        // and 1000 closes; an OpenPaneLength of 0 leaves it as is.
        if (NavigationView.OpenPaneLength > 0) 
            NavigationView.SetCurrentValue(NavigationView.IsPaneOpenProperty, e.NewSize.Width > 1200);
        _isPaneOpenedOrClosedFromCode = false;
    }

    private void NavigationView_OnPaneOpened(NavigationView sender, RoutedEventArgs args)
    {
        // user opened the pane, do not adapt content
        if (_isPaneOpenedOrClosedFromCode) return;
        // A manual reopen hands pane sizing back to OnSizeChanged.
        _isUserClosedPane = false;
    }

    private void NavigationView_OnPaneClosed(NavigationView sender, RoutedEventArgs args)
    {
        // user closed the pane, do not adapt content
        if (_isPaneOpenedOrClosedFromCode) return;

        // From now on window resizing no longer reopens the pane.
        _isUserClosedPane = true;
    }

    private void OnNavigationSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not Wpf.Ui.Controls.NavigationView)
            return;

        if(DataContext is not ShellViewModel viewModel)
            return;
        
        // Only items with a target page type select a view; header visibility is updated either
        // way from the current page view's ShowHeader, with a null page view counting as hidden.
        if (NavigationView.SelectedItem?.TargetPageType != null)
        {
            Log.Logger.Verbose("Navigation selection changed - navigating to {tag}", NavigationView.SelectedItem.TargetPageTag);
            viewModel.SelectCurrentView(NavigationView.SelectedItem.TargetPageTag);
        }

        NavigationView.SetCurrentValue(NavigationView.HeaderVisibilityProperty, viewModel.CurrentPageView?.ShowHeader == true
            ? Visibility.Visible : Visibility.Collapsed );

    }

    public ObservableCollection<NavigationViewItem> NavigationItems
    {
        get => (ObservableCollection<NavigationViewItem>)GetValue(NavigationItemsProperty);
        set => SetValue(NavigationItemsProperty, value);
    }
    /// <summary>
    /// Converts a view-model navigation item into a NavigationViewItem; an IconType outside the
    /// four mapped values throws ArgumentOutOfRangeException, and a null title becomes an empty
    /// string.
    /// </summary>
    private static NavigationViewItem MapItem(INavigationItem item)
    {
        var normalIcon = item.Icon switch
        {
            IconType.Find => SymbolRegular.Search24,
            IconType.Compute => SymbolRegular.DesktopPulse24,
            IconType.Api => SymbolRegular.MeshNetwork24,
            IconType.Settings => SymbolRegular.Settings24,
            _ => throw new ArgumentOutOfRangeException()
        };

        var result = new NavigationViewItem(item.Title ?? "", normalIcon, item.ViewType)
        {
            Visibility = item.Visible ? Visibility.Visible : Visibility.Collapsed,
            TargetPageTag = item.Tag,
        };

        // Api items swap the symbol icon for a 16x16 bitmap from the app's pack resources.
        if (item.Icon == IconType.Api)
        {
            result.Icon = new ImageIcon
            {
                SnapsToDevicePixels = true,
                Height = 16,
                Width = 16,
                Source = new BitmapImage(new Uri("pack://application:,,,/Assets/catlet_icon_64_white.png"))
            };
        }
        return result;
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the old to the new ShellViewModel and rebuilds
    /// NavigationItems from it; if the new DataContext is not a ShellViewModel, the old handler is
    /// removed but the previous items stay.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ShellViewModel oldViewModel)
        {
            oldViewModel.PropertyChanged -= ViewModelOnPropertyChanged;
        }

        if (DataContext is not ShellViewModel viewModel)
            return;

        NavigationItems = new ObservableCollection<NavigationViewItem>();

        foreach (var item in viewModel.NavigationItems)
        {
            NavigationItems.Add(MapItem(item));
        }

        viewModel.PropertyChanged += ViewModelOnPropertyChanged;
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs evt)
    {
        if (DataContext is not ShellViewModel viewModel) return;
        // Ignores CurrentPath changes raised while this view is itself navigating or writing the
        // path back, which would otherwise start a second navigation.
        if (_navigatingToPath) return;

        if (evt.PropertyName == nameof(ShellViewModel.CurrentPath))
        {
            Log.Logger.Verbose("CurrentPath changed - navigating to {path}", viewModel.CurrentPath);
            NavigateToPath(viewModel, viewModel.CurrentPath, viewModel.PathState);
        }
    }

    /// <summary>
    /// Walks the path segment by segment. The first segment names a top-level item found by tag;
    /// each later one asks the current page view for a child view, passing the same state to every
    /// level. For "a/b" it navigates to item a's view and clears its child, then sets the child
    /// returned for "b" and navigates to it with hierarchy.
    /// </summary>
    private void NavigateToPath(ShellViewModel vm,  string path, object? state)
    {
        var navigateElements = true;

        // Reentrant calls, such as from handlers fired by the Navigate calls below, return at
        // once; the finally block clears the flag even on an early return or exception.
        if (_navigatingToPath)
                return;
        _navigatingToPath = true;
        try
        {


            // An empty or blank path falls back to the home item.
            if (string.IsNullOrWhiteSpace(path))
                path = "home";

            var currentPageView = vm.CurrentPageView;
            foreach (var tag in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {

                if (navigateElements)
                {
                    var item = vm.FindItemByTag(tag);

                    Log.Logger.Verbose("Navigating to {tag}", item.Tag);
                    NavigationView.Navigate(item.ViewType, item.Instance);
                    currentPageView = vm.CurrentPageView;
                    // Clearing the child view makes a top-level navigation start without any
                    // previously open child.
                    if (currentPageView !=null)
                        currentPageView.CurrentChildView = null;
                    
                    navigateElements = false;
                }
                else
                {

                    var childView = currentPageView?.GetChildView(tag, state);
                    if (currentPageView != null)
                        currentPageView.CurrentChildView = childView;

                    currentPageView = childView;
                    // A segment with no matching child ends the walk and later segments are
                    // ignored.
                    if (currentPageView == null)
                        return;

                    Log.Logger.Verbose("Navigating to subitem {tag}", currentPageView.Path);
                    NavigationView.NavigateWithHierarchy(currentPageView.GetType(), currentPageView);
                }
            }
        }
        finally
        {
            _navigatingToPath = false;
        }
     
    }
    
    /// <summary>
    /// Dispatcher.Invoke runs the handling synchronously on the UI thread, whichever thread sent
    /// the message, so the snackbar and DataContext are only touched there.
    /// </summary>
    public void Receive(ApplicationError message)
    {
        try
        {

            Dispatcher.Invoke(() =>
            {
                // Cancelled tasks are not treated as errors and show nothing.
                if (message.Exception is TaskCanceledException)
                {
                    Log.Logger.Debug("Task was canceled, ignoring error message");
                    return;
                }

                // An explicit message wins over the exception's message; both may be null.
                var errorMessage = message.Message ?? message.Exception?.Message;

                //check path
                if (!string.IsNullOrWhiteSpace(message.Scope))
                {
                    if (DataContext is not ShellViewModel shellViewModel)
                        return;

                    // A scoped error shows only while the current path starts with its scope, e.g.
                    // scope "a" shows on "a/b" but not on "home"; without a ShellViewModel it is
                    // dropped.
                    if (shellViewModel.CurrentPath == null || !shellViewModel.CurrentPath.StartsWith(message.Scope))
                    {
                        Log.Logger.Debug("Ignoring error message for scope {scope} in current path {currentPath}",
                            message.Scope, shellViewModel.CurrentPath);
                        return;
                    }
                }

                _snackbarService?.Show(
                    "Oops, that didn't work",
                   $"A Error has occurred: {errorMessage}",
                    ControlAppearance.Secondary,
                    new SymbolIcon(SymbolRegular.ErrorCircle24),
                    TimeSpan.FromSeconds(10)
                );
            });
        }
        catch (Exception e)
        {
            // Failures while handling an error are only logged, so Receive does not throw back to
            // the sender.
            Log.Logger.Error(e, "Failed to handle application error.");
        }
    }

    /// <summary>
    /// Runs before a page is shown and gives it its view model. A page whose ViewModel property
    /// type matches a top-level item gets that item's instance; any other page gets the innermost
    /// open child view if the types match. Pages without a ViewModel property keep their
    /// DataContext.
    /// </summary>
    private void NavigationView_OnNavigating(NavigationView sender, NavigatingCancelEventArgs args)
    {
        if(DataContext is not ShellViewModel viewModel) return;
        if(args.Page is not Page page) return;

        // While installing, only navigation driven by NavigateToPath goes through; user-initiated
        // navigation is cancelled.
        if (!_navigatingToPath && viewModel.InstallationMode)
        {
            args.Cancel = true;
            return;
        }
           
        var pageType = args.Page.GetType();
        // Find the ViewModel property
        var viewModelProperty = pageType.GetProperty("ViewModel");
        if (viewModelProperty == null) return;
        
        Log.Logger.Verbose("Synchronizing ViewModel for page type {pageType}", pageType);

        var viewModelType = viewModelProperty.PropertyType;
        
        var item = viewModel.FindItemByType(viewModelType);

        if (item != null)
        {
            Log.Logger.Verbose("Assigning navitem instance {instance}", item.Instance.Instance);
            page.DataContext = item.Instance;
            if (!_navigatingToPath)
            {
                // if current path is something like "home" we still navigate back
                // because we need to reset the child view.
                // in the future, this may need some improvement
                var hasState = viewModel.CurrentPath?.Split('/').Length > 1;
                var firstPath = viewModel.CurrentPath?.Split('/').FirstOrDefault();

                // When the user picks the top-level item that is the first segment of a deeper
                // path, e.g. "a" while at "a/b", the forward navigation is cancelled and GoBack is
                // used instead; _isBackNavigating stops this check from firing again for
                // navigation raised by GoBack.
                if (_isBackNavigating || !hasState || item.Instance.Path != firstPath)
                    return;

                args.Cancel = true;
                _isBackNavigating = true;
                NavigationView.GoBack();
                _isBackNavigating = false;
                return;
            }

        }
        else
        {
            var navViewModel = viewModel.CurrentPageView;
            var i = 0;
            //navigate down all child levels
            while (navViewModel?.CurrentChildView != null)
            {
                navViewModel = navViewModel.CurrentChildView;
                i++;
                if (i <= 10) continue;
                Log.Logger.Error("Deep loop detected in navigation view model assignment, breaking after 10 iterations");
            }

            Log.Logger.Verbose("Assigning current view {currentView} to page", navViewModel?.Instance);

            if (navViewModel == null) return;
            
            // Only an exact runtime type match is assigned; any other child type leaves the page's
            // DataContext unchanged.
            if (navViewModel.GetType() == viewModelType)
            {
                page.DataContext = navViewModel;
            }
        }
    }

    /// <summary>
    /// True while NavigateToPath runs or OnNavigated writes CurrentPath back; both directions check
    /// it so navigation does not feed back into itself.
    /// </summary>
    private bool _navigatingToPath;
    /// <summary>
    /// True only during the GoBack call in NavigationView_OnNavigating.
    /// </summary>
    private bool _isBackNavigating;

    public void Receive(NavigationItemVisibilityChanged message)
    {
        // Matches by page type, so the first NavigationViewItem whose target type equals the
        // item's ViewType is updated; unmatched messages are ignored.
        var navItem = NavigationItems.FirstOrDefault(x => x.TargetPageType == message.Item.ViewType);
        if (navItem != null)
            navItem.Visibility = message.Item.Visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Records the shown page's view model as CurrentPageView. For navigation not started by
    /// NavigateToPath, it writes the page's Path back to CurrentPath with the flag set, so
    /// ViewModelOnPropertyChanged does not navigate again. Pages whose DataContext is not an
    /// IPageViewModel are ignored.
    /// </summary>
    private void NavigationView_OnNavigated(NavigationView sender, NavigatedEventArgs args)
    {
        if (args.Page is not Page page || page.DataContext is not IPageViewModel newCurrentPageView)
            return;

        if (DataContext is not ShellViewModel viewModel) 
            return;

        viewModel.CurrentPageView = newCurrentPageView;

        if (_navigatingToPath) return;

        _navigatingToPath = true;
        viewModel.CurrentPath = newCurrentPageView.Path;
        _navigatingToPath = false;
    }

    /// <summary>
    /// Drops messenger registrations and the view model subscription, so an unloaded shell no
    /// longer reacts to errors, visibility changes or path changes.
    /// </summary>
    private void ShellView_OnUnloaded(object sender, RoutedEventArgs e)
    {
        WeakReferenceMessenger.Default.Unregister<ApplicationError>(this);
        WeakReferenceMessenger.Default.Unregister<NavigationItemVisibilityChanged>(this);

        if (DataContext is ShellViewModel viewModel)
        {
            viewModel.PropertyChanged -= ViewModelOnPropertyChanged;
        }
    }

    /// <summary>
    /// Registers for both message types and navigates to the view model's current path, so the
    /// first shown page matches it.
    /// </summary>
    private void ShellView_OnLoaded(object sender, RoutedEventArgs e)
    {
        WeakReferenceMessenger.Default.Register<ApplicationError>(this);
        WeakReferenceMessenger.Default.Register<NavigationItemVisibilityChanged>(this);

        if (DataContext is ShellViewModel viewModel)
        {
            NavigateToPath(viewModel, viewModel.CurrentPath, viewModel.PathState);
        }
    }
}
