// Starts the Service Bus stand-in on loopback until it is stopped (Ctrl+C):
// dotnet run --project stubs/ServiceBus -- PORT ENTITY…   e.g. 5672 orders events/Subscriptions/audit
using var standIn = new ServiceBusStandIn.Namespace(int.Parse(args[0]), args[1..]);
Console.WriteLine($"Service Bus stand-in: {standIn.ConnectionString}");
Thread.Sleep(Timeout.Infinite);
