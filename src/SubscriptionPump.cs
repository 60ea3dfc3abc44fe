/*
 * Pump whose receiver reads from a subscription of the topic named by EntityName.
 */
using Azure.Messaging.ServiceBus;
using Microsoft.Extensions.Logging;

namespace MessageHandler.Runtime.AtomicProcessing;

internal class SubscriptionPump : MessageReceiverPump
{
    public SubscriptionPump(ILogger<SubscriptionPump> logger)
        : base(logger)
    {
        ReceiverFactory = (MessagePumpSettings messagePumpSettings, ServiceBusClient serviceBusClient) =>
        {
            // The cast assumes the settings came from SubscriptionMessagePumpSettings.Create; any
            // other settings type throws here when Start runs.
            return serviceBusClient.CreateReceiver(messagePumpSettings.EntityName, ((SubscriptionMessagePumpSettings)messagePumpSettings).SubscriptionName);
        };
    }
}
