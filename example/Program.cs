// Does the host's part, as the runtime would: chooses the pump through the fluent calls, creates
// it, wires the handlers and runs it until Ctrl+C.
// dotnet run --project example -- CONNECTIONSTRING queue NAME | topic NAME [SUBSCRIPTION]
using MessageHandler.Runtime.AtomicProcessing;
using MessageHandler.Runtime.Configuration;
using MessageHandler.Runtime.ConfigurationSettings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

// Reads the connection string, entity kind and name from the arguments and lets the fluent Queue
// or Topic call choose the pump settings. It then creates the pump with a console-logging service
// provider and registers handlers that print each message, error, audit and completion. Finally it
// starts the pump and stops it after Ctrl+C has cancelled the token. Fewer than three arguments
// throw IndexOutOfRangeException here.
var (connectionstring, kind, name) = (args[0], args[1], args[2]);
var settings = new Settings();
var pipeline = new AtomicProcessingPipelineConfigurationExtensionPoint(settings, new AtomicProcessingPipelineConfiguration(new ConfigurationRoot("example")));
var receiverSettings = new MessageReceiverSettings { MinimumServerWaitTime = TimeSpan.FromMilliseconds(100), MaximumServerWaitTime = TimeSpan.FromSeconds(5) };
// Any kind other than "queue" is taken as a topic; a fourth argument names the subscription,
// otherwise the Topic overload without one is used.
if (kind == "queue")
    pipeline.Queue(name, connectionstring).MessageReceiverSettings(receiverSettings);
else if (args.Length > 3)
    pipeline.Topic(name, args[3], connectionstring).MessageReceiverSettings(receiverSettings);
else
    pipeline.Topic(name, connectionstring).MessageReceiverSettings(receiverSettings);

var container = new ServiceCollection().AddLogging(logging => logging.AddConsole()).BuildServiceProvider();
// PumpSettings is read only after the Queue or Topic call above has chosen it.
var pump = pipeline.PumpSettings.Create(settings, container);
await pump.OnMessage(context =>
{
    Console.WriteLine($"Message {string.Join(", ", context.Headers.Select(h => $"{h.Key}={h.Value}"))}: {context.Body}");
    return Task.CompletedTask;
});
await pump.OnError(context =>
{
    Console.WriteLine($"Error on delivery {context.DeliveryCount}: {context.Exception.Message}");
    return Task.CompletedTask;
});
await pump.OnAudit(context =>
{
    Console.WriteLine($"Audited delivery {context.DeliveryCount}");
    return Task.CompletedTask;
});
await pump.OnCompletion(() =>
{
    Console.WriteLine("Completed");
    return Task.CompletedTask;
});

using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Setting Cancel keeps the process from ending on Ctrl+C, so the code after the delay still
    // gets to stop the pump.
    e.Cancel = true;
    cancellation.Cancel();
};
await pump.Start(cancellation.Token);
Console.WriteLine($"Receiving from {name}; Ctrl+C stops.");
// The delay ends only by cancellation; ContinueWith absorbs the resulting cancellation so that
// Stop still runs.
await Task.Delay(Timeout.Infinite, cancellation.Token).ContinueWith(_ => { });
await pump.Stop();
