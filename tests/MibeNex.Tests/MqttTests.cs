/*
 * The hub's MQTT broker and the message bus that publishes and subscribes through it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Alvezo.Modules.Feature.MessageBus.Mqtt;
using Alvezo.Shared.Modules.Feature.MessageBus;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MQTTnet;

namespace MibeNex.Tests;

/// <summary>
/// Tests the hub's MQTT broker and the MqttMessageBus against a hub process that each test owns.
/// xUnit builds a new instance per test, so the field starts a fresh HubProcess and Dispose stops
/// it. One test only connects a plain MQTTnet client. One subscribes two handlers on the bus and
/// publishes through it to check topic routing. One puts TcpRelay between the bus and the broker,
/// cuts the link, and publishes with a direct client until the bus handler receives again.
/// </summary>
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
        // '#' is the MQTT multi-level wildcard, so this filter matches hub/resources/connected but
        // not hub/audit, which the second handler subscribes to exactly.
        bus.Subscribe("hub/resources/#", new SubscribeOptions(), m => { resources.Enqueue(Encoding.UTF8.GetString(m.Span)); return Task.CompletedTask; });
        bus.Subscribe("hub/audit", new SubscribeOptions(), m => { audits.Enqueue(Encoding.UTF8.GetString(m.Span)); return Task.CompletedTask; });

        using (var publisher = bus.CreatePublisher("hub/resources/connected"))
            publisher.Publish("r1"u8);
        using (var publisher = bus.CreatePublisher("hub/audit"))
            publisher.Publish("a1"u8);

        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Polls every 50 ms for up to 10 s until each handler has at least one message.
        while ((resources.Count < 1 || audits.Count < 1) && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        // The extra wait lets a misrouted or duplicate message arrive before the asserts, which
        // require exactly one message per queue.
        await Task.Delay(300);
        Assert.Equal(["r1"], resources);
        Assert.Equal(["a1"], audits);
    }

    [Fact]
    public async Task After_the_connection_drops_the_bus_reconnects_and_its_handlers_get_messages_again()
    {
        // The bus reaches the broker only through the relay, so DropConnections cuts off the bus
        // while the broker port itself stays open.
        using var relay = new TcpRelay(_hub.MqttPort);
        IMessageBus bus = new MqttMessageBus(
            Options.Create(new MqttMessageBusConfiguration { BrokerUriHost = "127.0.0.1", BrokerUriPort = relay.Port, ReconnectDelay = 100 }),
            NullLogger<MqttMessageBus>.Instance);
        var received = new ConcurrentQueue<string>();
        bus.Subscribe("hub/resources/#", new SubscribeOptions(), m => { received.Enqueue(Encoding.UTF8.GetString(m.Span)); return Task.CompletedTask; });
        relay.DropConnections();

        // Publishes straight to the broker, bypassing the relay, so the drop does not affect the
        // sender.
        using var publisher = new MqttClientFactory().CreateMqttClient();
        await publisher.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", _hub.MqttPort).Build());
        // Messages published before the bus has reconnected after its 100 ms delay and subscribed
        // again do not reach the handler, so this republishes every 200 ms, up to 50 times, until
        // one does.
        for (int i = 0; i < 50 && received.IsEmpty; i++)
        {
            await publisher.PublishStringAsync("hub/resources/connected", "r" + i);
            await Task.Delay(200);
        }
        Assert.NotEmpty(received);
    }

    public void Dispose() => _hub.Dispose();

    /// <summary>
    /// Relays TCP connections from a free loopback port to the broker, and can drop them all.
    /// </summary>
    private sealed class TcpRelay : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free loopback port, which is read back through Port.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly List<TcpClient> _connections = [];

        public TcpRelay(int brokerPort)
        {
            _listener.Start();
            // Accept loop that runs until Stop makes the pending accept fail; each accepted client
            // gets its own new socket to the broker.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    var broker = new TcpClient();
                    await broker.ConnectAsync(IPAddress.Loopback, brokerPort);
                    lock (_connections)
                        _connections.AddRange([client, broker]);
                    // One copy task per direction; when either side ends, closing the opposite
                    // socket tears the pair down.
                    _ = client.GetStream().CopyToAsync(broker.GetStream()).ContinueWith(_ => broker.Close());
                    _ = broker.GetStream().CopyToAsync(client.GetStream()).ContinueWith(_ => client.Close());
                }
            });
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Closes every socket tracked so far and forgets it; later connections, such as the bus
        /// reconnecting, are relayed and tracked anew.
        /// </summary>
        public void DropConnections()
        {
            lock (_connections)
            {
                _connections.ForEach(c => c.Close());
                _connections.Clear();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            DropConnections();
        }
    }
}
