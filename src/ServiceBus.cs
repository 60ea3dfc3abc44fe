/*
 * Fluent entry points that pick a queue or a topic subscription as the message source. Each one
 * stores new pump settings on the extension point, replacing earlier settings, and returns a
 * narrower extension point for further configuration.
 */
using MessageHandler.Runtime.Configuration;

namespace MessageHandler.Runtime.AtomicProcessing;

public static class ServiceBus
{
    public static QueueMessagePumpSettingsExtensionPoint Queue(this MessagePumpSettingsExtensionPoint extensionPoint, string name, string connectionstring)
    {
        var settings = new QueueMessagePumpSettings
        {
            EntityName = name,
            TransportType = "Queue",
            Connectionstring = connectionstring
        };
        extensionPoint.PumpSettings = settings;

        return new QueueMessagePumpSettingsExtensionPoint(extensionPoint.Settings, settings);
    }


    public static SubscriptionMessagePumpSettingsExtensionPoint Topic(this MessagePumpSettingsExtensionPoint extensionPoint, string name, string connectionstring)
    {
        // The cast throws InvalidCastException unless the extension point is an
        // AtomicProcessingPipelineConfigurationExtensionPoint. The subscription name is taken from
        // Naming.GetHandlerName for the configuration root.
        AtomicProcessingPipelineConfiguration configuration = ((AtomicProcessingPipelineConfigurationExtensionPoint)extensionPoint).Configuration;
        return extensionPoint.Topic(name, Naming.GetHandlerName(configuration.ConfigurationRoot), connectionstring);
    }

    public static SubscriptionMessagePumpSettingsExtensionPoint Topic(this MessagePumpSettingsExtensionPoint extensionPoint, string name, string subscription, string connectionstring)
    {
        var settings = new SubscriptionMessagePumpSettings
        {
            EntityName = name,
            TransportType = "Topic",
            Connectionstring = connectionstring,
            SubscriptionName = subscription
        };
        // The Settings of the extension point are passed on to the returned extension point, so
        // later chained calls keep configuring the same settings.
        extensionPoint.PumpSettings = settings;

        return new SubscriptionMessagePumpSettingsExtensionPoint(extensionPoint.Settings, settings);
    }
}
