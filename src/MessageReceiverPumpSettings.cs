/*
 * Adds receiver-specific settings to the pump settings. The base class supplies defaults for
 * polling with a 100 ms minimum and a 1 minute maximum server wait time, and the extension methods
 * let queue or subscription configuration swap those settings out in a fluent chain.
 */
using MessageHandler.Runtime.ConfigurationSettings;
using System;

namespace MessageHandler.Runtime.AtomicProcessing;

public abstract class MessageReceiverPumpSettings : MessagePumpSettings
{
    protected MessageReceiverPumpSettings()
    {
        MessageReceiverSettings = new MessageReceiverSettings
        {
            BatchSize = Environment.ProcessorCount * 10,
            NumberOfReceivers = 1,
            MinimumServerWaitTime = TimeSpan.FromMilliseconds(100),
            MaximumServerWaitTime = TimeSpan.FromMinutes(1)
        };
    }

    public MessageReceiverSettings MessageReceiverSettings { get; set; }
}

public static class MessageReceivers
{
    public static QueueMessagePumpSettingsExtensionPoint MessageReceiverSettings(this QueueMessagePumpSettingsExtensionPoint configuration, MessageReceiverSettings messageReceiverSettings)
    {
        // Replaces the whole object, so the constructor defaults no longer apply, and any property
        // left unset holds zero.
        configuration.PumpSettings.MessageReceiverSettings = messageReceiverSettings;
        return configuration;
    }

    public static SubscriptionMessagePumpSettingsExtensionPoint MessageReceiverSettings(this SubscriptionMessagePumpSettingsExtensionPoint configuration, MessageReceiverSettings messageReceiverSettings)
    {
        configuration.PumpSettings.MessageReceiverSettings = messageReceiverSettings;
        return configuration;
    }
}

public class MessageReceiverSettings
{
    internal int NumberOfReceivers { get; set; }
    internal int BatchSize { get; set; }

    /// <summary>
    /// The pump starts each backoff from this wait and doubles it on empty receives; a zero value
    /// stays zero when doubled.
    /// </summary>
    public TimeSpan MinimumServerWaitTime { get; set; }

    public TimeSpan MaximumServerWaitTime { get; set; }
}
