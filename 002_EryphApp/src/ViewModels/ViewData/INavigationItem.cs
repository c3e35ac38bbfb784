/*
 * Describes one shell navigation entry: tag, title, icon, the page type to show and the page view
 * model kept for it. NavigationItem fixes all of these from its constructor; only Visible,
 * starting true, can change.
 */
using Eryph.App.ViewModels.Pages;

namespace Eryph.App.ViewModels.ViewData;

public enum IconType
{
    Find,
    Compute,
    Api,
    Settings
}

public interface INavigationItem
{
    string Tag { get; }
    string? Title { get; }
    IconType Icon { get; }

    /// <summary>
    /// The page type shown for this item.
    /// </summary>
    Type ViewType { get; }

    IPageViewModel Instance { get; }
    bool Visible { get; }
}

public class NavigationItem(string tag, string title, IconType icon, Type viewType, IPageViewModel instance)
    : INavigationItem
{
    public string Tag => tag;
    public string? Title => title;
    public IconType Icon => icon;
    public Type ViewType => viewType;
    public IPageViewModel Instance => instance;
    public bool Visible { get; set; } = true;
}
