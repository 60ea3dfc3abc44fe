/*
 * Pulls messages one at a time from an Azure Service Bus entity, with up to a fixed number of
 * receives in flight at once, and runs a registered handler for each message inside a serializable
 * transaction. The registration methods must run before Start: OnMessage in particular must be
 * called after PumpSettings is assigned, because it reads the receiver settings. Start builds the
 * client and receiver and launches a loop that takes a semaphore slot per receive. Each receive
 * either backs off on an empty result or hands the message to handling, auditing and error
 * recovery, then completes or abandons it. Stop waits for the loop and disposes the semaphore,
 * receiver and client.
 */
using Azure.Messaging.ServiceBus;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;

namespace MessageHandler.Runtime.AtomicProcessing;

internal abstract class MessageReceiverPump : IPumpMessages
{
    readonly ILogger _logger;
    MessageReceiverPumpSettings? _pumpSettings;
    TimeSpan _serverWaitTime;

    /// <summary>
    /// The default throws, so a derived pump has to assign a factory in its constructor; Start
    /// calls it once to create the single receiver shared by all receives.
    /// </summary>
    protected Func<MessagePumpSettings, ServiceBusClient, ServiceBusReceiver> ReceiverFactory { get; init; } = (_, _) =>
    {
        throw new Exception("Receiver factory was not assigned a value.");
    };

    public MessagePumpSettings PumpSettings { get; set; } = null!;

    protected MessageReceiverPump(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Caps how many receives run at once, and is never below two: one processor gives 2, eight
    /// processors give 8.
    /// </summary>
    int _maxConcurrency = Math.Max(Environment.ProcessorCount, 2);

    ServiceBusClient? _serviceBusClient;
    ServiceBusReceiver? _receiver;
    SemaphoreSlim? _semaphore;
    Task? _receiving;

    Func<MessageContext, Task> _onMessage = null!;
    Func<AuditingContext, Task>? _onAudit;
    Func<RecoveryContext, Task>? _onError;
    Func<Task> _onCompletion = () => Task.CompletedTask;

    public Task OnMessage(Func<MessageContext, Task> onMessage)
    {
        _onMessage = onMessage;
        // The cast throws if PumpSettings is not a MessageReceiverPumpSettings, and Start relies
        // on _pumpSettings being set here.
        _pumpSettings = (MessageReceiverPumpSettings)PumpSettings;
        // The wait starts at the minimum and is then moved up or down by Receive on every attempt,
        // shared across all concurrent receives.
        _serverWaitTime = _pumpSettings.MessageReceiverSettings.MinimumServerWaitTime;

        return Task.CompletedTask;
    }

    public Task OnAudit(Func<AuditingContext, Task> onAudit)
    {
        _onAudit = onAudit;
        return Task.CompletedTask;
    }

    public Task OnError(Func<RecoveryContext, Task> onError)
    {
        _onError = onError;
        return Task.CompletedTask;
    }

    public Task OnCompletion(Func<Task> onCompletion)
    {
        _onCompletion = onCompletion;
        return Task.CompletedTask;
    }

    public Task Start(CancellationToken cancellation)
    {
        // Cross-entity transactions are enabled so that completing a message can join the
        // CommittableTransaction created per message.
        var clientOptions = new ServiceBusClientOptions
        {
            EnableCrossEntityTransactions = true
        };

        _serviceBusClient = new(_pumpSettings!.Connectionstring, clientOptions);
        _receiver = ReceiverFactory(PumpSettings, _serviceBusClient);
        _semaphore = new(_maxConcurrency, _maxConcurrency);

        // The loop is not awaited, so Start returns at once; Stop awaits the stored task.
        _receiving = StartReceiving(cancellation);

        return Task.CompletedTask;
    }

    async Task StartReceiving(CancellationToken cancellation)
    {
        while (cancellation.IsCancellationRequested is false)
        {
            try
            {
                // Blocks while the maximum number of receives is outstanding; cancelling the token
                // ends the loop here.
                await _semaphore!.WaitAsync(cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _logger?.LogDebug("Operation canceled while stopping message pump.");
                break;
            }

            // Fire-and-forget: each Receiving call frees its slot in its finally block, which lets
            // the loop start the next receive.
            _ = Receiving(cancellation);
        }
    }

    async Task Receiving(CancellationToken cancellation)
    {
        try
        {
            await Receive(cancellation).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception.IsCancellation(cancellation))
        {
            _logger?.LogDebug("Operation canceled while stopping message pump.");
        }
        catch (Exception exception)
        {
            _logger?.LogError(exception, "Error receiving messages.");
        }
        finally
        {
            try
            {
                // Stop disposes the semaphore after the loop ends, while receives already started
                // may still be finishing, so a release on a disposed semaphore is ignored.
                _semaphore?.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    async Task Receive(CancellationToken cancellation)
    {
        ServiceBusReceivedMessage? message = null;

        try
        {
            // Transient Service Bus errors and a disposed receiver are swallowed and treated like
            // an empty receive. Cancellation while the token is cancelled propagates to Receiving.
            message = await _receiver!.ReceiveMessageAsync(_serverWaitTime, cancellation).ConfigureAwait(false);
        }
        catch (ServiceBusException exception) when (exception.IsTransient)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception exception) when (exception.IsCancellation(cancellation).Not())
        {
            _logger?.LogError(exception, "Failed to receive a message.");
        }

        // With the defaults of 100 ms and 1 minute, successive empty receives wait 200, 400, 800
        // ms and so on up to 51.2 s; the next doubling gives 102.4 s, which is clamped to 60 s.
        if (message is null)
        {
            // No message received, double the wait time up to the maximum
            TimeSpan newWaitTime = _serverWaitTime * 2;
            if (newWaitTime < _pumpSettings!.MessageReceiverSettings.MaximumServerWaitTime)
            {
                _serverWaitTime = newWaitTime;
            }
            else
            {
                _serverWaitTime = _pumpSettings.MessageReceiverSettings.MaximumServerWaitTime;
            }

            return;
        }

        // Any received message drops the wait back to the minimum, so busy periods poll quickly.
        _serverWaitTime = _pumpSettings!.MessageReceiverSettings.MinimumServerWaitTime;

        try
        {
            await ProcessMessage(message, cancellation).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception.IsCancellation(cancellation))
        {
            _logger?.LogDebug("Message processing canceled.");
        }
    }

    async Task ProcessMessage(ServiceBusReceivedMessage message, CancellationToken cancellation)
    {
        // Serializable isolation with the maximum timeout, so a slow handler does not make the
        // transaction time out under the default limit.
        var transactionOptions = new TransactionOptions { IsolationLevel = IsolationLevel.Serializable, Timeout = TransactionManager.MaximumTimeout };
        using var transaction = new CommittableTransaction(transactionOptions);

        // Header values become strings through ToString; null values stay null.
        var headers = new Dictionary<string, string?>(message.ApplicationProperties.Count);
        foreach (KeyValuePair<string, object?> header in message.ApplicationProperties)
        {
            headers[header.Key] = header.Value?.ToString();
        }

        // Handlers can reach the client, the partition keys and the transaction through these
        // items, for example to send further messages inside the same transaction.
        var context = new AtomicContext();
        context.Items["client"] = _serviceBusClient!;
        context.Items["partitionKey"] = message.PartitionKey;
        context.Items["transactionPartitionKey"] = message.TransactionPartitionKey;
        context.Items["transaction"] = transaction;

        var messageContext = new MessageContext(headers, message.Body) { Raw = message, AtomicContext = context };
        var abandon = false;

        try
        {
            // If the handler or the audit callback throws, the error path below runs. If _onError
            // itself throws, the exception leaves this method before settlement and is logged by
            // Receiving.
            await _onMessage(messageContext).ConfigureAwait(false);

            if (_onAudit is not null)
            {
                var auditingContext = new AuditingContext(headers, message.Body) { DeliveryCount = message.DeliveryCount, Raw = message, AtomicContext = context };
                await _onAudit(auditingContext).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            _logger?.LogError(exception, "Exception occured while processing message.");

            if (_onError is not null)
            {
                var errorContext = new RecoveryContext(headers, message.Body) { Exception = exception, DeliveryCount = message.DeliveryCount, Raw = message, AtomicContext = context };
                await _onError(errorContext).ConfigureAwait(false);
                // The message is abandoned only when recovery reports Failed; any other result
                // lets it be completed.
                abandon = errorContext.Result == RecoveryResult.Failed;
            }
            else
            {
                // Without an error handler, any failure abandons the message.
                abandon = true;
            }
        }

        // AutoAbandon abandons even successfully handled messages.
        if (abandon || PumpSettings.AutoAbandon)
        {
            // The abandon runs with the ambient transaction suppressed, so it takes effect even
            // though the transaction is rolled back afterwards, discarding anything the handlers
            // enlisted.
            await _receiver!.SafeAbandonMessageAsync(message, transaction, cancellation).ConfigureAwait(false);
            transaction.Rollback();
        }
        else
        {
            // Completion is enlisted in the transaction and only takes effect when Commit
            // succeeds, together with the handlers' transactional work.
            await _receiver!.SafeCompleteMessageAsync(message, transaction, cancellation).ConfigureAwait(false);
            transaction.Commit();
        }

        await _onCompletion().ConfigureAwait(false);
    }

    public async Task Stop()
    {
        // Requires Start to have run. It waits only for the loop, not for receives already in
        // flight, which is why Receiving tolerates a disposed semaphore.
        await _receiving!.ConfigureAwait(false);
        _semaphore?.Dispose();
        await _receiver!.DisposeAsync().ConfigureAwait(false);
        await _serviceBusClient!.DisposeAsync().ConfigureAwait(false);
    }
}
