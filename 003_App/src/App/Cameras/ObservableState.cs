/*
 * Keeps a cached string value and a Changed event that subscribers can join from any thread, while
 * Readable reports under the sync lock whether a value is cached.
 */
namespace App.Cameras
{
    internal static partial class ObservableState
    {
        private static readonly object sync = new();
        private static string cachedValue;
        private static Action changed;

        public static event Action Changed
        {
            add
            {
                Action prev, set;
                // The compare-exchange loop retries whenever another thread replaced the delegate
                // between the read and the swap, so concurrent subscriptions are not lost.
                do
                {
                    prev = changed;
                    set = (Action)Delegate.Combine(prev, value);
                } while (Interlocked.CompareExchange(ref changed, set, prev) != prev);
            }
            remove
            {
                // Removing uses the same retry loop as adding, so a removal that races with
                // another subscription cannot drop that subscription.
                Action prev, set;
                do
                {
                    prev = changed;
                    set = (Action)Delegate.Remove(prev, value);
                } while (Interlocked.CompareExchange(ref changed, set, prev) != prev);
            }
        }

        public static bool Readable
        {
            get
            {
                lock (sync)
                {
                    return (GetCachedValue() is not null);
                }
            }
        }

        /// <summary>The value last cached; null while none is.</summary>
        private static string? GetCachedValue() => cachedValue;
    }
}
