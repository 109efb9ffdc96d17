/*
 * Immutable records carrying report data: one camera entry with positional fields and extra
 * init-only figures, plus two string pairs.
 */
namespace App.Patterns;

public sealed record CameraRecord(
    int Number,
    string Name,
    bool? Online,
    string CameraAddress,
    string Maker,
    string Model,
    string Serial,
    string Mac,
    string Firmware,
    string Location,
    string Resolution,
    string Codec,
    string Fps,
    string Bitrate,
    string Schedule,
    string OldestRecording,
    byte[] Snapshot,
    string Note)
{
    /// <summary>
    /// Nullable so an unmeasured value stays null rather than reading as zero.
    /// </summary>
    public double? Coverage24h { get; init; }
    public int? Breaks24h { get; init; }
    public int? RetentionDays { get; init; }
    /// <summary>
    /// Each text property below takes the value returned by Resources.Messages.aW() unless an
    /// object initializer sets it.
    /// </summary>
    public string PasswordStrength { get; init; } = Resources.Messages.aW();
    public string Motion { get; init; } = Resources.Messages.aW();
    public string Ptz { get; init; } = Resources.Messages.aW();
    public string Verdict { get; init; } = Resources.Messages.aW();
    public string VerdictReason { get; init; } = Resources.Messages.aW();
    public string PictureNote { get; init; } = Resources.Messages.aW();
}

public sealed record LabelValue(string Label, string Value);

public sealed record TypedName(string Name, string Type);
