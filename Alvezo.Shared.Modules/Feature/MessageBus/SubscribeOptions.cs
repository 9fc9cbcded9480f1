/*
 * Options passed to IMessageBus.Subscribe; SharedQueue defaults to false.
 */
namespace Alvezo.Shared.Modules.Feature.MessageBus;

public class SubscribeOptions
{
    public bool SharedQueue { get; set; } = false;
}
