/*
 * Keeps a FeatureMode for each feature key, stored as JSON in devsefstate.json, and combines it
 * with the FeatureCatalog licence checks. Load reads and validates the file, or starts with an
 * empty map when the file is missing. Save validates before it writes.
 */
using System.IO;
using System.Text.Json;
using CaltaRio.Core;
namespace DeviceDiscovery;
public sealed class FeatureSettings {
    public Dictionary<string, FeatureMode> Modes { get; init; } = [];
    /// <summary>
    /// A key missing from Modes counts as Enabled, so an empty or absent file enables everything
    /// the licence permits.
    /// </summary>
    public FeatureMode GetMode(string key) => Modes.GetValueOrDefault(key, FeatureMode.Enabled);
    public bool IsEnabledFor(string key, LicenseStanding s) {
        var packet = FeatureCatalog.All.FirstOrDefault(x => x.Key == key);
        return packet is not null && GetMode(key) == FeatureMode.Enabled && FeatureCatalog.IsPermittedBy(s, packet);
    }
    public bool IsVisibleFor(string key, LicenseStanding s) {
        if (GetMode(key) == FeatureMode.Hidden) {
            return false;
        }
        var packet = FeatureCatalog.All.FirstOrDefault(x => x.Key == key);
        // Once Validate has passed, Modes holds only catalog keys, so a key outside the catalog is
        // never Hidden and this returns true for it.
        return packet is null || FeatureCatalog.IsAvailableTo(s, packet);
    }
    public static FeatureSettings Load(string folder) {
        var path = Path.Combine(folder, "devsefstate.json");
        var state = !File.Exists(path)
            ? new FeatureSettings()
            : JsonSerializer.Deserialize<FeatureSettings>(File.ReadAllText(path)) ?? throw new InvalidDataException(Resources.Messages.abT());
        state.Validate();
        return state;
    }
	public void Validate() {
		// Rejects a null map, any key not in FeatureCatalog.All, or any value outside the
		// FeatureMode enum, such as an undefined number read from JSON.
		if (Modes is null || Modes.Any(p => !FeatureCatalog.All.Any(x => x.Key == p.Key) || !Enum.IsDefined(p.Value))) {
			throw new InvalidDataException(Resources.Messages.abt());
		}
	}
    public void Save(string folder) {
        Validate();
        var path = Path.Combine(folder, "devsefstate.json");
        // The data is written to a .tmp file, which then replaces the target. A write that fails
        // partway leaves the previous file untouched.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
    }
}
