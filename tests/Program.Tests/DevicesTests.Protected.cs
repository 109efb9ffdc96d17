using App.Devices;
using CamDiscovery;
using Devices;
using Display;
using Xunit;

namespace Program.Tests;

/// <summary>001's device folders: the jobs that store files through DPAPI (stubs/dpapi off Windows).</summary>
public class DevicesProtectedTests
{
    private static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void SettingsBackup_SnapshotSerializeRestore()
    {
        var (data, restored) = (TempDir(), TempDir());
        try
        {
            // Only names 0 and 2 are written. The other listed names have no file and are left out
            // of the snapshot, hence Files.Count is 2.
            var names = BackupFiles.BackupFileNames;
            File.WriteAllText(Path.Combine(data, names[0]), "cameras");
            File.WriteAllBytes(Path.Combine(data, names[2]), [1, 2, 3]);
            var camera = new CaltaRio.Core.CameraConfig { Name = "Gate" };

            var bytes = BackupFiles.Serialize(BackupFiles.CreateSnapshot(data, [camera], "1.0.0", new DateTime(2026, 1, 2)), "password-1");
            var back = BackupFiles.Deserialize(bytes, "password-1");
            BackupFiles.Restore(restored, back);

            Assert.Equal(("Gate", 2), (Assert.Single(back.Cameras).Name, back.Files.Count));
            Assert.Equal("cameras", File.ReadAllText(Path.Combine(restored, names[0])));
            Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(restored, names[2])));
            // A wrong password must fail to read, whatever the exception type.
            Assert.ThrowsAny<Exception>(() => BackupFiles.Deserialize(bytes, "password-2"));
            // An entry outside the listed names, or leaving the folder, is refused.
            Assert.Throws<InvalidDataException>(() => BackupFiles.Restore(restored, back with { Files = new Dictionary<string, string> { ["../x"] = "" } }));
            Assert.Throws<InvalidDataException>(() => BackupFiles.Restore(restored, back with { Files = new Dictionary<string, string> { ["other.txt"] = "" } }));
            // A listed name followed by ".." is refused even though it starts with an allowed
            // name.
            Assert.Throws<InvalidDataException>(() => BackupFiles.Restore(restored, back with { Files = new Dictionary<string, string> { [Path.Combine(names[0], "..", "other.txt")] = "" } }));
            // None of the refused restores wrote a file.
            Assert.False(File.Exists(Path.Combine(restored, "other.txt")));
            // With null as the second argument, a backup folder is still created.
            Assert.True(Directory.Exists(BackupFiles.BackupToFolder(data, null, new DateTime(2026, 1, 2, 3, 4, 5))));
        }
        finally
        {
            Directory.Delete(data, true);
            Directory.Delete(restored, true);
        }
    }

    [Fact]
    public void PayloadAndProtectedJsonFiles_RoundTrip()
    {
        var dir = TempDir();
        try
        {
            var path = Path.Combine(dir, "x.dat");
            PayloadFiles.WritePayloadFile(path, "{\"a\":1}");
            var raw = File.ReadAllBytes(path);

            Assert.True(PayloadFiles.HasMagicHeader(raw));
            Assert.Equal("{\"a\":1}", PayloadFiles.ReadPayloadFile(path));
            // A plain text file with a byte-order mark decodes with the mark stripped.
            Assert.Equal("plain", PayloadFiles.DecodePayload("\uFEFFplain"u8.ToArray()));
            raw[^1] ^= 1;
            // A payload with a changed byte gives null rather than throwing.
            Assert.Null(PayloadFiles.DecodePayload(raw));

            var file = new ProtectedJsonFile<Dictionary<string, int>>(Path.Combine(dir, "p.json"), "entropy", "test");
            // A file that does not exist loads as null.
            Assert.Null(file.Load());
            file.Save(new Dictionary<string, int> { ["n"] = 7 });
            Assert.Equal(7, file.Load()!["n"]);
            // The saved file does not show the JSON keys in plain text.
            Assert.DoesNotContain("\"n\"", File.ReadAllText(file.FilePath));
            // Another entropy string cannot read the file.
            Assert.ThrowsAny<Exception>(() => new ProtectedJsonFile<Dictionary<string, int>>(file.FilePath, "other", "test").Load());
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task LoginRefusal_PersistsAcrossLoadsUntilASuccess()
    {
        var dir = TempDir();
        try
        {
            var camera = new CaltaRio.Core.CameraConfig { Transport = CaltaRio.Core.CameraTransport.DahuaSdk, SdkHost = "192.0.2.40", SdkPort = 37777, Username = "admin", Password = "x" };
            // Load reads the refusal state kept in dir. At first the camera is not blocked, so the
            // gate is taken and released at once.
            AuthRefusalGuard.Load(dir);
            (await AuthRefusalGuard.AcquireGateAsync(camera, CancellationToken.None)).Dispose();

            AuthRefusalGuard.RecordFailure(camera);
            // Loading again from disk shows the recorded failure was persisted.
            AuthRefusalGuard.Load(dir);

            Assert.True(AuthRefusalGuard.IsBlocked(camera));
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => AuthRefusalGuard.AcquireGateAsync(camera, CancellationToken.None));
            Assert.Equal(AuthRefusalGuard.WrongCredentialsMessage, refused.Message);
            // Another password is another login: not blocked.
            Assert.False(AuthRefusalGuard.IsBlocked(camera with { Password = "y" }));
            // A success clears the block, and the cleared state also survives a reload.
            AuthRefusalGuard.RecordSuccess(camera);
            AuthRefusalGuard.Load(dir);
            Assert.False(AuthRefusalGuard.IsBlocked(camera));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void UserMessages_CutCommandFailuresAndCodes()
    {
        // Only the text after the " · " separator is shown.
        Assert.Equal("device said no", ExceptionMessages.GetUserMessage(new InvalidOperationException("CommandFailedException · device said no")));
        // Without the separator the whole text stays (two characters were cut before).
        Assert.Equal("CommandFailed x", ExceptionMessages.GetUserMessage(new AggregateException(new InvalidOperationException("CommandFailed x"))));
        // A timeout and a cancelled task give the same message to the user.
        Assert.Equal(ExceptionMessages.GetUserMessage(new TimeoutException()), ExceptionMessages.GetUserMessage(new TaskCanceledException()));
        // They still keep distinct error codes.
        Assert.NotEqual(ExceptionMessages.GetErrorCode(new TimeoutException()), ExceptionMessages.GetErrorCode(new IOException()));
    }
}
