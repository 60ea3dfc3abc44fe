// Stand-in for an Azure Service Bus namespace, which can't be reached from here: an AMQP 1.0
// listener on loopback that the unchanged Azure.Messaging.ServiceBus client talks to through a
// connection string with UseDevelopmentEmulator=true. It keeps the queues and topic subscriptions
// named when it starts, delivers in peek-lock with lock token and delivery count, completes,
// abandons and releases, and applies completions made in a transaction when it is committed.
// Any put-token is accepted: no sign-in service is rebuilt.
using Amqp;
using Amqp.Framing;
using Amqp.Handler;
using Amqp.Listener;
using Amqp.Sasl;
using Amqp.Transactions;
using Amqp.Types;

namespace ServiceBusStandIn;

public sealed class Namespace : IDisposable
{
    static readonly Symbol LockToken = new("x-opt-lock-token");

    readonly ContainerHost _host;
    readonly object _gate = new();
    // Queues and subscriptions by path, e.g. "orders" or "events/Subscriptions/audit".
    readonly Dictionary<string, Entity> _entities;
    readonly Dictionary<Guid, (Entity Entity, Stored Message)> _locked = new();
    readonly Dictionary<int, List<(Guid LockToken, Outcome Outcome)>> _transactions = new();
    /// <summary>
    /// One counter numbers the messages of all entities, so sequence numbers within one entity skip
    /// values, unlike Service Bus, which numbers each entity's messages on its own.
    /// </summary>
    long _sequence;
    int _lastTransaction;

    public Namespace(int port, params string[] entities)
    {
        _entities = entities.ToDictionary(e => e.Trim('/'), _ => new Entity());
        ConnectionString = $"Endpoint=sb://localhost:{port};SharedAccessKeyName=any;SharedAccessKey=any;UseDevelopmentEmulator=true";
        _host = new ContainerHost(new Address($"amqp://localhost:{port}"));
        _host.Listeners[0].SASL.EnableMechanism("MSSBCBS", SaslProfile.Anonymous);
        _host.Listeners[0].HandlerFactory = _ => new LockTokenTags();
        _host.AddressResolver = (_, attach) => attach.Target is Coordinator ? "$coordinator" : null;
        _host.RegisterRequestProcessor("$cbs", new TokenProcessor());
        _host.RegisterLinkProcessor(new LinkProcessor(this));
        _host.Open();
    }

    public string ConnectionString { get; }

    public void Dispose() => _host.Close();

    void Attach(AttachContext context)
    {
        context.Attach.MaxMessageSize = 1024 * 1024;
        if (context.Attach.Target is Coordinator)
        {
            context.Complete(new CoordinatorEndpoint(this), 100);
            return;
        }

        var address = (context.Attach.Role ? ((Source)context.Attach.Source).Address : ((Target)context.Attach.Target).Address).Trim('/');
        if (context.Attach.Role && _entities.TryGetValue(address, out var source))
        {
            context.Complete(new ReceiverEndpoint(this, source, context.Link), 0);
            return;
        }

        // A topic hands each message to all of its subscriptions.
        var targets = _entities.Where(e => e.Key == address || e.Key.StartsWith(address + "/Subscriptions/")).Select(e => e.Value).ToList();
        // Management links, whose address is an entity path followed by $management, find no
        // entity and are refused, so lock renewal and peeking fail here, unlike Service Bus.
        if (context.Attach.Role || targets.Count == 0)
            context.Complete(new Error(ErrorCode.NotFound) { Description = $"No entity {address}." });
        else
            context.Complete(new SenderEndpoint(this, targets), 100);
    }

    void Enqueue(Message message, List<Entity> targets)
    {
        lock (_gate)
        {
            foreach (var entity in targets)
            {
                entity.Messages.Add(new Stored(message, ++_sequence, DateTime.UtcNow));
                Deliver(entity);
            }
        }
    }

    // Locks the next available messages for the receivers that have credit and sends them.
    void Deliver(Entity entity)
    {
        foreach (var receiver in entity.Receivers.Where(r => r.Credit > 0))
        {
            foreach (var stored in entity.Messages.Where(m => m.LockedBy is null).Take(receiver.Credit).ToList())
            {
                var lockToken = Guid.NewGuid();
                stored.LockedBy = receiver;
                _locked[lockToken] = (entity, stored);
                receiver.Credit--;
                // The sender's annotations (e.g. the partition key) stay, with the broker's added.
                var annotations = new MessageAnnotations();
                foreach (var (key, value) in stored.Message.MessageAnnotations?.Map ?? new Map())
                    annotations[key] = value;
                annotations[LockToken] = lockToken;
                annotations[new Symbol("x-opt-sequence-number")] = stored.SequenceNumber;
                annotations[new Symbol("x-opt-enqueued-time")] = stored.EnqueuedTime;
                // The locked-until time is only announced: no lock ever expires here, unlike
                // Service Bus, which unlocks a message for redelivery once its lock runs out.
                annotations[new Symbol("x-opt-locked-until")] = DateTime.UtcNow.AddMinutes(1);
                receiver.Link.SendMessage(new Message
                {
                    Header = new Header { DeliveryCount = stored.DeliveryCount },
                    MessageAnnotations = annotations,
                    Properties = stored.Message.Properties,
                    ApplicationProperties = stored.Message.ApplicationProperties,
                    BodySection = stored.Message.BodySection
                });
            }
        }
    }

    // Accepted completes the message, modified abandons it (one more delivery), released unlocks it.
    void Settle(Guid lockToken, Outcome? outcome)
    {
        if (!_locked.Remove(lockToken, out var locked))
            return;

        if (outcome is Accepted)
            locked.Entity.Messages.Remove(locked.Message);
        else if (outcome is Modified)
            locked.Message.DeliveryCount++;

        locked.Message.LockedBy = null;
        Deliver(locked.Entity);
    }

    void Disposition(DispositionContext context)
    {
        lock (_gate)
        {
            var lockToken = (Guid)context.Message.MessageAnnotations[LockToken];
            if (context.DeliveryState is TransactionalState transactional)
                _transactions[BitConverter.ToInt32(transactional.TxnId)].Add((lockToken, transactional.Outcome));
            else
                Settle(lockToken, context.DeliveryState as Outcome);
        }

        if (!context.Settled)
            context.Link.DisposeMessage(context.Message, context.DeliveryState, true);
    }

    // Declare opens a transaction; discharge applies its outcomes, or on failure unlocks its messages.
    DeliveryState Coordinate(object body)
    {
        lock (_gate)
        {
            if (body is Declare)
            {
                _transactions[++_lastTransaction] = new();
                return new Declared { TxnId = BitConverter.GetBytes(_lastTransaction) };
            }

            var discharge = (Discharge)body;
            if (_transactions.Remove(BitConverter.ToInt32(discharge.TxnId), out var outcomes))
                foreach (var (lockToken, outcome) in outcomes)
                    Settle(lockToken, discharge.Fail ? new Released() : outcome);
            return new Accepted();
        }
    }

    void Closed(ReceiverEndpoint receiver)
    {
        lock (_gate)
        {
            receiver.Entity.Receivers.Remove(receiver);
            foreach (var lockToken in _locked.Where(l => l.Value.Message.LockedBy == receiver).Select(l => l.Key).ToList())
                Settle(lockToken, new Released());
        }
    }

    sealed class Entity
    {
        public readonly List<Stored> Messages = new();
        public readonly List<ReceiverEndpoint> Receivers = new();
    }

    sealed class Stored(Message message, long sequenceNumber, DateTime enqueuedTime)
    {
        public Message Message { get; } = message;
        public long SequenceNumber { get; } = sequenceNumber;
        public DateTime EnqueuedTime { get; } = enqueuedTime;
        public uint DeliveryCount { get; set; }
        public ReceiverEndpoint? LockedBy { get; set; }
    }

    sealed class LinkProcessor(Namespace owner) : ILinkProcessor
    {
        public void Process(AttachContext attachContext) => owner.Attach(attachContext);
    }

    sealed class TokenProcessor : IRequestProcessor
    {
        public int Credit => 100;

        public void Process(RequestContext requestContext) => requestContext.Complete(new Message
        {
            ApplicationProperties = new ApplicationProperties { ["status-code"] = 202, ["status-description"] = "Accepted" }
        });
    }

    // The client reads the lock token from the delivery tag.
    sealed class LockTokenTags : IHandler
    {
        public bool CanHandle(EventId id) => id == EventId.SendDelivery;

        public void Handle(Event protocolEvent)
        {
            var delivery = (IDelivery)protocolEvent.Context;
            if (delivery.Message.MessageAnnotations?[LockToken] is Guid lockToken)
                delivery.Tag = lockToken.ToByteArray();
        }
    }

    sealed class SenderEndpoint(Namespace owner, List<Entity> targets) : LinkEndpoint
    {
        public override void OnMessage(MessageContext messageContext)
        {
            owner.Enqueue(messageContext.Message, targets);
            messageContext.Complete();
        }

        public override void OnFlow(FlowContext flowContext) { }

        public override void OnDisposition(DispositionContext dispositionContext) { }
    }

    sealed class ReceiverEndpoint : LinkEndpoint
    {
        readonly Namespace _owner;

        public ReceiverEndpoint(Namespace owner, Entity entity, ListenerLink link)
        {
            (_owner, Entity, Link) = (owner, entity, link);
            lock (owner._gate)
                entity.Receivers.Add(this);
        }

        public Entity Entity { get; }
        public ListenerLink Link { get; }
        public int Credit { get; set; }

        public override void OnMessage(MessageContext messageContext) { }

        public override void OnFlow(FlowContext flowContext)
        {
            lock (_owner._gate)
            {
                Credit = flowContext.Messages;
                _owner.Deliver(Entity);
                // A drain (the client sends one when it closes the link) takes back unused credit.
                if (Link.IsDraining)
                {
                    Credit = 0;
                    Link.CompleteDrain();
                }
            }
        }

        public override void OnDisposition(DispositionContext dispositionContext) => _owner.Disposition(dispositionContext);

        public override void OnLinkClosed(ListenerLink link, Error error) => _owner.Closed(this);
    }

    sealed class CoordinatorEndpoint(Namespace owner) : LinkEndpoint
    {
        public override void OnMessage(MessageContext messageContext) =>
            messageContext.Link.DisposeMessage(messageContext.Message, owner.Coordinate(messageContext.Message.Body), true);

        public override void OnFlow(FlowContext flowContext) { }

        public override void OnDisposition(DispositionContext dispositionContext) { }
    }
}
