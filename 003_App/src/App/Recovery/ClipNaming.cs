using System.Collections.Generic;
using CamDiscovery;

namespace App.Recovery;

/// <summary>The clip and picture file names, under the names 003 calls them; 001's FileNaming does the work.</summary>
internal static class ClipNaming
{
    /// <summary>Camera, optional subtitle and start stamp, with the end stamp when given, plus the extension.</summary>
    public static string BuildRecordingFileName(string camera, string? subtitle, DateTime start, string extension, DateTime? end = null) =>
        FileNaming.BuildRecordingFileName(camera, subtitle ?? string.Empty, start, extension, end);

    /// <summary>A channel's name with its number in front.</summary>
    public static string BuildSlotName(int channel, string name) => FileNaming.BuildSlotName(channel, name);

    /// <summary>A free path for the file in the folder.</summary>
    public static string GetUniquePath(string folder, string fileName) => FileNaming.GetUniquePath(folder, fileName);

    /// <summary>A free path that no earlier call has reserved in <paramref name="reserved"/> either.</summary>
    public static string MakeUniquePath(string folder, string fileName, ISet<string> reserved) =>
        FileNaming.ReserveUniquePath(folder, fileName, reserved);

    /// <summary>The extensions (lower case, with the dot) of the video files the recordings list shows.</summary>
    public static readonly IReadOnlyList<string> VideoExtensions = [".mp4", ".mkv", ".avi", ".mov", ".ts", ".dav"];

    /// <summary>The extensions (lower case, with the dot) of the pictures the recordings list shows.</summary>
    public static readonly IReadOnlyList<string> ImageExtensions = [".jpg", ".jpeg", ".png", ".bmp"];

    /// <summary>The stamp, session, key-frame count and trigger of a recording file name; null when it is none.</summary>
    public static (DateTime Timestamp, Guid Session, int KeyFrames, string? Trigger)? ParseRecordingName(string fileName) =>
        FileNaming.ParseRecordingName(fileName);
}
