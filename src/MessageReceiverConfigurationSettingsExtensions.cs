/*
 * Attaches caller-supplied MessageReceiverSettings to the pump settings of either a queue or a
 * subscription extension point. It returns the same extension point so that further configuration
 * calls can be chained.
 */
namespace MessageHandler.Runtime.AtomicProcessing
{
    public static class MessageReceiverConfigurationSettingsExtensions
    {
        public static QueueMessagePumpSettingsExtensionPoint MessageReceiverSettings(QueueMessagePumpSettingsExtensionPoint configuration, MessageReceiverSettings messageReceiverSettings)
        {
            // Overwrites any receiver settings stored earlier on these pump settings.
            configuration.PumpSettings.MessageReceiverSettings = messageReceiverSettings;
            return configuration;
        }

        public static SubscriptionMessagePumpSettingsExtensionPoint MessageReceiverSettings(SubscriptionMessagePumpSettingsExtensionPoint configuration, MessageReceiverSettings messageReceiverSettings)
        {
            configuration.PumpSettings.MessageReceiverSettings = messageReceiverSettings;
            return configuration;
        }
    }

}
