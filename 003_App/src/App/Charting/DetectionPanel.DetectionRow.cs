/*
 * Wraps one stored detection and its database Id as a read-only grid row, and turns the fields of
 * Entry into display text each time a property is read. A channel or track below the accepted
 * range, a score that is not positive, and a null string each fall back to
 * StringTable.StringAt2(). Subject and Detail drop parts of length zero. Key gives the row an
 * identity: the Id when it is positive, otherwise text built from the entry's fields.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using App.Cameras;
using Attendance;
using D;
using Localization;

namespace App.Charting
{
    internal sealed partial class DetectionPanel
    {
        internal sealed partial record DetectionRow
        {
            /// <summary>
            /// The panel treats only values above zero as a stored id when it marks rows seen or
            /// deletes them, and Key does the same.
            /// </summary>
            public long Id { get; init; }

            public Detection2 Entry { get; init; }

            /// <summary>
            /// Time and When format the same timestamp with two different format strings from the
            /// string table.
            /// </summary>
            public string Time => Entry.At.ToString(StringTable.StringAt1399());

            public string Camera => Entry.CameraName;

            public string Channel
            {
                get
                {
                    // Channel 0 or below shows the fallback; channel 3 shows the prefix followed
                    // by 3.
                    if (Entry.Channel <= 0)
                    {
                        return StringTable.StringAt2();
                    }
                    return $"{StringTable.StringAt58()}{Entry.Channel}";
                }
            }

            public string When => Entry.At.ToString(StringTable.StringAt1187());

            public string Score
            {
                get
                {
                    // The negated greater-than sends NaN to the fallback along with zero and
                    // negatives, because any comparison with NaN is false.
                    if (!(Entry.Score > 0d))
                    {
                        return StringTable.StringAt2();
                    }
                    return NumberFormatHolder.Format(Entry.Score, StringTable.StringAt1272());
                }
            }

            public string Object
            {
                get
                {
                    // Track 0 is still shown; only negative track ids take the fallback.
                    if (Entry.TrackId < 0)
                    {
                        return StringTable.StringAt2();
                    }
                    return $"{StringTable.StringAt1762()}{Entry.TrackId}";
                }
            }

            public string Model => AiModelHelper.ParseModel(Entry.Model ?? StringTable.StringAt2());

            public string Kind => Entry.Kind ?? StringTable.StringAt2();

            public string Direction => Entry.Direction ?? StringTable.StringAt2();

            public string Stay => Entry.Stay ?? StringTable.StringAt2();

            public string Plate => Entry.Plate ?? StringTable.StringAt2();

            public string Look => Entry.Attributes ?? StringTable.StringAt2();

            /// <summary>
            /// Kind and direction are joined by the separator, and a part of length zero is left
            /// out, so a row with only a kind shows the kind alone.
            /// </summary>
            public string Subject => string.Join(StringTable.StringAt11(), new[] { Kind, Direction }.Where(part => part.Length > 0));

            public string SubjectTip
            {
                get
                {
                    if (Entry.TrackId < 0)
                    {
                        return StringTable.StringAt2();
                    }
                    // The score part is appended only when Score produced text, so a detection
                    // without a positive score shows the track alone.
                    return $"{StringTable.StringAt4539()}{Entry.TrackId}" + (Score.Length > 0 ? StringTable.StringAt4540() + Score : StringTable.StringAt2());
                }
            }

            public string Detail => string.Join(StringTable.StringAt11(), new[] { Plate, Look, Stay }.Where(part => part.Length > 0));

            public string Picture => !HasPicture ? StringTable.StringAt1171() : StringTable.StringAt4541();

            /// <summary>
            /// This checks the disk on every read, so Picture, PictureTip and ShowDetail each look
            /// again for the file.
            /// </summary>
            public bool HasPicture => (Entry.Picture ?? StringTable.StringAt2()).Length > 0 && File.Exists(Entry.Picture);

            public string PictureTip => !HasPicture ? StringTable.StringAt4542() : StringTable.StringAt4543();

            public string Key
            {
                get
                {
                    // Without a positive Id, the key joins the ticks, camera, channel, kind,
                    // track, rule, direction, model and rule name with one separator. With Id 42
                    // the key is just "42" in the invariant culture.
                    if (Id <= 0)
                    {
                        return $"{Entry.At.Ticks}{StringTable.StringAt1060()}{Entry.Camera}{StringTable.StringAt1060()}{Entry.Channel}{StringTable.StringAt1060()}{Entry.Kind}{StringTable.StringAt1060()}{Entry.TrackId}{StringTable.StringAt1060()}{Entry.Rule}{StringTable.StringAt1060()}{Entry.Direction}{StringTable.StringAt1060()}{Entry.Model}{StringTable.StringAt1060()}{Entry.RuleName}";
                    }
                    return Id.ToString(CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// Detections not yet seen are drawn semi-bold; the next reload after marking them seen
            /// brings them back to normal weight.
            /// </summary>
            public FontWeight Weight => !Entry.Seen ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }
}
