using System.Text.Json;

namespace Attendance;

/// <summary>
/// Keeps the record in a JSON file, with a backup of the previous one.
///
/// A missing file comes back as <see cref="Employee.Default"/>, and one saved with no shifts comes
/// back with the fallback shift.
/// </summary>
public sealed class RosterStore(string folder)
{
    public const string FileName = "ai-attendance.json";
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    string Path => System.IO.Path.Combine(folder, Resources.Messages.Kq());

    public Employee Load()
    {
        if (!System.IO.File.Exists(Path)) return Employee.Default;
        // A file holding JSON null also comes back as the default.
        var loaded = JsonSerializer.Deserialize<Employee>(System.IO.File.ReadAllText(Path), Options)
                     ?? Employee.Default;
        if (loaded.Shifts.Count == 0)
            return loaded with { Shifts = [Employee.fallbackShift], DefaultShift = Employee.fallbackShift.Id };
        return loaded;
    }

    public void Save(Employee state)
    {
        Directory.CreateDirectory(folder);
        // Writing to a side file first means the live file is only ever replaced by fully written
        // content.
        var tmp = Path + Resources.Messages.dd();
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, Options));
        // The backup is overwritten on each save, so it holds only the file from before this save.
        if (File.Exists(Path)) File.Copy(Path, Path + Resources.Messages.dP(), overwrite: true);
        File.Move(tmp, Path, overwrite: true);
    }
}
