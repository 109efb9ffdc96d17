/*
 * Caches the collection fetch as a shared task per config, host and user, and lists video sources
 * taken from the profile list, with a single default entry as fallback.
 */
using App.Patterns;
using Devices;
using Messages = Resources.Messages;

namespace Onvif;

public sealed partial class MediaClient
{
    async Task<IReadOnlyList<DateRangeQuery>> FetchCollectionsAsync(Uri address, CancellationToken cancellationToken)
    {
        var request = new CacheRequest { Client = this, Endpoint = address };
        Task<IReadOnlyList<DateRangeQuery>> pending;

        // The lock makes the lookup and replacement atomic, so concurrent callers with the same
        // key share one task.
        lock (CacheEntries)
        {
            var key = config.Id.ToString() + Messages.dI() + GetAuthority(request.Endpoint) + Messages.dI() + config.Username;

            // A cached task is reused while it is running or has succeeded within CacheDuration,
            // and a faulted or canceled task is replaced at once.
            if (!CacheEntries.TryGetValue(key, out var cachedState) || DateTime.UtcNow - cachedState.Item1 >= CacheDuration || cachedState.Item2.IsFaulted || cachedState.Item2.IsCanceled)
            {
                // CancellationToken.None keeps one caller's cancellation from killing the shared
                // task, and WaitAsync below only stops that caller's wait.
                cachedState = (DateTime.UtcNow, RunPerHostAsync<IReadOnlyList<DateRangeQuery>>(request.Endpoint, request.FetchTokens, CancellationToken.None));
                CacheEntries[key] = cachedState;
            }

            pending = cachedState.Item2;
        }

        return await pending.WaitAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<NodeStatus>> GetVideoSourcesAsync(CancellationToken cancellationToken)
    {
        if (Session?.Capabilities.Media == null)
            return new SingleItemCollection<NodeStatus>(new NodeStatus(1, Session?.Device.Model ?? Messages.aW(), true, true, true));

        var profiles = await GetProfileListAsync(cancellationToken);

        // Distinct collapses profiles that share a source, and DefaultIfEmpty guarantees at least
        // one entry.
        return profiles.Select(GetRecordSource).Distinct().ToArray()
            .Select(CreateDocument)
            .DefaultIfEmpty(new NodeStatus(1, Messages.aW(), true, true, true))
            .ToArray();
    }
}
