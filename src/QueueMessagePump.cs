/*
 * Queue-specific pump settings and the fluent extension point returned after choosing a queue,
 * through which receiver settings can be chained.
 */
using MessageHandler.Runtime.Configuration;
using MessageHandler.Runtime.ConfigurationSettings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

namespace MessageHandler.Runtime.AtomicProcessing;

public class QueueMessagePumpSettings : MessageReceiverPumpSettings
{
    public QueueMessagePumpSettings()
    {
        TransportType = "Queue";
    }

    /// <summary>
    /// Called by the runtime to build the pump. The pump gets its logger from the container and
    /// receives this settings object, from which it later reads the receiver settings.
    /// </summary>
    internal override IPumpMessages Create(ISettings settings, IServiceProvider container)
        => new QueuePump(container.GetService<ILogger<QueuePump>>()!) { PumpSettings = this };
}

public class QueueMessagePumpSettingsExtensionPoint : SettingsRoot
{
    internal QueueMessagePumpSettings PumpSettings { get; set; } = null!;

    internal QueueMessagePumpSettingsExtensionPoint(ISettings settings, QueueMessagePumpSettings pumpSettings)
        : base(settings)
    {
        PumpSettings = pumpSettings;
    }
}
