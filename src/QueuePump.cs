/*
 * Pump whose receiver reads directly from the queue named by the settings' EntityName.
 */
using Azure.Messaging.ServiceBus;
using Microsoft.Extensions.Logging;

namespace MessageHandler.Runtime.AtomicProcessing;

internal class QueuePump : MessageReceiverPump
{
    public QueuePump(ILogger<QueuePump> logger)
        : base(logger)
    {
        ReceiverFactory = (MessagePumpSettings messagePumpSettings, ServiceBusClient serviceBusClient) =>
        {
            return serviceBusClient.CreateReceiver(messagePumpSettings.EntityName);
        };
    }
}
