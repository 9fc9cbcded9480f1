/*
 * Implements the message bus over a single MQTT client that the constructor creates and connects,
 * blocking until the connection succeeds. Subscriptions and publishers share that client.
 * Subscribing registers the topic filter with the broker and then attaches the subscription's
 * handler to the client's message-received event. Publishers send to their fixed topic and wait
 * for completion. After a disconnect the bus reconnects once, after a delay, with the same
 * options, unless the configured delay is negative, and registers the active topic filters again.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MQTTnet;
using MQTTnet.Protocol;
using Alvezo.Shared.Modules.Feature.MessageBus;

namespace Alvezo.Modules.Feature.MessageBus.Mqtt;

#region MqttMessageBus

public class MqttMessageBus : IMessageBus
{
    private readonly IMqttClient _mqttClient;
    private readonly ILogger _logger;
    /// <summary>
    /// The topic filters of the active subscriptions, guarded by the lock on the client.
    /// </summary>
    private readonly List<string> _topics = new();

    public MqttMessageBus(IOptions<MqttMessageBusConfiguration> config, ILogger<MqttMessageBus> logger)
    {
        _logger = logger;
        var mqttFactory = new MqttClientFactory();
        _mqttClient = mqttFactory.CreateMqttClient();

        var options = new MqttClientOptions
        {
            ChannelOptions = new MqttClientTcpOptions
            {
                RemoteEndpoint = new System.Net.DnsEndPoint(
                    config.Value.BrokerUriHost,
                    config.Value.BrokerUriPort
                )
            },
            CleanSession = true
        };

        // A negative ReconnectDelay turns reconnecting off; otherwise the handler waits that many
        // milliseconds and then reconnects with the options built above. The clean session has
        // forgotten the subscriptions, so each active topic filter is registered again.
        _mqttClient.DisconnectedAsync += async args =>
        {
            if (config.Value.ReconnectDelay >= 0)
            {
                await Task.Delay(config.Value.ReconnectDelay);
                await _mqttClient.ConnectAsync(options);
                string[] topics;
                lock (_mqttClient)
                {
                    topics = _topics.ToArray();
                }
                foreach (var topic in topics)
                    await _mqttClient.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(topic).Build());
            }
        };

        // This wait blocks, so a failed connect surfaces as an exception from the constructor and
        // no unconnected bus is returned.
        _mqttClient.ConnectAsync(options).Wait();
    }

    public ISubscription Subscribe(
        string exchange,
        SubscribeOptions options,
        Func<ReadOnlyMemory<byte>, Task> handler
    )
    {
        var subscribeOptions = new MqttClientSubscribeOptionsBuilder()
            .WithTopicFilter(exchange)
            .Build();

        var subscribeResult = _mqttClient.SubscribeAsync(subscribeOptions).Result;
        // Any result code of 100 or above throws before the handler is attached, so a rejected
        // subscription never receives messages.
        if (subscribeResult.Items.Any(i => (int)i.ResultCode >= 100))
            throw new Exception("Failed to subscribe to topic");

        var subscriber = new MqttSubscription(this, exchange, handler, _logger);
        // The lock serialises adding and removing handlers on the client's event across Subscribe
        // and Unsubscribe.
        lock (_mqttClient)
        {
            _mqttClient.ApplicationMessageReceivedAsync += subscriber.HandleMessage;
            _topics.Add(exchange);
        }
        return subscriber;
    }

    public IMessagePublisher CreatePublisher(string exchange)
    {
        return new MqttMessagePublisher(this, exchange, _logger);
    }

    class MqttSubscription : ISubscription
    {
        private readonly MqttMessageBus _bus;
        private readonly string _topic;
        private readonly Func<ReadOnlyMemory<byte>, Task> _handler;

        public MqttSubscription(
            MqttMessageBus bus,
            string exchange,
            Func<ReadOnlyMemory<byte>, Task> handler,
            ILogger logger
        )
        {
            _bus = bus;
            _topic = exchange;
            _handler = handler;
        }

        public void Unsubscribe()
        {
            var unsubscribeOptions = new MqttClientUnsubscribeOptionsBuilder()
                .WithTopicFilter(_topic)
                .Build();

            // Removes the filter at the broker first, then detaches the handler.
            _bus._mqttClient.UnsubscribeAsync(unsubscribeOptions).Wait();
            lock (_bus._mqttClient)
            {
                _bus._mqttClient.ApplicationMessageReceivedAsync -= HandleMessage;
                _bus._topics.Remove(_topic);
            }
        }

        public Task HandleMessage(MqttApplicationMessageReceivedEventArgs args)
        {
            // Every subscription sees every message of the shared client; only those matching
            // this subscription's topic filter reach its handler.
            if (MqttTopicFilterComparer.Compare(args.ApplicationMessage.Topic, _topic) != MqttTopicFilterCompareResult.IsMatch)
                return Task.CompletedTask;
            var sequence = args.ApplicationMessage.Payload;
            // Copies the possibly segmented payload into one array, and the checked cast throws
            // OverflowException above int.MaxValue bytes. For example, segments of 3 and 5 bytes
            // give an 8-byte array, with the second segment copied from offset 3.
            var bytes = new byte[checked((int)sequence.Length)];
            var offset = 0;
            foreach (var segment in sequence)
            {
                segment.Span.CopyTo(bytes.AsSpan(offset));
                offset += segment.Length;
            }
            return _handler(bytes);
        }

        /// <summary>
        /// Does nothing; only Unsubscribe removes the topic and the handler.
        /// </summary>
        public void Dispose()
        {
        }
    }

    class MqttMessagePublisher : IMessagePublisher
    {
        private readonly MqttMessageBus _bus;
        private readonly string _topic;

        public MqttMessagePublisher(MqttMessageBus bus, string topic, ILogger logger)
        {
            _bus = bus;
            _topic = topic;
        }

        public void Publish(ReadOnlySpan<byte> message)
        {
            // ToArray copies the span because a span cannot outlive this call.
            var applicationMessage = new MqttApplicationMessageBuilder()
                .WithTopic(_topic)
                .WithPayload(message.ToArray())
                .Build();

            _bus._mqttClient.PublishAsync(applicationMessage).Wait();
        }

        public void Dispose()
        {
            // Nothing to do
        }
    }
}

#endregion
