// Stand-in for the WPF-UI control library: shows a message in the snackbar presenter for a time.
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

public interface ISnackbarService
{
    void SetSnackbarPresenter(SnackbarPresenter contentPresenter);

    void Show(string title, string message, ControlAppearance appearance, object? icon, TimeSpan timeout);
}

public class SnackbarService : ISnackbarService
{
    private SnackbarPresenter? _presenter;

    public void SetSnackbarPresenter(SnackbarPresenter contentPresenter) => _presenter = contentPresenter;

    /// <summary>
    /// Appearance and icon are ignored in this stub, unlike WPF-UI, which styles the snackbar with
    /// them.
    /// </summary>
    public async void Show(string title, string message, ControlAppearance appearance, object? icon, TimeSpan timeout)
    {
        if (_presenter is null)
            return;

        var content = new TextBlock { Text = $"{title}\n{message}" };
        _presenter.Content = content;
        await Task.Delay(timeout);
        if (_presenter.Content == content)
            _presenter.Content = null;
    }
}
