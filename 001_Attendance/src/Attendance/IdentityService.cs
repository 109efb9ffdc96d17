using System.Globalization;
using BRABENO.CaltaRio.Core.Common;
using DeviceDiscovery;
namespace Attendance;

/// <summary>Enrollment rules and face matching.</summary>
public static class ProfileOps
{
    /// <summary>
    /// Returns the lowest free code, filling gaps. With P01 and P03 taken it returns P02. Past 99
    /// it gives P100.
    /// </summary>
    public static string NextAvailableCode(IEnumerable<FaceProfile> existing)
    {
        // Ignoring case means a stored "p01" also blocks P01.
        var taken = existing.Select(i => i.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        int n = 1;
        while (taken.Contains($"P{n:00}")) n++;
        return $"P{n:00}";
    }

    /// <summary>Add or replace a profile; the code must be unique.</summary>
    public static IReadOnlyList<FaceProfile> UpsertProfile(
        IReadOnlyList<FaceProfile> current, FaceProfile person)
    {
        if (person.Name.Trim().Length == 0)
            throw new RosterException("Identity", Strings.Get("IdentityNameMissing"));
        if (person.Code.Trim().Length == 0)
            throw new RosterException("Collision", Strings.Get("IdentityCodeMissing"));
        // An unset DateTime means no consent was recorded.
        if (person.ConsentAt == default)
            throw new RosterException("Consent", Strings.Get("IdentityConsentMissing"));
        // The check skips the profile's own Id, so saving a person again with the same code is
        // allowed. Stored codes were trimmed when saved.
        if (current.Any(i => i.Id != person.Id &&
                i.Code.Equals(person.Code.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new RosterException("Collision",
                Strings.Get("IdentityCodeInUse", person.Code.Trim()));

        var cleaned = person with
        {
            Name = person.Name.Trim(),
            Code = person.Code.Trim(),
            Group = person.Group.Trim(),
        };
        // A replaced profile keeps its position and a new one goes last. The input list is not
        // changed.
        return current.Any(i => i.Id == person.Id)
            ? current.Select(i => i.Id == person.Id ? cleaned : i).ToList()
            : [.. current, cleaned];
    }

    /// <summary>
    /// Keeps a newly observed face as an extra gallery vector. The cap is
    /// per person and new faces push out the oldest ones.
    /// </summary>
    public static FaceProfile AddFace(FaceProfile person, float[] embedding)
        => person with
        {
            Faces = [.. person.Faces.Append(embedding).TakeLast(FaceProfile.MaxFaces)],
        };

    /// <summary>Who stands closest in this gallery, if anyone is close enough.</summary>
    public static (FaceProfile Person, double Similarity)? FindBestMatch(
        IReadOnlyList<float> embedding, IReadOnlyList<FaceProfile> gallery)
    {
        // Each stored face is passed with its owner's Id, so a match points back to a profile.
        var best = FaceMatcher.Identify(embedding, gallery.SelectMany(i
            => i.Faces.Select(f => (i.Id, (IReadOnlyList<float>)f))));
        if (best is null) return null;
        // If several profiles share an Id, the first one wins.
        return (gallery.First(i => i.Id == best.Value.Item1), best.Value.Item2);
    }
}

/// <summary>Texts for face recognition records.</summary>
public static class RecordFormatter
{
    /// <summary>Attribute marking a face-recognition event.</summary>
    public const string FaceTag = "face";

    /// <summary>
    /// Copies of one event from the same camera, person and attributes
    /// within this window count as one recognition.
    /// </summary>
    public static readonly TimeSpan DuplicateWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A camera may deliver its events more than once; the copies differ
    /// only in the stamp.
    /// </summary>
    public sealed class DuplicateScanGuard
    {
        /// <summary>
        /// Entries are never removed. Different attribute strings are tracked separately.
        /// </summary>
        private readonly Dictionary<(Guid Camera, int Identity, string Attributes), DateTime> seen = [];

        public bool TryRecord(Guid camera, int identityId, string attributes, DateTime at)
        {
            var key = (camera, identityId, attributes);
            // A copy only counts within the window. With the last copy kept at 10:00, one at 10:04
            // is dropped, but one at 10:05 is kept. An earlier stamp is kept too. Dropped copies
            // leave the stored stamp unchanged.
            if (seen.TryGetValue(key, out var last) && at - last < DuplicateWindow && at >= last)
                return false;
            seen[key] = at;
            return true;
        }
    }

    /// <summary>
    /// The label starts with FaceTag, so FirstAttribute on it returns "face".
    /// </summary>
    public static string FormatLabel(FaceProfile person)
        => $"{FaceTag}|{person.Name}|{person.Code}";

    public static string FormatKey(FaceProfile person)
        => person.Code + "|" + person.Name;

    /// <summary>
    /// The face-kind detection of a recognised person: its key (code first) as the attributes,
    /// which AttendanceBuilder reads as the punch's code and name.
    /// </summary>
    public static Detection2 ToDetection(FaceProfile person, DateTime at, Guid camera, string cameraName, int channel)
        => new(at, camera, cameraName, channel, Resources.Messages.Ge(), FormatLabel(person), "", Attributes: FormatKey(person));

    /// <summary>The first attribute of a detection.</summary>
    public static string FirstAttribute(Detection2 detection)
        => (detection.Attributes ?? "").Split("|", StringSplitOptions.None)[0];

    /// <summary>
    /// Invariant culture keeps the text the same on every machine locale.
    /// </summary>
    public static string FormatDate(DateTime at)
        => at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
