/*
 * Base for pages: the given path, a new GUID string per object as Instance, the header shown by
 * default, a change-notifying child view, and no child views unless overridden.
 */
using CommunityToolkit.Mvvm.Messaging;
using Garrodex.MVVM;

namespace Eryph.App.ViewModels.Pages;

public abstract class PageViewModelBase(IMessenger messenger, string path) : ViewModelBase(messenger), IPageViewModel
{
    private IPageViewModel? _currentChildView;

    public string Path => path;
    public string Instance { get; } = Guid.NewGuid().ToString();
    public virtual bool ShowHeader => true;

    public IPageViewModel? CurrentChildView
    {
        get => _currentChildView;
        set => SetProperty(ref _currentChildView, value);
    }

    public virtual IPageViewModel? GetChildView(string tag, object? state) => null;
}
