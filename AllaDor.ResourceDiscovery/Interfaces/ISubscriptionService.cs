/*
 * Declares string channels keyed by subscription Guid: create or look up a reader, publish by
 * resource path, and remove one subscription or complete all of them.
 */
using System.Threading.Channels;

namespace MibeNex.ResourceDiscovery.Interfaces
{
    public interface ISubscriptionService
    {
        bool CreateSubscription(Guid subscriptionId, string resourcePath, out ChannelReader<string> reader);

        bool GetSubscriptionReader(Guid subscriptionId, out ChannelReader<string>? reader);

        void NotifySubscribers(string resourcePath, string message);

        void RemoveSubscription(Guid subscriptionId);

        void CompleteAllSubscriptions();
    }
}
