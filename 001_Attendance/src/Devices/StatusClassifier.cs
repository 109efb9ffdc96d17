/*
 * Sorts a free-text device status into a StatusKind by looking for fixed marker strings. Classify
 * trims and lowercases the text once, then tests the groups in a fixed order: unsupported, then
 * failure, then success, and otherwise neutral. The first group that matches decides the result.
 */
namespace Devices;

using System;
using System.Diagnostics.CodeAnalysis;
using CaltaRio.Core;
using Resources;

public static class StatusClassifier
{
    public static StatusKind Classify(string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) {
            return StatusKind.Neutral;
        }
        // Every later check uses ordinal comparison on this trimmed, invariant-lowercased text.
        string normalized = status.Trim().ToLowerInvariant();
        if (IsUnsupported(normalized)) {
            return StatusKind.Unsupported;
        }
        // A copy with one marker replaced by another, so one failure marker also matches spellings
        // that differ only in that replaced part.
        string compact = normalized.Replace(Resources.Messages.amY(), Resources.Messages.aW(), StringComparison.Ordinal);
        // Failure is tested before success, so text with both kinds of marker counts as Failure.
        // One marker counts only when the text also starts with the prefix that marks success
        // below, and the last counts only when a second marker is absent.
        if (normalized.Contains(Resources.Messages.amy(), StringComparison.Ordinal) || compact.Contains(Resources.Messages.amZ(), StringComparison.Ordinal) || (normalized.StartsWith(Resources.Messages.amz(), StringComparison.Ordinal) && normalized.Contains(Resources.Messages.aNA(), StringComparison.Ordinal)) || normalized.Contains(Resources.Messages.aNa(), StringComparison.Ordinal) || normalized.Contains(Resources.Messages.aNB(), StringComparison.Ordinal) || normalized.Contains(Resources.Messages.aNb(), StringComparison.Ordinal) || normalized.Contains(Resources.Messages.aNC(), StringComparison.Ordinal) || normalized.Contains(Resources.Messages.aNc(), StringComparison.Ordinal) || normalized.Contains(Resources.Messages.aND(), StringComparison.Ordinal) || (normalized.Contains(Resources.Messages.aNd(), StringComparison.Ordinal) && !normalized.Contains(Resources.Messages.aNE(), StringComparison.Ordinal))) {
            return StatusKind.Failure;
        }
        if (normalized.StartsWith(Resources.Messages.amz(), StringComparison.Ordinal) || normalized.StartsWith(Resources.Messages.aNe(), StringComparison.Ordinal) || normalized.Contains(Resources.Messages.aNF(), StringComparison.Ordinal) || normalized.Contains(Resources.Messages.aNf(), StringComparison.Ordinal)) {
            return StatusKind.Success;
        }
        return StatusKind.Neutral;
    }

    /// <summary>
    /// One marker matches in any case and the other only exactly; Classify passes lowercased text,
    /// while direct callers pass it as given. Null is never unsupported, as NotNullWhen(true)
    /// declares.
    /// </summary>
    public static bool IsUnsupported([NotNullWhen(true)] string? status)
    {
        if (status == null) {
            return false;
        }
        if (!status.Contains(Resources.Messages.aNG(), StringComparison.OrdinalIgnoreCase) && !status.Contains(Resources.Messages.aNg(), StringComparison.Ordinal)) {
            return false;
        }
        return true;
    }
}
