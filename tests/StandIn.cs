using Azure.Messaging.ServiceBus;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Tests;

/// <summary>
/// The Service Bus stand-in on a free loopback port, with an entity for each test, and a client for
/// sending and for looking at what stays in an entity.
/// </summary>
public sealed class StandIn : IDisposable
{
    readonly ServiceBusStandIn.Namespace _namespace;

    public StandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _namespace = new(port, "received", "failing", "unhandled", "recovered", "audited", "abandoned", "stopped",
            "events/Subscriptions/audit", "events/Subscriptions/handler");
        Client = new ServiceBusClient(ConnectionString);
    }

    public string ConnectionString => _namespace.ConnectionString;

    public ServiceBusClient Client { get; }

    public async Task Send(string entity, string body, string? partitionKey = null) =>
        await Client.CreateSender(entity).SendMessageAsync(new ServiceBusMessage(body) { ApplicationProperties = { ["number"] = 7 }, PartitionKey = partitionKey });

    public async Task<ServiceBusReceivedMessage?> Remaining(string entity) =>
        await Client.CreateReceiver(entity).ReceiveMessageAsync(TimeSpan.FromSeconds(1));

    public void Dispose()
    {
        Client.DisposeAsync().AsTask().Wait();
        _namespace.Dispose();
    }
}
