/*
 * Chooses the Service Bus entity a message pump reads from: a queue, or a topic subscription that
 * is either named explicitly or named after the handler. Each method builds new pump settings
 * holding the entity name, transport type and connection string, and stores them on the generic
 * extension point. It then returns a typed extension point that wraps the same Settings and the
 * same new pump settings object, so later calls such as MessageReceiverSettings change the
 * settings already stored.
 */
using MessageHandler.Runtime.ConfigurationSettings;

namespace MessageHandler.Runtime.AtomicProcessing
{
    public static class ServiceBusMessagePumpSettingsExtensionPointExtensions
    {
        public static QueueMessagePumpSettingsExtensionPoint Queue(
            this MessagePumpSettingsExtensionPoint extensionPoint,
            string name,
            string connectionstring)
        {
            var queueSettings = new QueueMessagePumpSettings
            {
                EntityName = name, TransportType = "Queue", Connectionstring = connectionstring
            };
            // Replaces any pump settings chosen earlier, so the last Queue or Topic call wins.
            extensionPoint.PumpSettings = queueSettings;
            return new QueueMessagePumpSettingsExtensionPoint(extensionPoint.Settings, queueSettings);
        }

        public static SubscriptionMessagePumpSettingsExtensionPoint Topic(
            this MessagePumpSettingsExtensionPoint extensionPoint,
            string name,
            string connectionstring)
        {
            // The subscription name comes from the handler name in the configuration root, so the
            // subscription is named after the handler.
            var topicSettings = new SubscriptionMessagePumpSettings
            {
                EntityName = name,
                TransportType = "Topic",
                Connectionstring = connectionstring,
                SubscriptionName = extensionPoint.Configuration.ConfigurationRoot.GetHandlerName()
            };
            extensionPoint.PumpSettings = topicSettings;
            return new SubscriptionMessagePumpSettingsExtensionPoint(extensionPoint.Settings, topicSettings);
        }

        public static SubscriptionMessagePumpSettingsExtensionPoint Topic(
            this MessagePumpSettingsExtensionPoint extensionPoint,
            string name,
            string subscription,
            string connectionstring)
        {
            // Uses the caller's subscription name instead of deriving it from the handler name.
            var topicSettings = new SubscriptionMessagePumpSettings
            {
                EntityName = name,
                TransportType = "Topic",
                Connectionstring = connectionstring,
                SubscriptionName = subscription
            };
            extensionPoint.PumpSettings = topicSettings;
            return new SubscriptionMessagePumpSettingsExtensionPoint(extensionPoint.Settings, topicSettings);
        }
    }

}
