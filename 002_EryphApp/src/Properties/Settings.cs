using System.Configuration;

namespace Eryph.App.Properties;

public sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    /// <summary>
    /// Base64 JSON of the StartupAppState an elevated restart continues with.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string AppState
    {
        get => (string)this[nameof(AppState)];
        set => this[nameof(AppState)] = value;
    }
}
