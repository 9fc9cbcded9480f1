/*
 * An MQTT broker inside the hub: it listens on the port of the MqttServer section (1883 unless
 * set) while the host runs. The module also registers the message bus as IMessageBus, bound to the
 * MessageBus section; a bus without a host or port there connects to this broker on loopback.
 * MainAsync connects the bus and subscribes every registered consumer to it.
 */
using Alvezo.Modules.Feature.MessageBus.Mqtt;
using Alvezo.Shared.Modules.Feature.MessageBus;
using Alvezo.Shared.Modules.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using MQTTnet.Server;

namespace Alvezo.Modules.Feature.MqttServer;

public class MqttServerConfiguration
{
    public const string RootKey = "MqttServer";

    public int Port { get; set; } = 1883;
}

public class MqttServerModule : IMainEntry
{
    private readonly IServiceProvider _services;

    public MqttServerModule(IServiceProvider services)
    {
        _services = services;
    }

    public static void InitializeModule(IModuleInitialization init)
    {
        init.RegisterServices(Register);
    }

    private static void Register(IServiceRegistration s)
    {
        s.Services.Configure<MqttServerConfiguration>(s.Configuration.GetSection(MqttServerConfiguration.RootKey));
        s.Services.AddOptions<MqttMessageBusConfiguration>().Bind(s.Configuration.GetSection("MessageBus"))
            .PostConfigure<IOptions<MqttServerConfiguration>>((bus, server) =>
            {
                if (string.IsNullOrEmpty(bus.BrokerUriHost))
                    bus.BrokerUriHost = "127.0.0.1";
                if (bus.BrokerUriPort == 0)
                    bus.BrokerUriPort = server.Value.Port;
            });
        s.Services.AddSingleton(sp => new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointPort(sp.GetRequiredService<IOptions<MqttServerConfiguration>>().Value.Port)
            .Build()));
        s.Services.AddHostedService<Broker>();
        s.Services.AddSingleton<IMessageBus, MqttMessageBus>();
    }

    public async Task MainAsync(CancellationToken token)
    {
        await _services.SubscribeConsumersAsync(_services.GetRequiredService<IMessageBus>());
    }

    private sealed class Broker(MQTTnet.Server.MqttServer server) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => server.StartAsync();

        public Task StopAsync(CancellationToken cancellationToken) => server.StopAsync();
    }
}
