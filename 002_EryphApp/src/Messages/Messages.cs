using Eryph.App.ViewModels.ViewData;

namespace Eryph.App.Messages;

/// <summary>
/// Asks the shell to navigate to a path such as ["catlets", "edit"], with an optional state for the
/// last page.
/// </summary>
public record GotoPathMessage(string[] Path, object? State = null);

public record InstallationModeMessage(bool ActiveInstallation);

public record ApplicationError(string? Message)
{
    public Exception? Exception { get; init; }

    /// <summary>
    /// Path prefix the error belongs to; null shows it on every page.
    /// </summary>
    public string? Scope { get; init; }
}

public record NavigationItemVisibilityChanged(INavigationItem Item);

public record PageStateChanged;

public record WebViewInitFailed;

public record CompletePageNavigation(string Path);
