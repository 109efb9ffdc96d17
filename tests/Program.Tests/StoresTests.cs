using System.Text;
using Attendance;
using Core;
using Xunit;

namespace Program.Tests;

/// <summary>001 stores on disk: the account vault and face gallery (through DPAPI), the camera health journal, the business contact, the AI rules.</summary>
public sealed class StoresTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("stores").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void VaultStorage_RoundTrip_KeepsAccountsOutOfTheFile()
    {
        var storage = new VaultStorage(dir);
        // With no file, Load returns the shared Empty instance itself.
        Assert.Same(VaultConfig.Empty, storage.Load());
        var key = CryptoHelper.Encrypt(CryptoHelper.GenerateKey(), "ABCDE-FGHIJ");
        var vault = new VaultConfig(true, [new Account("operator1", "Operator", ["live"], key)], key, "operator1");
        storage.Save(vault);

        var loaded = storage.Load();
        Assert.True(loaded.Required);
        // FindAccount trims and ignores case, and the encrypted key comes back unchanged.
        Assert.Equal(("operator1", key), (loaded.FindAccount(" OPERATOR1 ")!.Name, loaded.Accounts[0].Key));
        // The account name must not appear in the file's plain text.
        Assert.DoesNotContain("operator1", File.ReadAllText(Path.Combine(dir, "accounts.adminlock")));
    }

    [Fact]
    public void FaceProfileStore_RoundTrip_IsSealed()
    {
        var store = new FaceProfileStore(dir);
        Assert.Empty(store.Load());
        var at = new DateTime(2026, 3, 1, 8, 0, 0);
        store.Save([new FaceProfile("p1", "Nguyen Van A", "NV001", "Kho", at, at, [[0.5f, -0.25f, 1f]])]);

        var back = Assert.Single(store.Load());
        Assert.Equal(("NV001", at), (back.Code, back.ConsentAt));
        Assert.Equal([0.5f, -0.25f, 1f], Assert.Single(back.Faces));
        // Readable profile fields must not appear in the stored bytes.
        Assert.DoesNotContain("NV001", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(dir, FaceProfileStore.FileName))));
    }

    [Fact]
    public void DiscoveryCache_SavesSortedFiltersInclusively_AndRefusesABadRecordWithoutWriting()
    {
        var cache = new DiscoveryCache(dir);
        var camera = Guid.NewGuid();
        var t = new DateTime(2026, 5, 1, 9, 0, 0);
        CameraAnnotation Note(int minutes, int channel = 1) => new(Guid.NewGuid(), camera, channel, "Cổng", t.AddMinutes(minutes), "mất hình", t, "");
        // The notes are saved out of order, and Load returns them sorted by time.
        cache.Save([Note(30), Note(0), Note(60, channel: 2)]);

        var loaded = cache.Load();
        Assert.Equal([0, 30, 60], loaded.Select(x => (int)(x.At - t).TotalMinutes));
        // Both bounds are inclusive: the notes at 0 and 30 on channel 1 match, and the note at 60
        // is on channel 2.
        Assert.Equal(2, DiscoveryCache.Filter(loaded, camera, 1, t, t.AddMinutes(30)).Count);

        // Channel 0 is refused, and the earlier file is left intact with its 3 notes.
        Assert.Throws<ArgumentException>(() => cache.Save([Note(90, channel: 0)]));
        Assert.Equal(3, cache.Load().Count);
    }

    [Fact]
    public void ResultStore_RulesFile_CopiedByTheFolderBackup_AndReadBackWhenWrittenElsewhere()
    {
        var (ai, restored) = (Directory.CreateDirectory(Path.Combine(dir, "ai")).FullName, Directory.CreateDirectory(Path.Combine(dir, "restored")).FullName);
        var rules = new ResultStore(ai);
        // Written as Set writes it (Set's key takes a hidden Guid format, a placeholder here).
        File.WriteAllText(rules.FilePath, System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, AnalyticsConfig> { ["k"] = new() { SureScore = 0.8 } }));

        var folder = Devices.BackupFiles.BackupToFolder(dir, ai, new DateTime(2026, 1, 2, 3, 4, 5));
        // The backup may nest the copy, so the whole folder tree is searched.
        string copied = Assert.Single(Directory.GetFiles(folder, Path.GetFileName(rules.FilePath), SearchOption.AllDirectories));

        // A store must read a rules file that it did not write itself.
        File.WriteAllText(new ResultStore(restored).FilePath, File.ReadAllText(copied));
        Assert.Equal(0.8, new ResultStore(restored).Load()["k"].SureScore);
    }

    [Fact]
    public void ContactInfo_SaveLoad_AndValidation()
    {
        // A missing file loads as a default ContactInfo.
        Assert.Equal(new ContactInfo(), ContactInfo.Load(dir));
        var contact = new ContactInfo { CompanyName = "Công ty A", Website = "https://example.com", LogoFile = "LOGO.PNG" };
        contact.Save(dir);
        Assert.Equal(contact, ContactInfo.Load(dir));

        // Only https websites pass.
        Assert.Throws<ArgumentException>(() => (contact with { Website = "http://example.com" }).Validate());
        // The logo must be a bare file name with no path.
        Assert.Throws<ArgumentException>(() => (contact with { LogoFile = "img/logo.png" }).Validate());
        // Save validates before writing, so a blank company name is refused.
        Assert.Throws<ArgumentException>(() => (contact with { CompanyName = " " }).Save(dir));
    }

    [Fact]
    public void ContactValidation_ChecksPhonesAndASingleAddress()
    {
        var contact = new ContactInfo { CompanyName = "Công ty A", Hotline = "(028) 3822-1234", Email = "ho@example.com" };
        ContactValidation.ValidateContacts(contact);
        // These phone formats are refused, and so is more than one address in Email.
        Assert.Throws<ArgumentException>(() => ContactValidation.ValidateContacts(contact with { Zalo = "+84 912 345 678" }));
        Assert.Throws<ArgumentException>(() => ContactValidation.ValidateContacts(contact with { Hotline = "12345" }));
        Assert.Throws<ArgumentException>(() => ContactValidation.ValidateContacts(contact with { Email = "a@example.com,b@example.com" }));
        Assert.Throws<ArgumentException>(() => ContactValidation.ValidateContacts(contact with { CompanyName = "" }));
    }
}
