// Stand-in for the host runtime's atomic processing types, which the host's own packages hold and
// which are not to be had here: only the members that the library calls.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MessageHandler.Runtime.ConfigurationSettings;

namespace MessageHandler.Runtime.AtomicProcessing;

public interface IPumpMessages
{
    Task OnMessage(Func<MessageContext, Task> onMessage);
    Task OnAudit(Func<AuditingContext, Task> onAudit);
    Task OnError(Func<RecoveryContext, Task> onError);
    Task OnCompletion(Func<Task> onCompletion);
    Task Start(CancellationToken cancellation);
    Task Stop();
}

public abstract class MessagePumpSettings
{
    public string EntityName { get; set; } = null!;
    public string TransportType { get; set; } = null!;
    public string Connectionstring { get; set; } = null!;
    public bool AutoAbandon { get; set; }

    internal abstract IPumpMessages Create(ISettings settings, IServiceProvider container);
}

public class AtomicContext
{
    public Dictionary<string, object?> Items { get; } = new();
}

public class MessageContext
{
    public MessageContext(IDictionary<string, string?> headers, BinaryData body)
    {
        Headers = headers;
        Body = body;
    }

    public IDictionary<string, string?> Headers { get; }
    public BinaryData Body { get; }
    public object? Raw { get; set; }
    public AtomicContext AtomicContext { get; set; } = null!;
}

public class AuditingContext : MessageContext
{
    public AuditingContext(IDictionary<string, string?> headers, BinaryData body) : base(headers, body) { }

    public int DeliveryCount { get; set; }
}

public enum RecoveryResult
{
    Failed,
    Recovered
}

public class RecoveryContext : MessageContext
{
    public RecoveryContext(IDictionary<string, string?> headers, BinaryData body) : base(headers, body) { }

    public Exception Exception { get; set; } = null!;
    public int DeliveryCount { get; set; }
    public RecoveryResult Result { get; set; } = RecoveryResult.Failed;
}
