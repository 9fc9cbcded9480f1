/*
 * The hub's MQTT broker and the message bus that publishes and subscribes through it.
 */
using System.Collections.Concurrent;
using System.Text;
using Alvezo.Modules.Feature.MessageBus.Mqtt;
using Alvezo.Shared.Modules.Feature.MessageBus;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MQTTnet;

namespace MibeNex.Tests;

public sealed class MqttTests : IDisposable
{
    private readonly HubProcess _hub = new();

    [Fact]
    public async Task A_client_connects_to_the_broker()
    {
        using var client = new MqttClientFactory().CreateMqttClient();
        var result = await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", _hub.MqttPort).Build());
        Assert.Equal(MqttClientConnectResultCode.Success, result.ResultCode);
    }

    [Fact]
    public async Task A_handler_gets_only_the_messages_its_topic_filter_matches()
    {
        IMessageBus bus = new MqttMessageBus(
            Options.Create(new MqttMessageBusConfiguration { BrokerUriHost = "127.0.0.1", BrokerUriPort = _hub.MqttPort, ReconnectDelay = -1 }),
            NullLogger<MqttMessageBus>.Instance);
        var resources = new ConcurrentQueue<string>();
        var audits = new ConcurrentQueue<string>();
        bus.Subscribe("hub/resources/#", new SubscribeOptions(), m => { resources.Enqueue(Encoding.UTF8.GetString(m.Span)); return Task.CompletedTask; });
        bus.Subscribe("hub/audit", new SubscribeOptions(), m => { audits.Enqueue(Encoding.UTF8.GetString(m.Span)); return Task.CompletedTask; });

        using (var publisher = bus.CreatePublisher("hub/resources/connected"))
            publisher.Publish("r1"u8);
        using (var publisher = bus.CreatePublisher("hub/audit"))
            publisher.Publish("a1"u8);

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while ((resources.Count < 1 || audits.Count < 1) && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        await Task.Delay(300);
        Assert.Equal(["r1"], resources);
        Assert.Equal(["a1"], audits);
    }

    public void Dispose() => _hub.Dispose();
}
