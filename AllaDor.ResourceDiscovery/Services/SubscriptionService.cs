/*
 * Keeps one unbounded channel per subscription id and resource path, and fans out messages to
 * every channel whose path pattern matches. Callers create a subscription to get a reader.
 * NotifySubscribers writes into the matching channels. RemoveSubscription and
 * CompleteAllSubscriptions complete the writers, so readers see the stream end.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using MibeNex.ResourceDiscovery.Interfaces;

namespace MibeNex.ResourceDiscovery.Services;

public class SubscriptionService: ISubscriptionService
{
    private readonly ILogger<SubscriptionService> _logger;
    /// <summary>
    /// The key is the id and path together, so one id can appear with several paths. Lookups by id
    /// alone scan all keys and take the first match.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid id, string path), Channel<string>> _subscriptions = new();
    
    public SubscriptionService(ILogger<SubscriptionService> logger)
    {
        _logger = logger;
    }
    
    public bool CreateSubscription(Guid subscriptionId, string resourcePath, out ChannelReader<string> reader)
    {
        // The channel is unbounded, so TryWrite succeeds while it is open, and messages queue in
        // memory until they are read.
        var channel = Channel.CreateUnbounded<string>();
        // The indexer overwrites an existing channel for the same id and path without completing
        // it.
        _subscriptions[(subscriptionId, resourcePath)] = channel;
        _logger.LogDebug($"SubscriptionService: Created subscription {subscriptionId} for path {resourcePath}");
        reader = channel.Reader;
        return true;
    }
    
    public bool GetSubscriptionReader(Guid subscriptionId, out ChannelReader<string>? reader)
    {
        var key = _subscriptions.Keys.FirstOrDefault(k => k.id == subscriptionId);
        if (key != default)
        {
            reader = _subscriptions[key].Reader;
            return true;
        }

        reader = null;
        return false;
    }
    
    public void RemoveSubscription(Guid subscriptionId)
    {
        // An id registered with several paths has a channel for each, and all of them go.
        foreach (var key in _subscriptions.Keys.Where(k => k.id == subscriptionId))
        {
            if (_subscriptions.TryRemove(key, out var channel))
            {
                // Use TryComplete instead of Complete to safely handle already-completed channels
                if (channel.Writer.TryComplete())
                {
                    _logger.LogDebug($"SubscriptionService: Removed subscription {subscriptionId}");
                }
                else
                {
                    _logger.LogDebug($"SubscriptionService: Subscription {subscriptionId} was already completed");
                }
            }
        }
    }
    
    public void CompleteAllSubscriptions()
    {
        _logger.LogInformation($"SubscriptionService: Completing all {_subscriptions.Count} active subscriptions");
        foreach (var key in _subscriptions.Keys)
        {
            // Each channel is removed and completed together, so one created meanwhile is either
            // completed here or stays in the map. TryComplete tolerates channels that
            // RemoveSubscription has already completed.
            if (_subscriptions.TryRemove(key, out var channel))
                channel.Writer.TryComplete();
        }
    }
    
    public void NotifySubscribers(string resourcePath, string message)
    {
        foreach (var subscription in _subscriptions)
        {
            if (subscription.Key.path == "*" || 
                subscription.Key.path == resourcePath ||
                (subscription.Key.path.EndsWith("/*") && resourcePath.StartsWith(subscription.Key.path.TrimEnd('*'))))
            {
                // The result of TryWrite is ignored, so writes to a completed channel are dropped
                // without notice.
                subscription.Value.Writer.TryWrite(message);
            }
        }
    }
}
