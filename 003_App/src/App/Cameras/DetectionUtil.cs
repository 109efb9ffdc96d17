/*
 * Reads yes/no flags from a model's output vector, and keeps frames and timestamps per camera in a
 * nested cache.
 */
using System.Windows.Media.Imaging;

namespace App.Cameras;

internal static partial class DetectionUtil
{
    public static (bool, bool, bool) ParseOutputs(IReadOnlyList<float> p)
    {
        // Null or fewer than 26 values give all false. Otherwise each flag is a 0.5 threshold
        // test, and the third is true only when index 13 is off and index 12 is above both 0.5 and
        // index 11.
        if (p == null || p.Count < 26)
            return (false, false, false);
        return (p[0] > 0.5, p[13] > 0.5, p[13] <= 0.5 && p[12] > 0.5 && p[12] > p[11]);
    }

    internal sealed partial class ExpiringCache
    {
        private readonly Dictionary<int, CachedFrame> frames = new Dictionary<int, CachedFrame>();
        private readonly Dictionary<int, DateTime> timestamps = new Dictionary<int, DateTime>();
        private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(2);
        private const int CountLow = 4;
        private const int CountHigh = 5;

        /// <summary>
        /// Removes the frame and its timestamp together so both dictionaries keep the same keys. An
        /// unknown id changes nothing.
        /// </summary>
        public void Evict(int cameraId)
        {
            frames.Remove(cameraId);
            timestamps.Remove(cameraId);
        }

        private sealed class CachedFrame
        {
            public BitmapSource Frame;
            public bool IsValid;
        }
    }
}
