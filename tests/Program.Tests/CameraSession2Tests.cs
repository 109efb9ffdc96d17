using System.Reflection;
using CaltaRio.Sdk;
using Xunit;

namespace Program.Tests;

// CameraSession2 needs NVSSDK.dll and a recorder for every job; these drive the parts of it that run
// without them (its data folder and the fields of the blocks the SDK fills).
public class CameraSession2Tests
{
    private static object? Call(string name, params object?[] args)
    {
        try
        {
            return typeof(CameraSession2).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
        }
        catch (TargetInvocationException ex)
        {
            throw ex.InnerException!;
        }
    }

    // A start that fails (no SDK library in the runtime folder) is not counted, so the next session tries again.
    [Fact]
    public void FailedSdkStartIsNotCounted()
    {
        string root = Path.Combine(Path.GetTempPath(), "cs2-" + Guid.NewGuid().ToString("N"));
        try
        {
            Assert.ThrowsAny<Exception>(() => new CameraSession2(root, root, (_, _) => { }));
            Assert.ThrowsAny<Exception>(() => new CameraSession2(root, root, (_, _) => { }));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    // The session's working folder is made under the data root; files left there for over a day go.
    [Fact]
    public void DataFolderIsMadeAndStaleFilesPurged()
    {
        string root = Path.Combine(Path.GetTempPath(), "cs2-" + Guid.NewGuid().ToString("N"));
        string folder = Path.Combine(root, Resources.Messages.IL(), Resources.Messages.Oe());
        Directory.CreateDirectory(folder);
        string stale = Path.Combine(folder, "old.mp4"), fresh = Path.Combine(folder, "new.mp4");
        File.WriteAllBytes(stale, [1]);
        File.WriteAllBytes(fresh, [1]);
        File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-2));
        try
        {
            Assert.Equal(folder, Call("EnsureWorkingDirectory", root));
            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(fresh));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    // Record query entries carry local start/end times as six ushorts; an invalid time reads as 0.
    [Fact]
    public void RecordTimesRoundTripAndInvalidReadsZero()
    {
        var time = new DateTimeOffset(2024, 2, 29, 23, 59, 58, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2024, 2, 29, 23, 59, 58)));
        byte[] record = new byte[288];
        Call("SetDateTime", record, 258, time);
        Assert.Equal(time.ToUnixTimeSeconds(), Call("ReadDateTime", record, 258));
        Assert.Equal(2024, BitConverter.ToUInt16(record, 258));
        Assert.Equal(0L, Call("ReadDateTime", record, 270));
    }

    // Text fields end at the first NUL or at the field's end; a written field keeps its last byte 0.
    [Fact]
    public void TextFieldsStayInsideTheirBounds()
    {
        byte[] block = "ABC\0XYZ12345"u8.ToArray();
        Assert.Equal("ABC", Call("CString", block, 0, 8));
        Assert.Equal("XYZ1", Call("CString", block, 4, 4));

        byte[] buffer = new byte[20];
        buffer.AsSpan().Fill(0xFF);
        Call("CopyStringToBuffer", buffer, 2, 16, "short");
        Assert.Equal("short", Call("CString", buffer, 2, 16));
        Assert.Equal(0xFF, buffer[18]);
        Assert.Throws<ArgumentException>(() => Call("CopyStringToBuffer", buffer, 2, 16, new string('x', 16)));
    }
}
