/*
 * Two immutable value types describe camera recordings. RecordingSummary holds a list of recording
 * dates, a count and a source label. ReplayRequest holds a replay address, a recording token,
 * optional time bounds, an optional tunnel path and a source id. Both are built through their
 * public constructors, expose init-only properties and compare by value: equality first checks the
 * exact runtime type and then each member in declaration order with its default comparer, and the
 * hash code folds the same members in the same order. Clone gives a shallow copy, Deconstruct
 * gives tuple-style unpacking, and ToString builds brace-closed text from resource labels and
 * member values.
 */
namespace CamDiscovery
{
    /// <summary>A recordings summary: the dates of the available recordings, how many there are, and where it came from.</summary>
    public sealed class RecordingSummary : System.IEquatable<RecordingSummary>
    {
        /// <summary>Creates a new instance from the specified members.</summary>
        public RecordingSummary(System.Collections.Generic.IReadOnlyList<System.DateTime> Days, int Recordings, string Source)
        {
            this.Days = Days;
            this.Recordings = Recordings;
            this.Source = Source;
        }

        /// <summary>
        /// Compared first in Equals and folded first into GetHashCode, so only instances of exactly
        /// this type can match; the class is sealed, so the value is always
        /// typeof(RecordingSummary).
        /// </summary>
        private System.Type EqualityContract => typeof(RecordingSummary);

        /// <summary>
        /// Equality uses the list's own Equals, so two summaries holding equal dates in different
        /// list instances match only if that list type compares its contents.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<System.DateTime> Days { get; init; }

        /// <summary>
        /// Set independently of Days; nothing here ties it to Days.Count.
        /// </summary>
        public int Recordings { get; init; }

        public string Source { get; init; }

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder().Append(Resources.Messages.aHW()).Append(Resources.Messages.ac());
            // AppendMembers always returns true, so a space always comes before the closing brace.
            if (this.AppendMembers(builder)) builder.Append(' ');
            return builder.Append('}').ToString();
        }
        private bool AppendMembers(System.Text.StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack if
            // printing the members recurses too deeply.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(Resources.Messages.aHw());
            // The list goes in through its own ToString, not element by element.
            builder.Append((object)Days);
            builder.Append(Resources.Messages.aHX());
            builder.Append(Recordings.ToString());
            builder.Append(Resources.Messages.mS());
            builder.Append((object)Source);
            return true;
        }

        public static bool operator !=(RecordingSummary? left, RecordingSummary? right)
        {
            return !(left == right);
        }
        public static bool operator ==(RecordingSummary? left, RecordingSummary? right)
        {
            // The reference check makes null == null true and skips Equals for the same instance;
            // a null left with a non-null right falls through to false.
            return (object)left == (object)right || ((object)left != null && left.Equals(right));
        }
        public override int GetHashCode()
        {
            // Each step multiplies the running hash by -1521134295 and adds the next member's
            // hash, wrapping on overflow in the default unchecked context; a null Days or Source
            // adds 0. The members must match those in Equals so that equal summaries hash alike.
            return ((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Collections.Generic.IReadOnlyList<System.DateTime>>.Default.GetHashCode(Days)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(Recordings)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Source);
        }
        public override bool Equals(object? obj)
        {
            // A null argument, or one that is not a RecordingSummary, becomes null through as and
            // so compares unequal.
            return this.Equals(obj as RecordingSummary);
        }
        public bool Equals(RecordingSummary? other)
        {
            return (object)this == (object)other || ((object)other != null && this.EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<System.Collections.Generic.IReadOnlyList<System.DateTime>>.Default.Equals(Days, other.Days) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(Recordings, other.Recordings) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(Source, other.Source));
        }
        public RecordingSummary Clone()
        {
            return new RecordingSummary(this);
        }
        /// <summary>
        /// Copies references only, so the clone shares the same Days list as the original.
        /// </summary>
        private RecordingSummary(RecordingSummary original)
        {
            Days = original.Days;
            Recordings = original.Recordings;
            Source = original.Source;
        }
        /// <summary>
        /// Enables var (days, count, source) = summary; the out parameters follow the constructor's
        /// order.
        /// </summary>
        public void Deconstruct(out System.Collections.Generic.IReadOnlyList<System.DateTime> Days, out int Recordings, out string Source)
        {
            Days = this.Days;
            Recordings = this.Recordings;
            Source = this.Source;
        }
    }

    /// <summary>Where a recording can be played back from: the ONVIF replay address, the recording token and its time bounds.</summary>
    public sealed class ReplayRequest : System.IEquatable<ReplayRequest>
    {
        /// <summary>Creates a new instance from the specified members.</summary>
        public ReplayRequest(System.Uri ReplayUri, string RecordingToken, System.Nullable<System.DateTimeOffset> Earliest, System.Nullable<System.DateTimeOffset> Latest, string? TunnelPath = null, string SourceId = "")
        {
            this.ReplayUri = ReplayUri;
            this.RecordingToken = RecordingToken;
            this.Earliest = Earliest;
            this.Latest = Latest;
            this.TunnelPath = TunnelPath;
            this.SourceId = SourceId;
        }

        /// <summary>
        /// Same role as in RecordingSummary: only exact ReplayRequest instances compare equal.
        /// </summary>
        private System.Type EqualityContract => typeof(ReplayRequest);

        public System.Uri ReplayUri { get; init; }

        public string RecordingToken { get; init; }

        /// <summary>
        /// Earliest and Latest are optional bounds; nothing here checks that Earliest precedes
        /// Latest.
        /// </summary>
        public System.Nullable<System.DateTimeOffset> Earliest { get; init; }

        public System.Nullable<System.DateTimeOffset> Latest { get; init; }

        /// <summary>
        /// Null when the constructor argument is left out.
        /// </summary>
        public string? TunnelPath { get; init; }

        public string SourceId { get; init; }

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder().Append(Resources.Messages.aHx()).Append(Resources.Messages.ac());
            if (this.AppendMembers(builder)) builder.Append(' ');
            return builder.Append('}').ToString();
        }
        private bool AppendMembers(System.Text.StringBuilder builder)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(Resources.Messages.aHY());
            builder.Append((object)ReplayUri);
            builder.Append(Resources.Messages.aHy());
            builder.Append((object)RecordingToken);
            builder.Append(Resources.Messages.aHZ());
            // A Nullable with no value prints as an empty string, so a missing bound leaves
            // nothing after its label.
            builder.Append(Earliest.ToString());
            builder.Append(Resources.Messages.aHz());
            builder.Append(Latest.ToString());
            builder.Append(Resources.Messages.ahA());
            builder.Append((object?)TunnelPath);
            builder.Append(Resources.Messages.aha());
            builder.Append((object)SourceId);
            return true;
        }

        public static bool operator !=(ReplayRequest? left, ReplayRequest? right)
        {
            return !(left == right);
        }
        public static bool operator ==(ReplayRequest? left, ReplayRequest? right)
        {
            return (object)left == (object)right || ((object)left != null && left.Equals(right));
        }
        public override int GetHashCode()
        {
            // The same multiply-and-add fold as RecordingSummary, over six members; a null
            // TunnelPath hashes to 0, and the null-forgiving operator only silences the
            // nullability warning.
            return (((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Uri>.Default.GetHashCode(ReplayUri)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(RecordingToken)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Nullable<System.DateTimeOffset>>.Default.GetHashCode(Earliest)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Nullable<System.DateTimeOffset>>.Default.GetHashCode(Latest)) * -1521134295 + System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(TunnelPath!)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(SourceId);
        }
        public override bool Equals(object? obj)
        {
            return this.Equals(obj as ReplayRequest);
        }
        public bool Equals(ReplayRequest? other)
        {
            // A null TunnelPath equals only another null TunnelPath; all six members must match.
            return (object)this == (object)other || ((object)other != null && this.EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<System.Uri>.Default.Equals(ReplayUri, other.ReplayUri) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(RecordingToken, other.RecordingToken) && System.Collections.Generic.EqualityComparer<System.Nullable<System.DateTimeOffset>>.Default.Equals(Earliest, other.Earliest) && System.Collections.Generic.EqualityComparer<System.Nullable<System.DateTimeOffset>>.Default.Equals(Latest, other.Latest) && System.Collections.Generic.EqualityComparer<string?>.Default.Equals(TunnelPath, other.TunnelPath) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(SourceId, other.SourceId));
        }
        public ReplayRequest Clone()
        {
            return new ReplayRequest(this);
        }
        /// <summary>
        /// Copies references only; the clone shares the same Uri instance and strings.
        /// </summary>
        private ReplayRequest(ReplayRequest original)
        {
            ReplayUri = original.ReplayUri;
            RecordingToken = original.RecordingToken;
            Earliest = original.Earliest;
            Latest = original.Latest;
            TunnelPath = original.TunnelPath;
            SourceId = original.SourceId;
        }
        /// <summary>
        /// Out parameters follow the constructor's order, including the two optional trailing
        /// members.
        /// </summary>
        public void Deconstruct(out System.Uri ReplayUri, out string RecordingToken, out System.Nullable<System.DateTimeOffset> Earliest, out System.Nullable<System.DateTimeOffset> Latest, out string? TunnelPath, out string SourceId)
        {
            ReplayUri = this.ReplayUri;
            RecordingToken = this.RecordingToken;
            Earliest = this.Earliest;
            Latest = this.Latest;
            TunnelPath = this.TunnelPath;
            SourceId = this.SourceId;
        }
    }
}
