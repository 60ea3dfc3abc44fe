// Stand-in for the host runtime's configuration types, which the host's own packages hold and
// which are not to be had here: only the members that the library calls.
using MessageHandler.Runtime.AtomicProcessing;
using MessageHandler.Runtime.ConfigurationSettings;

namespace MessageHandler.Runtime.Configuration;

/// <summary>
/// The host's configuration root, named after the handler it configures.
/// </summary>
public class ConfigurationRoot
{
    public ConfigurationRoot(string handlerName) => HandlerName = handlerName;

    public string HandlerName { get; }
}

public static class Naming
{
    public static string GetHandlerName(ConfigurationRoot root) => root.HandlerName;
}

public class AtomicProcessingPipelineConfiguration
{
    public AtomicProcessingPipelineConfiguration(ConfigurationRoot configurationRoot) => ConfigurationRoot = configurationRoot;

    public ConfigurationRoot ConfigurationRoot { get; }
}

/// <summary>
/// Where the fluent calls choose the pump: the host reads PumpSettings back and calls Create.
/// </summary>
public class MessagePumpSettingsExtensionPoint : SettingsRoot
{
    public MessagePumpSettingsExtensionPoint(ISettings settings) : base(settings) { }

    public MessagePumpSettings PumpSettings { get; set; } = null!;
}

public class AtomicProcessingPipelineConfigurationExtensionPoint : MessagePumpSettingsExtensionPoint
{
    public AtomicProcessingPipelineConfigurationExtensionPoint(ISettings settings, AtomicProcessingPipelineConfiguration configuration)
        : base(settings) => Configuration = configuration;

    public AtomicProcessingPipelineConfiguration Configuration { get; }
}
