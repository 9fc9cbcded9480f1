/*
 * Holds the broker host and port, and the reconnect delay in milliseconds; a negative delay
 * disables reconnecting.
 */
using System.Diagnostics.CodeAnalysis;

namespace Alvezo.Modules.Feature.MessageBus.Mqtt;

#region MqttMessageBusConfiguration

public class MqttMessageBusConfiguration
{
    public string BrokerUriHost { get; set; } = "";

    public int BrokerUriPort { get; set; }

    public int ReconnectDelay { get; set; } = 5000;
}

#endregion
