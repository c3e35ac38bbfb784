/*
 * Application-wide commands, each identified by an ApplicationMessageType, with an optional
 * untyped payload whose meaning depends on the type.
 */
namespace Eryph.App.Messages;

public enum ApplicationMessageType
{
    Shutdown,
    OpenApp,
    Elevate,
    ExitForError,
    MinimizeLog,
    MaximizeLog,
    EnterBackground,
    EnterForeground,
    DependencyInstallCompleted
}

public class ApplicationMessage
{
    public ApplicationMessageType Type { get; init; }

    public object? Payload { get; init; }
}
