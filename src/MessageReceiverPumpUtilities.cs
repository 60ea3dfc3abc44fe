/*
 * Small helpers used by the pump: a cancellation test for exceptions, and message settlement that
 * either joins a given transaction or runs outside any ambient transaction.
 */
using Azure.Messaging.ServiceBus;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;

namespace MessageHandler.Runtime.AtomicProcessing
{
    internal static class ExceptionExtensions
    {
        /// <summary>
        /// True only when the exception is a cancellation and this token was cancelled. A
        /// cancellation raised while the token is still active counts as an ordinary error.
        /// </summary>
        public static bool IsCancellation(this Exception ex, CancellationToken cancellationToken)
            => ex is OperationCanceledException && cancellationToken.IsCancellationRequested;

        public static bool Not(this bool value) => !value;
    }

    internal static class MessageReceiverExtensions
    {
        public async static Task SafeCompleteMessageAsync(this ServiceBusReceiver messageReceiver, ServiceBusReceivedMessage message, Transaction? transaction = null, CancellationToken cancellationToken = default)
        {
            // With a transaction, the completion enlists in it, and Complete here only votes; the
            // actual commit happens when the transaction's owner commits.
            using var scope = transaction.ToScope();
            await messageReceiver.CompleteMessageAsync(message, cancellationToken).ConfigureAwait(false);
            scope.Complete();
        }

        public async static Task SafeAbandonMessageAsync(this ServiceBusReceiver messageReceiver, ServiceBusReceivedMessage message, Transaction? transaction = null, CancellationToken cancellationToken = default)
        {
            // The transaction argument is not used: the ambient transaction is suppressed, so the
            // abandon is sent immediately, independent of any rollback.
            using var scope = new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled);
            await messageReceiver.AbandonMessageAsync(message, default, cancellationToken).ConfigureAwait(false);
            scope.Complete();
        }
    }

    internal static class TransactionExtensions
    {
        /// <summary>
        /// Async flow is enabled because the scope spans an await; without it the ambient
        /// transaction would not follow the continuation.
        /// </summary>
        public static TransactionScope ToScope(this Transaction? transaction)
        {
            if (transaction is not null)
                return new(transaction, TransactionScopeAsyncFlowOption.Enabled);

            return new(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled);
        }
    }
}
