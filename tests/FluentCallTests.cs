using MessageHandler.Runtime.AtomicProcessing;
using MessageHandler.Runtime.Configuration;
using MessageHandler.Runtime.ConfigurationSettings;
using Xunit;

namespace Tests;

public class FluentCallTests
{
    [Fact]
    public void TopicWithoutSubscriptionSubscribesUnderTheHandlerName()
    {
        var pipeline = new AtomicProcessingPipelineConfigurationExtensionPoint(new Settings(), new AtomicProcessingPipelineConfiguration(new ConfigurationRoot("orderhandler")));

        pipeline.Topic("events", "Endpoint=sb://localhost");

        var settings = Assert.IsType<SubscriptionMessagePumpSettings>(pipeline.PumpSettings);
        Assert.Equal(("events", "orderhandler"), (settings.EntityName, settings.SubscriptionName));
    }
}
