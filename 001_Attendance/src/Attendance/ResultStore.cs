/*
 * Keeps one AnalyticsConfig per camera and channel in an indented JSON file. Every call rereads
 * the file, and changes are saved by writing a temp file and moving it over the original. Load and
 * Get treat read failures as an empty store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Attendance;

public sealed class ResultStore
{
    private static readonly JsonSerializerOptions writeOptions = new() { WriteIndented = true };

    private readonly string filePath;

    public string FilePath => filePath;

    public ResultStore(string root)
    {
        filePath = Path.Combine(root, Resources.Messages.mN());
    }

    /// <summary>
    /// The key is the formatted camera id, a separator and the channel number.
    /// </summary>
    public static string BuildKey(Guid camera, int channel)
        => $"{camera.ToString(Resources.Messages.df())}{Resources.Messages.fK()}{channel}";

    public Dictionary<string, AnalyticsConfig> Load()
    {
        try
        {
            return Read();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private Dictionary<string, AnalyticsConfig> Read()
        => !File.Exists(filePath)
            ? []
            : JsonSerializer.Deserialize<Dictionary<string, AnalyticsConfig>>(File.ReadAllText(filePath)) ?? [];

    /// <summary>
    /// A missing entry yields a new default config, which is not saved.
    /// </summary>
    public AnalyticsConfig Get(Guid camera, int channel)
        => Load().GetValueOrDefault(BuildKey(camera, channel)) ?? new();

    public void Set(Guid camera, int channel, AnalyticsConfig config)
    {
        // Read failures propagate here so that an unreadable file is never replaced by one entry.
        var entries = Read();
        entries[BuildKey(camera, channel)] = config;
        var tempPath = filePath + Resources.Messages.dd();
        File.WriteAllText(tempPath, JsonSerializer.Serialize(entries, writeOptions));
        File.Move(tempPath, filePath, overwrite: true);
    }

    public void Remove(Guid camera, int channel)
    {
        var entries = Load();
        // Nothing is written when the key is absent, which includes an unreadable file that Load
        // returned as empty.
        if (!entries.Remove(BuildKey(camera, channel)))
        {
            return;
        }

        var tempPath = filePath + Resources.Messages.dd();
        File.WriteAllText(tempPath, JsonSerializer.Serialize(entries, writeOptions));
        File.Move(tempPath, filePath, overwrite: true);
    }
}
