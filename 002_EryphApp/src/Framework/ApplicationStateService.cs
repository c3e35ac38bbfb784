using Windows.ApplicationModel.Activation;

namespace Eryph.App.Framework;

public class ApplicationStateService
{
    /// <summary>
    /// True for the background instance started with --background.
    /// </summary>
    public bool BackgroundMode { get; init; }

    /// <summary>
    /// Whether a background instance answers on the pipe.
    /// </summary>
    public bool BackgroundTaskRunning { get; set; }

    public ActivationKind ActivationKind { get; init; } = ActivationKind.Launch;

    public bool EryphUpdateActivation { get; set; }

    /// <summary>
    /// The state an elevated restart continues with.
    /// </summary>
    public StartupAppState? StartupState { get; set; }
}

public class StartupAppState
{
    public string? Path { get; set; }
}
