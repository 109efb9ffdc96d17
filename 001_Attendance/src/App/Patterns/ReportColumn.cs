namespace App.Patterns;

/// <summary>One column of the acceptance report's channel table: header, cell text of a channel, relative width.</summary>
public sealed record ReportColumn(string Header, Func<CameraRecord, string> Value, double Width);

/// <summary>The optional sections the user chose for the acceptance report, by key.</summary>
public sealed record ReportSections(IReadOnlyCollection<string> Keys)
{
    public bool Includes(string key) => Keys.Contains(key);
}

/// <summary>One recorder in the acceptance report, with its channels and disks.</summary>
public sealed record ReportDvr(
    string Address,
    string Connection,
    string Maker,
    string Model,
    string Serial,
    string Firmware,
    string ClockOffset,
    DateTime CheckedAt,
    IReadOnlyList<CameraRecord> Channels,
    string Onvif,
    IReadOnlyList<LabelValue> Disks,
    string Note);

/// <summary>Who made the acceptance report and for which project.</summary>
public sealed record AcceptanceReport(string Name, string Project, string Address, string Contact, string Phone, string Email, string Website);
