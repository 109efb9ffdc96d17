using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Localization;

namespace CaltaRio.App
{
    /// <summary>The problems the health panel counts, one card each.</summary>
    internal enum HealthProblem
    {
        Offline,
        AuthFailed,
        NoUpload,
        Stale,
    }

    /// <summary>
    /// The last connection check of one device: its state, when it was checked, the error, what
    /// the device reported, its channels and how many checks in a row failed.
    /// </summary>
    internal sealed record DeviceHealth(
        DeviceHealthState State,
        DateTime? CheckedAt,
        string? Error,
        CaltaRio.Core.DeviceInformation? Info,
        IReadOnlyList<global::D.ChannelInfo>? Channels,
        int Failures)
    {
        /// <summary>A device that has not been checked yet.</summary>
        public static readonly DeviceHealth Unknown = new(DeviceHealthState.Unknown, null, null, null, null, 0);
    }

    /// <summary>
    /// The stored check of one device: when it was last checked and when it last answered.
    /// </summary>
    internal sealed record DeviceStatus(Guid DeviceId, DateTime? CheckedAt, DateTime? LastUtc);

    /// <summary>One managed device as the health summary reads it.</summary>
    internal sealed class DeviceHealthDetail
    {
        public DeviceHealthDetail(Guid id, string name, bool offline, bool authFailed, string? error, DateTime? lastChecked, IReadOnlyList<global::D.ChannelInfo> sample)
        {
            Id = id;
            Name = name;
            Offline = offline;
            AuthFailed = authFailed;
            Error = error;
            LastChecked = lastChecked;
            Sample = sample;
        }

        public Guid Id { get; }
        public string Name { get; }
        public bool Offline { get; }
        public bool AuthFailed { get; }
        public string? Error { get; }
        public DateTime? LastChecked { get; }
        public IReadOnlyList<global::D.ChannelInfo> Sample { get; }
    }

    /// <summary>A device with a problem, as one row of the health grid.</summary>
    internal sealed record ProblemDetail(Guid DeviceId, string Name, HealthProblem Problem, string Detail, DateTime? LastUtc)
    {
        /// <summary>The problem the row is filed under: the first one found for the device.</summary>
        public HealthProblem PrimaryProblem => Problem;
    }

    /// <summary>Turns the managed devices and their stored checks into problem rows and counts.</summary>
    internal static class HealthSummaryCalculator
    {
        /// <summary>A device whose last answer is older than this is stale.</summary>
        internal static readonly TimeSpan StaleAfter = TimeSpan.FromHours(24);

        /// <summary>The caption of a problem's card.</summary>
        public static string GetCaption(HealthProblem problem) => problem switch
        {
            HealthProblem.Offline => StringTable.aGS(),
            HealthProblem.AuthFailed => StringTable.dx().TrimEnd('.'),
            HealthProblem.NoUpload => StringTable.aGT(),
            _ => StringTable.atF(),
        };

        /// <summary>
        /// One row per device with a problem, in the order of the devices. A device never checked
        /// has no upload, one whose last answer is older than
        /// <see cref="StaleAfter"/> is stale.
        /// </summary>
        public static IReadOnlyList<ProblemDetail> FindProblems(IEnumerable<DeviceHealthDetail> rows, IReadOnlyDictionary<Guid, DeviceStatus> statuses)
        {
            var problems = new List<ProblemDetail>();
            foreach (var row in rows)
            {
                statuses.TryGetValue(row.Id, out var status);
                HealthProblem? problem = row.Offline ? HealthProblem.Offline
                    : row.AuthFailed ? HealthProblem.AuthFailed
                    : status?.LastUtc is not { } last ? HealthProblem.NoUpload
                    : DateTime.UtcNow - last > StaleAfter ? HealthProblem.Stale
                    : null;
                if (problem is { } found)
                    problems.Add(new ProblemDetail(row.Id, row.Name, found, row.Error ?? string.Empty, status?.LastUtc));
            }
            return problems;
        }

        /// <summary>How many rows are filed under the problem.</summary>
        public static int CountProblem(IEnumerable<ProblemDetail> rows, HealthProblem problem) => rows.Count(row => row.PrimaryProblem == problem);
    }

    /// <summary>
    /// The stored checks of the devices, one JSON file in the data root. Update merges new checks
    /// by device; a device that did not answer keeps its last answer time.
    /// </summary>
    internal sealed class DataRootStore
    {
        private readonly string path;

        public DataRootStore(string root)
        {
            path = Path.Combine(root, "device-status.json");
        }

        /// <summary>The stored checks by device; none when the file does not exist yet.</summary>
        public Dictionary<Guid, DeviceStatus> Load()
        {
            if (!File.Exists(path))
                return new Dictionary<Guid, DeviceStatus>();
            var stored = JsonSerializer.Deserialize<DeviceStatus[]>(File.ReadAllBytes(path)) ?? [];
            return stored.GroupBy(status => status.DeviceId).ToDictionary(group => group.Key, group => group.Last());
        }

        public void Update(IEnumerable<DeviceStatus?> results)
        {
            var all = Load();
            foreach (var status in results.OfType<DeviceStatus>())
            {
                all[status.DeviceId] = status.LastUtc is null && all.TryGetValue(status.DeviceId, out var before)
                    ? status with { LastUtc = before.LastUtc }
                    : status;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(all.Values.ToArray()));
            File.Move(temp, path, true);
        }
    }

    /// <summary>The live groups (CaltaRio.Core.LiveGroup), one JSON file in the data root.</summary>
    internal sealed class CameraCatalog
    {
        private readonly string path;

        public CameraCatalog(string root)
        {
            path = Path.Combine(root, "groups.json");
        }

        public IReadOnlyList<CameraGroup> Load() =>
            File.Exists(path) ? JsonSerializer.Deserialize<CameraGroup[]>(File.ReadAllBytes(path)) ?? [] : [];

        /// <summary>Writes every group, through a temporary file.</summary>
        public void Save(IEnumerable<CameraGroup> groups)
        {
            CameraGroup[] list = groups.ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(list));
            File.Move(temp, path, true);
        }
    }

    /// <summary>Host names and addresses in one comparable form (001's address key).</summary>
    internal static class NameNormalizer
    {
        public static string Normalize(string host) => global::Devices.DeviceXmlParser.NormalizeAddress(host);
    }
}
