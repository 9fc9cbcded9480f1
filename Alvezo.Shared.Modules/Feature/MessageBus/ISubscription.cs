/*
 * Handle returned by IMessageBus.Subscribe; ConsumerBase.Unsubscribe calls Unsubscribe on it.
 */
namespace Alvezo.Shared.Modules.Feature.MessageBus;

public interface ISubscription : IDisposable
{
    void Unsubscribe();
}
