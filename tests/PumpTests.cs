using Azure.Messaging.ServiceBus;
using MessageHandler.Runtime.AtomicProcessing;
using MessageHandler.Runtime.Configuration;
using MessageHandler.Runtime.ConfigurationSettings;
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Xunit;

namespace Tests;

/// <summary>
/// xUnit shares one StandIn across all tests of the class, so each test uses an entity no other
/// test sends to; a leftover message would otherwise reach another test's pump.
/// </summary>
public class PumpTests(StandIn standIn) : IClassFixture<StandIn>
{
    /// <summary>
    /// Bounds both the wait for completions and Stop, so a pump that hangs fails the test with a
    /// TimeoutException instead of blocking it.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    static AtomicProcessingPipelineConfigurationExtensionPoint Pipeline() =>
        new(new Settings(), new AtomicProcessingPipelineConfiguration(new ConfigurationRoot("handler")));

    /// <summary>
    /// Does the host's part: creates the pump from the settings the fluent calls chose, wires the
    /// handlers, starts it, waits until <paramref name="completions"/> messages are done, cancels the
    /// start token and awaits Stop, and returns the pump's client.
    /// </summary>
    static async Task<ServiceBusClient> Run(MessagePumpSettingsExtensionPoint pipeline, int completions, Func<MessageContext, Task> onMessage,
        Func<RecoveryContext, Task>? onError = null, Func<AuditingContext, Task>? onAudit = null)
    {
        var pump = pipeline.PumpSettings.Create(pipeline.Settings, new ServiceContainer());
        var done = new TaskCompletionSource();
        var count = 0;
        ServiceBusClient? client = null;
        await pump.OnMessage(context =>
        {
            // The pump's ServiceBusClient is taken from the "client" item of a delivered message's
            // atomic context, so that a test can look at it after Stop.
            client = (ServiceBusClient)context.AtomicContext.Items["client"]!;
            return onMessage(context);
        });
        if (onError is not null)
            await pump.OnError(onError);
        if (onAudit is not null)
            await pump.OnAudit(onAudit);
        await pump.OnCompletion(() =>
        {
            // Only the call that reaches exactly the target count sets the result, so later
            // completions, such as a further redelivery, never call SetResult a second time.
            if (Interlocked.Increment(ref count) == completions)
                done.SetResult();
            return Task.CompletedTask;
        });

        using var cancellation = new CancellationTokenSource();
        await pump.Start(cancellation.Token);
        await done.Task.WaitAsync(Timeout);
        // The start token is cancelled before Stop is awaited, the order in which the stop test
        // expects Stop to return.
        cancellation.Cancel();
        await pump.Stop().WaitAsync(Timeout);
        return client!;
    }

    /// <summary>
    /// Raw holds the received ServiceBusReceivedMessage, whose DeliveryCount is 1 on the first
    /// delivery.
    /// </summary>
    static int DeliveryCount(MessageContext context) => ((ServiceBusReceivedMessage)context.Raw!).DeliveryCount;

    [Fact]
    public async Task QueuePumpHandsEachMessageToTheHandlerAndCompletesItInTheTransaction()
    {
        await standIn.Send("received", "first", "p1");
        await standIn.Send("received", "second", "p1");
        var seen = new ConcurrentQueue<MessageContext>();
        var pipeline = Pipeline();
        pipeline.Queue("received", standIn.ConnectionString);

        await Run(pipeline, 2, context =>
        {
            seen.Enqueue(context);
            return Task.CompletedTask;
        });

        // Order() sorts the bodies so the check does not depend on the order of delivery: "first"
        // comes before "second".
        Assert.Equal(["first", "second"], seen.Select(c => c.Body.ToString()).Order());
        var items = seen.First().AtomicContext.Items;
        // The int application property 7 set by StandIn.Send arrives as the string header "7".
        Assert.Equal("7", seen.First().Headers["number"]);
        Assert.IsType<ServiceBusClient>(items["client"]);
        Assert.IsType<CommittableTransaction>(items["transaction"]);
        Assert.Equal("p1", items["partitionKey"]);
        Assert.True(items.ContainsKey("transactionPartitionKey"));
        // Remaining waits one second for a message; null means both messages were completed.
        Assert.Null(await standIn.Remaining("received"));
    }

    [Fact]
    public async Task TopicPumpReceivesOnTheGivenSubscriptionOrOnTheOneNamedAfterTheHandler()
    {
        await standIn.Send("events", "event");
        var given = Pipeline();
        given.Topic("events", "audit", standIn.ConnectionString);
        var named = Pipeline();
        named.Topic("events", standIn.ConnectionString);

        // The single send reached both subscriptions, so each pipeline receives its own copy of
        // "event".
        foreach (var pipeline in new[] { given, named })
        {
            var bodies = new ConcurrentQueue<string>();
            await Run(pipeline, 1, context => Task.Run(() => bodies.Enqueue(context.Body.ToString())));
            Assert.Equal(["event"], bodies);
        }
    }

    [Theory]
    [InlineData("failing", true)]
    [InlineData("unhandled", false)]
    public async Task FailedMessageIsAbandonedAndComesAgain(string queue, bool wireOnError)
    {
        await standIn.Send(queue, "poison");
        var exception = new InvalidOperationException("handler failed");
        var deliveries = new ConcurrentQueue<int>();
        var errors = new ConcurrentQueue<(Exception, int)>();
        var pipeline = Pipeline();
        pipeline.Queue(queue, standIn.ConnectionString);

        await Run(pipeline, 2, context =>
        {
            deliveries.Enqueue(DeliveryCount(context));
            throw exception;
        }, wireOnError ? context => Task.Run(() => errors.Enqueue((context.Exception, context.DeliveryCount))) : null);

        // Take(2), because a third delivery can arrive between the second completion and Stop.
        Assert.Equal([1, 2], deliveries.Take(2));
        // Without an error handler the message is still redelivered, but nothing records the
        // failure.
        Assert.Equal(wireOnError ? [(exception, 1), (exception, 2)] : [], errors.Take(2));
    }

    [Fact]
    public async Task FailedMessageThatTheRecoveryHandlerDealtWithIsCompleted()
    {
        await standIn.Send("recovered", "poison");
        var pipeline = Pipeline();
        pipeline.Queue("recovered", standIn.ConnectionString);

        // Setting Result to Recovered makes the failed message count as dealt with, so it is
        // completed and the queue is empty afterwards.
        await Run(pipeline, 1, _ => throw new InvalidOperationException(), context => Task.Run(() => context.Result = RecoveryResult.Recovered));

        Assert.Null(await standIn.Remaining("recovered"));
    }

    [Fact]
    public async Task AuditRunsAfterTheHandlerWithTheDeliveryCount()
    {
        await standIn.Send("audited", "audited");
        var events = new ConcurrentQueue<string>();
        var pipeline = Pipeline();
        pipeline.Queue("audited", standIn.ConnectionString);

        await Run(pipeline, 1, _ => Task.Run(() => events.Enqueue("handled")), onAudit: context => Task.Run(() => events.Enqueue($"audited {context.DeliveryCount}")));

        Assert.Equal(["handled", "audited 1"], events);
    }

    [Fact]
    public async Task AutoAbandonAbandonsAMessageHandledWithoutError()
    {
        await standIn.Send("abandoned", "again");
        var deliveries = new ConcurrentQueue<int>();
        var pipeline = Pipeline();
        pipeline.Queue("abandoned", standIn.ConnectionString);
        // The flag is set on the settings that the Queue call chose, so even a successful message
        // comes back, with delivery count 2.
        pipeline.PumpSettings.AutoAbandon = true;

        await Run(pipeline, 2, context => Task.Run(() => deliveries.Enqueue(DeliveryCount(context))));

        Assert.Equal([1, 2], deliveries.Take(2));
    }

    [Fact]
    public async Task StopReturnsOnceTheStartTokenIsCancelledAndClosesTheClient()
    {
        await standIn.Send("stopped", "last");
        var pipeline = Pipeline();
        pipeline.Queue("stopped", standIn.ConnectionString);

        var client = await Run(pipeline, 1, _ => Task.CompletedTask);

        // Run has already awaited Stop, so the pump's client must be closed by the time Run
        // returns.
        Assert.True(client.IsClosed);
    }
}
