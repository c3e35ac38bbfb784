using System.Security.Principal;

namespace Eryph.App.Services;

public class UserInfo
{
    public string? Sid { get; init; }
    public string? Name { get; init; }

    public static UserInfo CurrentUserInfo()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new UserInfo { Sid = identity.User?.Value, Name = identity.Name };
    }
}

/// <summary>
/// The app package's family and version, or the assembly's name and file version when the app runs
/// unpackaged.
/// </summary>
public class PackageInfo
{
    public string PackageFamily { get; init; } = "";
    public string Version { get; init; } = "";
}
