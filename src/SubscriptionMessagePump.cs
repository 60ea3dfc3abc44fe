/*
 * Topic-subscription pump settings and their fluent extension point. They add the subscription
 * name, which the subscription pump needs in order to create its receiver.
 */
using MessageHandler.Runtime.Configuration;
using MessageHandler.Runtime.ConfigurationSettings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

namespace MessageHandler.Runtime.AtomicProcessing;

public class SubscriptionMessagePumpSettings : MessageReceiverPumpSettings
{
    public SubscriptionMessagePumpSettings()
    {
        TransportType = "Topic";
    }

    public string SubscriptionName { get; set; } = null!;

    /// <summary>
    /// Passes this object as PumpSettings, so SubscriptionPump can cast it back to read
    /// SubscriptionName.
    /// </summary>
    internal override IPumpMessages Create(ISettings settings, IServiceProvider container)
        => new SubscriptionPump(container.GetService<ILogger<SubscriptionPump>>()!) { PumpSettings = this };
}

public class SubscriptionMessagePumpSettingsExtensionPoint : SettingsRoot
{
    internal SubscriptionMessagePumpSettings PumpSettings { get; set; } = null!;
    internal SubscriptionMessagePumpSettingsExtensionPoint(ISettings settings, SubscriptionMessagePumpSettings pumpSettings)
        : base(settings)
    {
        PumpSettings = pumpSettings;
    }
}
