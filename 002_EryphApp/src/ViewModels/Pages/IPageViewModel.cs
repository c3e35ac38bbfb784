using Garrodex.MVVM;

namespace Eryph.App.ViewModels.Pages;

public interface IPageViewModel : IViewModel
{
    /// <summary>
    /// Navigation path of the page, e.g. "apps/install-zero"; browser pages load it as their URL.
    /// </summary>
    string Path { get; }

    /// <summary>
    /// A fresh id per view model, so a browser page can tell whether it shows this one.
    /// </summary>
    string Instance { get; }

    bool ShowHeader { get; }
    IPageViewModel? CurrentChildView { get; set; }
    IPageViewModel? GetChildView(string tag, object? state);
}

/// <summary>
/// Page data and commands for a browser page.
/// </summary>
public interface IViewDataProvider
{
    object? GetViewData();
    void HandleCommand(string command, string? data);
}
