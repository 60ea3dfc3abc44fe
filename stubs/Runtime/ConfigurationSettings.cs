// Stand-in for the host runtime's settings types, which the host's own packages hold and which
// are not to be had here: only the members that the library calls.
namespace MessageHandler.Runtime.ConfigurationSettings;

public interface ISettings
{
}

/// <summary>
/// The plain settings that the host hands in.
/// </summary>
public class Settings : ISettings
{
}

public abstract class SettingsRoot
{
    protected SettingsRoot(ISettings settings) => Settings = settings;

    public ISettings Settings { get; }
}
