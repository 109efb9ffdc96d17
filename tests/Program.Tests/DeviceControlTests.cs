using System.Diagnostics;
using DeviceControl;
using Xunit;

namespace Program.Tests;

public class DeviceControlTests
{
    // Export and recording paths: a full path must stay under MAX_PATH (260) before a file is made.
    [Fact]
    public void OutputPathsMustFitMaxPath()
    {
        string fits = "/" + new string('a', 258), tooLong = fits + "b";
        Assert.True(PathUtil.FitsMaxPath(fits));
        Assert.False(PathUtil.FitsMaxPath(tooLong));
        PathUtil.a(fits);
        Assert.Throws<InvalidOperationException>(() => PathUtil.a(tooLong));
    }

    // Native playback calls are spaced 40 ms apart: three calls in a row take at least 80 ms.
    [Fact]
    public void ThrottleSpacesNativeCalls()
    {
        Thread.Sleep(50);
        Stopwatch watch = Stopwatch.StartNew();
        for (int call = 0; call < 3; call++) NativeHelper.Throttle();
        Assert.InRange(watch.ElapsedMilliseconds, 75, 1000);
    }
}
