/*
 * Holds a note for one channel of a camera, which Validate checks.
 */
using System.Security.Cryptography;

namespace Core;

public sealed record class CameraAnnotation(Guid Id, Guid Camera, int Channel, string CameraName, DateTime At, string Note, DateTime Made, string By)
{
    public const int MaxNoteLength = 500;

    public void Validate()
    {
        // Empty ids and channels outside 1 to 256 fail; a null Note counts as empty.
        if (Id == Guid.Empty || Camera == Guid.Empty || Channel is < 1 or > 256) throw new ArgumentException(Resources.Messages.di());
        if ((Note ?? string.Empty).Length > MaxNoteLength) throw new ArgumentException($"{Resources.Messages.dJ()}{MaxNoteLength}{Resources.Messages.dj()}");
    }
}
