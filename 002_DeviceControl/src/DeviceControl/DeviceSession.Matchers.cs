/*
 * Small helper classes nested inside the session. Each one holds values in its fields and exposes
 * instance methods that serve as predicates, selectors, converters and callbacks for LINQ queries,
 * native exports and JSON channel updates. The caller must fill the fields before passing a method
 * on, because the methods read them when they run. Several helpers take a kind string and return
 * bool (TryReadStatus, LoadRanges, LoadByKind). They leave their result in a field, so a caller
 * can try one kind after another until one succeeds. Delegates that get reused are created lazily
 * with ??= and cached in a field.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Messages = Resources.Messages;

namespace DeviceControl;

public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Returns true when any of three resource keywords occurs anywhere in the text, compared
        /// ordinally and ignoring case. A null text throws, because Contains is called on it
        /// directly.
        /// </summary>
        internal bool ContainsExcludedKeyword(string text)
            => text.Contains(Messages.bI(), StringComparison.OrdinalIgnoreCase)
                || text.Contains(Messages.bi(), StringComparison.OrdinalIgnoreCase)
                || text.Contains(Messages.bJ(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The first token value is the channel number as decimal text. The name is a resource
        /// prefix followed by that same number, so channel 5 gives "5" and the prefix plus "5".
        /// </summary>
        internal CamDiscovery.NamedToken BuildEntry(int channel)
            => new(channel.ToString(), $"{Messages.JB()}{channel}");

        internal CamDiscovery.NamedToken BuildDefaultEntry(int channel)
            => new(channel.ToString(), $"{Messages.JB()}{channel}");

        /// <summary>
        /// Any '?' anywhere in the name makes the entry count as invalid. The test is a plain
        /// character search.
        /// </summary>
        internal bool HasInvalidName(CamDiscovery.NamedToken entry) => entry.Name.Contains('?');

        internal bool IsLocalNamed(XElement element) => element.Name.LocalName == Messages.Qt();

        /// <summary>
        /// The order of the tuple matters. IsValidChannel and ToEntry treat Item1 as the channel
        /// number, Item2 as the display name and Item3 as the value compared with the excluded
        /// resource string.
        /// </summary>
        internal (string, string, string) ReadTriple(XElement element)
            => (DeviceSession.FindElementValue(element, Messages.Dn()),
                DeviceSession.FindElementValue(element, Messages.QU()),
                DeviceSession.FindElementValue(element, Messages.Ew()));

        /// <summary>
        /// Accepts an entry only when Item1 parses as an integer from 1 to 300 inclusive and Item3
        /// is not the excluded value. For example "0", "301" or "abc" all fail.
        /// </summary>
        internal bool IsValidChannel((string, string, string) entry)
            => int.TryParse(entry.Item1, out var channel)
                && channel >= 1 && channel <= 300
                && !entry.Item3.Equals(Messages.Ex(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// An empty name falls back to the resource prefix plus the channel text. Channel "7" with
        /// no name gets the prefix followed by "7".
        /// </summary>
        internal CamDiscovery.NamedToken ToEntry((string, string, string) entry)
            => new(entry.Item1, entry.Item2.Length > 0 ? entry.Item2 : Messages.JB() + entry.Item1);

        /// <summary>
        /// Any character above code 127 counts as non-ASCII.
        /// </summary>
        internal bool IsNonAscii(char character) => character > 127;

        /// <summary>
        /// Cleans up a stream task whose result is no longer wanted.
        /// </summary>
        internal void DisposeResult(Task<StreamResult> task)
        {
            // Result is read only after successful completion, so reading it here neither blocks
            // nor rethrows.
            if (task.IsCompletedSuccessfully)
            {
                task.Result.Dispose();
                return;
            }
            // Reading Exception marks a faulted task's error as observed, so it is not later
            // reported as unobserved. For a canceled task this value is null.
            _ = task.Exception;
        }

        internal Task<StreamResult> GetStream(PendingStream pending) => pending.Stream;

        internal bool IsSecondaryElement(XElement element) => element.Name.LocalName == Messages.Qu();

        /// <summary>
        /// Takes the first child that passes IsDnElement and returns its trimmed text, or the
        /// resource default when no such child exists. The filter delegate is built once and kept
        /// in ElementFilter.
        /// </summary>
        internal string ReadFirstChildText(XElement element)
            => element.Elements().FirstOrDefault(ElementFilter ??= Instance.IsDnElement)?.Value.Trim() ?? Messages.U();

        internal bool IsDnElement(XElement element) => element.Name.LocalName == Messages.Dn();

        internal bool IsNonEmpty(string text) => text.Length > 0;

        internal bool IsQvElement(XElement element) => element.Name.LocalName == Messages.QV();

        internal bool IsSecondQvElement(XElement element) => element.Name.LocalName == Messages.QV();
    }

    /// <summary>
    /// Carries the inputs (Client, Disk, Index) and outputs (LastResult, LastError) of one status
    /// read. The caller sets the inputs, calls TryReadStatus with successive kinds and then reads
    /// the outputs.
    /// </summary>
    private sealed class DriveStatusReader
    {
        public string? LastResult;
        public DeviceSession Client;
        public global::b.ChannelSpec Disk;
        public int Index;
        public InvalidOperationException? LastError;

        /// <summary>
        /// One kind sends a text command built from Disk and Index. Any other kind reads a fixed
        /// 2620-byte block through a native export and turns it into record-plan JSON in
        /// LastResult.
        /// </summary>
        internal bool TryReadStatus(string kind)
        {
            if (kind == Messages.Eq())
            {
                try
                {
                    // Only an InvalidOperationException whose message starts with the resource
                    // prefix is caught. Any other failure propagates to the caller.
                    LastResult = Client.SendCommandText(Messages.Di(), DeviceSession.ResolveTemplate(Disk, Index), null, 4000, false);
                    return true;
                }
                catch (InvalidOperationException error) when (error.Message.StartsWith(Messages.Qv(), StringComparison.Ordinal))
                {
                    // The caught error is kept and false is returned, so the caller can fall back
                    // to another kind.
                    LastError = error;
                    return false;
                }
            }

            // Unmanaged memory, released in the finally block even when the export or the parsing
            // throws.
            var buffer = Marshal.AllocHGlobal(2620);
            try
            {
                // AllocHGlobal does not clear memory, so zeros are copied in before the device
                // fills the buffer.
                Marshal.Copy(new byte[2620], 0, buffer, 2620);
                uint returned = 0;
                // A zero return from the export counts as failure, and LastResult is left
                // unchanged. ToNativeChannel converts Index to the numbering that the export
                // receives.
                if (Client.GetMainExport<DeviceIoctl>(Messages.dD())((int)Client.deviceHandle2, 1008u, Client.ToNativeChannel(Index), buffer, 2620, ref returned) == 0)
                {
                    return false;
                }
                // The block holds seven 64-byte day entries from offset 8 and then 7×8 segments of
                // 36 bytes from offset 456. The last segment ends at 456 + 56×36 = 2472, inside
                // the 2620 bytes.
                var slots = new List<global::D.RecordPlan.RecordPlanSlot>();
                for (var day = 0; day < 7; day++)
                {
                    // Day 2's entry, for example, starts at 8 + 2×64 = 136.
                    var entry = buffer + 8 + day * 64;
                    if (Marshal.ReadByte(entry) == 1)
                    {
                        // A first byte of 1 turns the whole day into one slot from minute 0 to
                        // 1440. The last argument is true when byte 1 is zero, and the per-segment
                        // data for that day is skipped.
                        slots.Add(new global::D.RecordPlan.RecordPlanSlot(day, 0, 1440, Marshal.ReadByte(entry, 1) == 0));
                        continue;
                    }
                    for (var segment = 0; segment < 8; segment++)
                    {
                        // Day 1, segment 3 lies at 456 + (8 + 3)×36 = 852. Bytes 0–1 and 2–3 are
                        // hour and minute, so 8 and 30 become minute 510. Byte 4 equal to zero
                        // gives the flag.
                        var at = buffer + 456 + (day * 8 + segment) * 36;
                        slots.Add(new global::D.RecordPlan.RecordPlanSlot(day,
                            Marshal.ReadByte(at) * 60 + Marshal.ReadByte(at, 1),
                            Marshal.ReadByte(at, 2) * 60 + Marshal.ReadByte(at, 3),
                            Marshal.ReadByte(at, 4) == 0));
                    }
                }
                // An Int32 at offset 4 equal to 1 becomes the first argument of ToJson.
                LastResult = global::D.RecordPlan.ToJson(Marshal.ReadInt32(buffer, 4) == 1, slots);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    private sealed class DayMatcher
    {
        public int Day;

        /// <summary>
        /// Predicate that keeps only the slots of one day. Day must be set first.
        /// </summary>
        internal bool MatchesDay(global::D.RecordPlan.RecordPlanSlot slot) => slot.Day == Day;
    }

    private sealed class ElementNameMatcher
    {
        public XElement Template;

        /// <summary>
        /// Compares local names only, so elements in different namespaces but with the same local
        /// name match.
        /// </summary>
        internal bool MatchesName(XElement element) => element.Name.LocalName == Template.Name.LocalName;
    }

    private sealed class NameMatcher
    {
        public string Target;

        /// <summary>
        /// Passes the item name first and Target second to NameComparer.Matches.
        /// </summary>
        internal bool MatchesItemName(global::c.AccessItem item) => global::C.NameComparer.Matches(item.Name, Target);
    }

    private sealed class CacheCounter
    {
        public DeviceSession Owner;
        public Dictionary<int, ConcurrentDictionary<string, global::D.SlotListItem>> Caches;

        /// <summary>
        /// Each call makes its own closure, so every returned RangeProvider keeps its own Key while
        /// sharing this Parent.
        /// </summary>
        internal RangeProvider GetCacheCallback(int key)
        {
            var closure = new CacheKeyClosure { Parent = this, Key = key };
            return new RangeProvider(closure.A);
        }

        /// <summary>
        /// Adds up the entry counts of all inner dictionaries using a cached selector. An empty
        /// outer dictionary gives 0.
        /// </summary>
        internal int CountEntries()
            => Caches.Values.Sum(DelegateCache.DictionarySelector01 ??= DelegateCache.Instance.GetDictionaryCount);
    }

    private sealed partial class CacheKeyClosure
    {
        public int Key;
        public CacheCounter Parent;
    }

    private sealed partial class ConcurrentCounter
    {
        public DeviceSession Owner;
        public ConcurrentDictionary<string, global::D.SlotListItem> Entries;

        /// <summary>
        /// ConcurrentDictionary.Count is a snapshot taken at the moment of the call.
        /// </summary>
        internal int GetEntryCount() => Entries.Count;
    }

    private sealed class SlotFilter
    {
        public global::D.ScheduleMode Slot;
        public string RunningName;

        /// <summary>
        /// Compares the entry's slot with the slot of the stored ScheduleMode.
        /// </summary>
        internal bool MatchesSlot(global::D.RecordEntry entry) => entry.Slot == Slot.Slot;

        /// <summary>
        /// Keeps states whose Running value differs from RunningName, using ordinal string
        /// equality.
        /// </summary>
        internal bool IsNotRunning(DeviceState state) => state.Running != RunningName;
    }

    private sealed class RunningFilter
    {
        public string RunningName;

        internal bool IsNotRunningNamed(DeviceState state) => state.Running != RunningName;
    }

    private sealed class FromNameLookup
    {
        public Dictionary<int, string> NameByFrom;

        /// <summary>
        /// Meant to be paired with GetNameFor. GetNameFor's indexer throws KeyNotFoundException for
        /// a From value that is missing here.
        /// </summary>
        internal bool HasNameFor(global::D.RecordRange range) => NameByFrom.ContainsKey(range.From);

        internal string GetNameFor(global::D.RecordRange range) => NameByFrom[range.From];
    }

    private sealed class RunningMatcher
    {
        public string RunningName;

        internal bool IsRunning(DeviceState state) => state.Running == RunningName;
    }

    private sealed class CheckRunner
    {
        public Dictionary<int, DeviceState> JobsById;

        /// <summary>
        /// Item1 is a job id and Item2 a test on that job's state. An unknown id gives false
        /// without calling the test.
        /// </summary>
        internal bool CheckJob((int, Func<DeviceState, bool>) check)
            => JobsById.TryGetValue(check.Item1, out var state) && check.Item2(state);
    }

    private sealed class JsonObjectIndexCheck
    {
        public JsonArray Items;

        /// <summary>
        /// index is one-based: index 1 checks Items[0], and index equal to Count checks the last
        /// element.
        /// </summary>
        internal bool IsObjectAt(int index) => index <= Items.Count && Items[index - 1] is JsonObject;
    }

    private sealed class FlagChecker
    {
        public int Flags;

        /// <summary>
        /// Tests bit number bit of Flags. The shift binds tighter than &amp;, so Flags 5 (binary
        /// 101) gives true for bit 2 and false for bit 1.
        /// </summary>
        internal bool HasFlag(string name, int bit) => (Flags & 1 << bit) != 0;
    }

    private sealed class DateRangeLoader
    {
        public List<global::D.EventRecord>? Ranges;
        public DeviceSession Owner;
        public DateTimeOffset Start;
        public DateTimeOffset End;
        public int Limit;

        /// <summary>
        /// One kind reads records through the native path. Every other kind uses the XML query, and
        /// an InvalidOperationException whose message matches the resource pattern returns false so
        /// the caller can try something else. Other exceptions, including any from the native path,
        /// propagate.
        /// </summary>
        internal bool LoadRanges(string kind)
        {
            if (kind == Messages.ER())
            {
                Ranges = Owner.ReadRecordsNative(Start, End, Limit);
                return true;
            }
            try
            {
                Ranges = Owner.QueryXmlRecords(Start, End, Limit);
                return true;
            }
            catch (InvalidOperationException error) when (Regex.IsMatch(error.Message, Messages.QW()))
            {
                return false;
            }
        }
    }

    private sealed class LocalNameFilter2
    {
        public string LocalName;

        internal bool MatchesLocalName(XElement element) => element.Name.LocalName == LocalName;
    }

    private sealed class GroupConverter
    {
        public AccessDirectory Source;

        /// <summary>
        /// The member id becomes text. The group name is looked up by GroupId in Source.
        /// </summary>
        internal global::C.UserEntry ConvertGroup(GroupMember member)
            => new(member.Id.ToString(), member.Name, Source.GroupNameById(member.GroupId));
    }

    private sealed class ScopeConverter
    {
        public HashSet<string> Scopes;

        /// <summary>
        /// A right counts as granted exactly when its name is in Scopes.
        /// </summary>
        internal global::C.ChannelInfo ConvertScope(RightEntry entry)
            => global::C.AccessFactory.FromRightName(entry.Name, Scopes.Contains(entry.Name));
    }

    private sealed class NameResolverFilter
    {
        public global::C.SensorState Target;
        public NameResolver2 Resolver;

        /// <summary>
        /// Only the target name is trimmed before the comparison, which ignores case. The resolved
        /// name is compared as returned.
        /// </summary>
        internal bool MatchesResolvedName(int index)
            => Resolver.ReadName(index).Equals(Target.Name.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed class GroupIdMatcher
    {
        public GroupMember Group;

        internal bool MatchesGroup(GroupRecord record) => record.Id == Group.GroupId;
    }

    private sealed class IdMatcher
    {
        public GroupMember Member;
        public AccessDirectory Provider;

        internal bool MatchesMember(GroupMember member) => member.Id == Member.Id;

        /// <summary>
        /// Returns the right name that Provider holds for that index, as a JsonNode.
        /// </summary>
        internal JsonNode GetValue2(int index) => Provider.RightNameById(index);
    }

    private sealed class AccessRuleChecker
    {
        public global::C.ChannelInfo[] Rules;
        public IReadOnlyList<global::C.ChannelInfo> ReadOnlyRules;

        /// <summary>
        /// A rule conflicts when its scope is not the resource scope value and some rule in Rules
        /// shares its key, or has the kind that KeyClassifier derives from its key.
        /// </summary>
        internal bool HasOtherScope(global::C.ChannelInfo rule)
        {
            var matcher = new KeyKindMatcher { Rule = rule };
            return matcher.Rule.Scope != Messages.DN() && Rules.Any(matcher.SameKeyOrKind);
        }

        internal bool NoOtherScope(global::C.ChannelInfo rule) => !HasOtherScope(rule);

        /// <summary>
        /// Looks for the first rule with the same key, scope and channel. Returns true only when
        /// one exists and its Granted flag differs, so no match gives false.
        /// </summary>
        internal bool HasDifferentGrant(global::C.ChannelInfo rule)
        {
            var matcher = new RuleEqualityMatcher { Rule = rule };
            var existing = ReadOnlyRules.FirstOrDefault(matcher.SameKeyScopeChannel);
            return existing is not null && existing.Granted != matcher.Rule.Granted;
        }
    }

    private sealed class KeyKindMatcher
    {
        public global::C.ChannelInfo Rule;

        /// <summary>
        /// Two tests: an exact key match, or the classified kind of this rule's key equal to the
        /// other rule's Kind.
        /// </summary>
        internal bool SameKeyOrKind(global::C.ChannelInfo other)
            => other.Key == Rule.Key || global::C.KeyClassifier.Kind(Rule.Key) == other.Kind;
    }

    private sealed class RuleEqualityMatcher
    {
        public global::C.ChannelInfo Rule;

        internal bool SameKeyScopeChannel(global::C.ChannelInfo other)
            => other.Key == Rule.Key && other.Scope == Rule.Scope && other.Channel == Rule.Channel;
    }

    private sealed class RecordFilter
    {
        public global::C.SensorState Target;

        /// <summary>
        /// An empty Target.Id means matching by name through NameComparer. Otherwise only an exact
        /// id match counts.
        /// </summary>
        internal bool MatchesTarget(global::C.UserEntry user)
        {
            if (Target.Id.Length <= 0)
            {
                return global::C.NameComparer.Matches(user.Name, Target.Name);
            }
            return user.Id == Target.Id;
        }
    }

    private sealed class ChildElementFilter
    {
        public string LocalName;

        internal bool MatchesElementName(XElement element) => element.Name.LocalName == LocalName;
    }

    private sealed class DeviceItemFactory
    {
        public DeviceSession Source;
        public Dictionary<int, string> NameCache;
        public Dictionary<int, (bool, bool)> FlagCache;

        /// <summary>
        /// Uses the cached name when one exists and otherwise asks Source for it. The three flags
        /// are always true, true, false.
        /// </summary>
        internal global::D.ChannelInfo CreateDevice(int channel)
            => new(channel, NameCache.TryGetValue(channel, out var name) ? name : Source.GetChannelName(channel), true, true, false);

        /// <summary>
        /// A channel missing from FlagCache gets (false, false). The final flag is always true
        /// here.
        /// </summary>
        internal global::D.ChannelInfo CreateDeviceWithFlags(int channel)
        {
            var flags = FlagCache.GetValueOrDefault(channel);
            return new(channel, NameCache.TryGetValue(channel, out var name) ? name : Source.GetChannelName(channel), flags.Item1, flags.Item2, true);
        }
    }

    private sealed class DocumentLoader
    {
        public XDocument? Document;
        public IReadOnlyList<global::D.RecordEntry>? Devices;
        public DeviceItemFactory Factory;

        /// <summary>
        /// Both loaders swallow InvalidOperationException and XmlException, leaving Document or
        /// Devices null, so callers must check for null. Other exceptions still propagate.
        /// </summary>
        internal void LoadDocument()
        {
            try
            {
                Document = XDocument.Parse(Factory.Source.SendCommandText(Messages.Di(), Messages.dr(), null, 4000, false));
            }
            catch (Exception error) when (error is InvalidOperationException or XmlException)
            {
            }
        }

        internal void LoadDevices()
        {
            try
            {
                Devices = global::D.ChannelCodec.ParseChannels(Factory.Source.SendCommandText(Messages.Di(), Messages.dp(), null, 4000, false), null, null);
            }
            catch (Exception error) when (error is InvalidOperationException or XmlException)
            {
            }
        }
    }

    private sealed class NameCacheWriter
    {
        public ConcurrentDictionary<int, string> NameCache;
        public DocumentLoader Loader;

        internal void CacheName(int channel)
        {
            // Writing through the indexer replaces any earlier name for the channel.
            // ConcurrentDictionary lets several channels be written at the same time.
            NameCache[channel] = Loader.Factory.Source.GetChannelName(channel);
        }
    }

    private sealed class ProgressReporter
    {
        public ManualResetEventSlim Signal;
        public bool Cancelled;
        public int LastPercent;
        public Action<int> OnProgress;

        /// <summary>
        /// Position −1 signals completion and −2 cancellation, and both release Signal. Any other
        /// position is scaled to a percentage no higher than 95.
        /// </summary>
        internal void ReportProgress(long handle, long reserved, long total, long position, nint user)
        {
            if (position == -1L)
            {
                Signal.Set();
                return;
            }
            if (position == -2L)
            {
                Cancelled = true;
                Signal.Set();
                return;
            }
            // Skips scaling when total is zero or negative, which avoids a division by zero.
            if (total <= 0L)
            {
                return;
            }
            // Uses integer arithmetic: position 50 of total 200 gives 50×95/200 = 23. Clamp caps
            // the value between 0 and 95.
            var percent = (int)Math.Clamp(position * 95L / total, 0L, 95L);
            // Forwards a value only when it changes. With LastPercent left at its default 0, an
            // initial 0 is never reported.
            if (percent != LastPercent)
            {
                LastPercent = percent;
                // Exceptions thrown by OnProgress are swallowed, so they never reach whatever
                // invokes this callback.
                try
                {
                    OnProgress(percent);
                }
                catch
                {
                }
            }
        }
    }

    private sealed class DiskFilter
    {
        public string Id3;

        /// <summary>
        /// Exact, case-sensitive id comparison.
        /// </summary>
        internal bool MatchesId(global::App.Devices.DiskInfo disk) => disk.Id == Id3;
    }

    private sealed class DiskFinder
    {
        public DeviceSession Source;
        public string Id4;

        /// <summary>
        /// Builds a camera config from the resource key and that key's value for channel 1. Returns
        /// the first disk whose id equals Id4, or null.
        /// </summary>
        internal global::App.Devices.DiskInfo? FindDisk()
            => new global::App.Devices.CameraConfig(Messages.EI(), Source.GetChannelValue(Messages.EI(), 1, false), null).Disks.FirstOrDefault(MatchesDiskId);

        internal bool MatchesDiskId(global::App.Devices.DiskInfo disk) => disk.Id == Id4;
    }

    private sealed class ElementNameChecker
    {
        public string LocalName;

        internal bool MatchesLocal(XElement element) => element.Name.LocalName == LocalName;
    }

    private sealed class ConfigApplier
    {
        public DeviceSession Owner;
        public global::c.ConfigSource Config;

        internal void ApplyConfig()
        {
            // Hands Config to the owner's RefreshGuide.
            Owner.RefreshGuide(Config);
        }
    }

    private sealed class JsonRowParser
    {
        public JsonNode? Root;

        /// <summary>
        /// Reads the key and a second field from the row. The third and fourth values come from
        /// Root under that key, and each missing node falls back to the resource default.
        /// </summary>
        internal (string, string, string, string) ReadRow(JsonNode row)
        {
            var key = row[Messages.Do()].ToString();
            return (key,
                row[Messages.kB()]?.ToString() ?? Messages.U(),
                Root?[key]?[Messages.FH()]?.ToString() ?? Messages.U(),
                Root?[key]?[Messages.Fh()]?.ToString() ?? Messages.U());
        }
    }

    private sealed class ItemIdentityComparer
    {
        public global::c.DeviceSetting Reference;

        /// <summary>
        /// Reference id differs, so the item is a different record.
        /// </summary>
        internal bool DiffersById(global::c.AccessItem item) => item.Id != Reference.Id;

        /// <summary>
        /// Name comparison through NameComparer, item name first.
        /// </summary>
        internal bool SameName(global::c.AccessItem item) => global::C.NameComparer.Matches(item.Name, Reference.Name);
    }

    private sealed class ChannelTupleMatcher
    {
        public int Channel4;
        public Func<(DateTime, DateTime, int), bool> Predicate;

        /// <summary>
        /// Matches on Item3 alone, which is the channel; the two times are not checked.
        /// </summary>
        internal bool MatchesChannel((DateTime, DateTime, int) file) => file.Item3 == Channel4;
    }

    private sealed class ScheduleLoader
    {
        public DeviceSession Source;
        public (DateTime, DateTime)? Range;
        public bool Flag;
        public Func<long, JsonNode>? Factory;

        /// <summary>
        /// The first kind runs only with the new API and sets Flag through an out parameter. The
        /// second kind needs that Flag, so the first must run earlier on the same instance. The
        /// third kind runs only without the new API, and any unknown kind falls back to monthly
        /// coverage.
        /// </summary>
        internal bool LoadByKind(string kind)
        {
            if (kind == Messages.hg())
            {
                if (!Source.useNewApi)
                {
                    return false;
                }
                // The return value is whether a covering range was found.
                Range = global::Devices.DateRangeParser.GetCoveringRange(Source.QueryRecordRangesRaw(out Flag));
                return Range.HasValue;
            }
            if (kind == Messages.hH())
            {
                if (!Source.useNewApi || !Flag)
                {
                    return false;
                }
                var ranges = new List<(DateTime, DateTime)>();
                foreach (var name in Source.GetChannelNames())
                {
                    // A failing channel is skipped, so it only loses its own ranges and the other
                    // channels still count.
                    try
                    {
                        var request = new JsonObject { [Messages.DM()] = name };
                        // The session factory delegate is created once and reused for every
                        // channel name.
                        ranges.AddRange(global::Devices.DateRangeParser.ParseJsonRanges(Source.CallWithSession(Messages.Qw(), request, Factory ??= CreateJson)?[Messages.Em()]));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                Range = global::Devices.DateRangeParser.GetCoveringRange(ranges);
                return Range.HasValue;
            }
            if (kind == Messages.hF())
            {
                if (Source.useNewApi)
                {
                    return false;
                }
                Range = global::Devices.DateRangeParser.GetCoveringRange(Source.GetActiveRecordRanges());
                return Range.HasValue;
            }
            if (kind == Messages.hf())
            {
                Range = Source.FindRecordSpan();
                return Range.HasValue;
            }
            // The final fallback passes the current local time and 8. It returns true without
            // checking whether Range has a value.
            Range = global::Devices.DateRangeParser.FindMonthlyCoverage(Source.Channels, Source.GetAvailableDays, Source.GetRecordingSegments, DateTime.Now, 8);
            return true;
        }

        /// <summary>
        /// Calls the resource method with 5000 and the given session.
        /// </summary>
        internal JsonNode CreateJson(long session)
            => Source.CallMethod(Messages.QX(), null, 5000, session, null);
    }

    private sealed class ChannelRangeLoader
    {
        public DeviceSession Source;
        public int Channel5;

        /// <summary>
        /// Wraps the single channel in a one-element list so the multi-channel query can be reused.
        /// </summary>
        internal IReadOnlyList<(DateTime, DateTime)> LoadChannelRanges(DateTime from, DateTime to, int limit)
            => Source.QueryChannelRanges(new SingleItemList<int>(Channel5), from, to, limit);
    }

    private sealed class TimeRangeReader
    {
        public TimeRangeQuery Reader;
        public DeviceSession Owner;
        public (DateTime, DateTime)?[] Results;

        /// <summary>
        /// Each buffer's first four bytes hold its own size (68 and 88) in machine byte order.
        /// index is zero-based and is converted with index + 1. Only a nonzero return fills
        /// Results[index], and otherwise the slot keeps its earlier value.
        /// </summary>
        internal void ReadTimes(int index)
        {
            var request = new byte[68];
            BitConverter.TryWriteBytes(request, 68);
            var response = new byte[88];
            BitConverter.TryWriteBytes(response, 88);
            if (Reader((int)Owner.deviceHandle2, (uint)Owner.ToNativeChannel(index + 1), request, response) != 0)
            {
                Results[index] = global::Devices.DateRangeParser.TryParseSingleRange(response);
            }
        }
    }

    private sealed class CallbackRunner
    {
        public DeviceSession Owner;
        public int Index;
        public FrameGrabber Buffer;
        public CounterState State;
        public CounterBuffer Handle;

        /// <summary>
        /// Returns 1 only for a positive length that Buffer.A accepts. Thanks to short-circuiting,
        /// A is not called when length is zero or less.
        /// </summary>
        internal int OnCallback(long session, int type, nint data, int length, nint user)
        {
            if (length <= 0 || !Buffer.A(data, length))
            {
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Index is one-based here and passed as Index − 1. State and Handle go by reference, so
        /// the export can write into these fields.
        /// </summary>
        internal long InvokeCounter()
            => Owner.GetMainExport<DeviceCounterRead>(Messages.Qx())(Owner.deviceHandle2, Index - 1, ref State, ref Handle);
    }

    private sealed class SlotDocumentUpdater
    {
        public DeviceSession Owner;
        public global::D.ScheduleMode Device2;
        public Dictionary<int, global::D.RecordEntry> Devices;
        public Func<JsonObject, bool>? Predicate;

        /// <summary>
        /// Finds the channel object whose zero-based slot matches and merges Device2 into it
        /// through UpsertDevice, even when none matched and current is null. The single result is
        /// then pushed back in the same session.
        /// </summary>
        internal int UpdateSlot(long session)
        {
            var channels = Owner.QueryChannelArray(session);
            var current = channels.OfType<JsonObject>().FirstOrDefault(Predicate ??= MatchesSlot);
            Owner.PushChannelUpdates(session, channels, new SingleItemList<JsonObject>(global::D.JsonFallback.UpsertDevice(current, Device2)));
            return 0;
        }

        /// <summary>
        /// Stored slots are zero-based: Device2.Slot 3 matches an item whose field holds 2. A
        /// missing or non-integer field gives false.
        /// </summary>
        internal bool MatchesSlot(JsonObject item)
            => item[Messages.ke()] is JsonValue value && value.TryGetValue<int>(out var slot) && slot == Device2.Slot - 1;

        /// <summary>
        /// Keeps pairs whose key is not yet in Devices and whose address equals Device2's trimmed
        /// address, ignoring case.
        /// </summary>
        internal bool IsNewAddress(KeyValuePair<int, global::D.RecordEntry> pair)
            => !Devices.ContainsKey(pair.Key) && pair.Value.Address.Equals(Device2.Address.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed class PasswordSlotUpdater
    {
        public DeviceSession Owner;
        public global::D.PasswordRequest Update;
        public Func<JsonObject, bool>? Predicate;

        /// <summary>
        /// Throws with a resource message when no slot matches. When one does, only that object,
        /// with the new password, is pushed.
        /// </summary>
        internal int UpdatePassword(long session)
        {
            var channels = Owner.QueryChannelArray(session);
            var current = channels.OfType<JsonObject>().FirstOrDefault(Predicate ??= MatchesPasswordSlot)
                ?? throw new InvalidOperationException(Messages.QY());
            Owner.PushChannelUpdates(session, channels, new SingleItemList<JsonObject>(global::Devices.CameraJsonConfig.WithPassword(current, Update.Password)));
            return 0;
        }

        internal bool MatchesPasswordSlot(JsonObject item)
            => item[Messages.ke()] is JsonValue value && value.TryGetValue<int>(out var slot) && slot == Update.Slot - 1;
    }

    private sealed class SlotIndexUpdater
    {
        public DeviceSession Owner;
        public int Slot;
        public Func<JsonObject, bool>? Predicate;

        internal int UpdateSlotIndex(long session)
        {
            // Only enabled channels are searched. A missing match throws before anything is
            // pushed.
            var current = global::Devices.CameraJsonConfig.EnabledChannels(Owner.QueryChannelArray(session)).FirstOrDefault(Predicate ??= MatchesSlotIndex)
                ?? throw new InvalidOperationException(Messages.Qy());
            Owner.PushChannelUpdates(session, Owner.QueryChannelArray(session), new SingleItemList<JsonObject>(global::Devices.CameraJsonConfig.DisableDevice(current)));
            return 0;
        }

        /// <summary>
        /// Slot 1 matches the item whose field holds 0.
        /// </summary>
        internal bool MatchesSlotIndex(JsonObject item) => (int)item[Messages.ke()]! == Slot - 1;
    }

    private sealed class DeviceConfigBuilder
    {
        public DeviceSession Owner;
        public IReadOnlyList<global::D.RecordRange> Routes;
        public Dictionary<int, global::D.RecordEntry> Devices;
        public HashSet<int> Excluded;

        /// <summary>
        /// Looks up the device by route.From and throws when it is missing or the route password is
        /// empty. The result copies the device's connection fields with the route password, and the
        /// remaining fields are filled with empty strings and zeros.
        /// </summary>
        internal global::D.ScheduleMode BuildDevice(global::D.RecordRange route, int slot)
        {
            var device = Devices.GetValueOrDefault(route.From) ?? throw new InvalidOperationException(Messages.Qy());
            if (route.Password.Length == 0)
            {
                throw new InvalidOperationException(Messages.QZ());
            }
            // An empty device name becomes a resource prefix plus the slot number, formatted with
            // a resource format string.
            var name = device.Name.Length <= 0 ? Messages.Qz() + slot.ToString(Messages.qA()) : device.Name;
            return new global::D.ScheduleMode(slot, name, device.Protocol, device.Address, device.Port, device.User, route.Password,
                Messages.U(), Messages.U(), 0, Messages.U(), 0, device.RemoteChannel);
        }

        internal bool IsIncluded(global::D.RecordRange route) => !Excluded.Contains(route.From);

        /// <summary>
        /// Builds with route.To as the slot number, while BuildFromDevice below uses route.From.
        /// </summary>
        internal global::D.ScheduleMode BuildToDevice(global::D.RecordRange route) => BuildDevice(route, route.To);

        internal global::D.ScheduleMode BuildFromDevice(global::D.RecordRange route) => BuildDevice(route, route.From);
    }

    private sealed partial class ChannelSyncJob
    {
        public Dictionary<int, string> Names;
        public DeviceConfigBuilder Builder;
    }
}
