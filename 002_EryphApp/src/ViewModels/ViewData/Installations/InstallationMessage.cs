namespace Eryph.App.ViewModels.ViewData.Installations;

public enum InstallationMessageType
{
    Info,
    Error
}

public class InstallationMessage
{
    public string Key { get; init; } = "";
    public string Message { get; init; } = "";
    public InstallationMessageType Type { get; init; }

    /// <summary>
    /// Fraction from 0 to 1; null when the message reports no progress.
    /// </summary>
    public double? Progress { get; init; }
}
