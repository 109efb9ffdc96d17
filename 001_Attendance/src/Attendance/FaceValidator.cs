namespace Attendance;

/// <summary>
/// Geometric check that a detected face is large enough and roughly frontal: eyes far enough apart,
/// nose horizontally between the eyes, and eyes above nose above mouth with enough vertical spread.
/// </summary>
public static class FaceValidator
{
    public static bool IsFrontal(FaceBox face, double minWidth)
    {
        if (face.Width < minWidth || face.Points.Length < 10) return false;

        double eye1X = face.Points[0];
        double eye1Y = face.Points[1];
        double eye2X = face.Points[2];
        double eye2Y = face.Points[3];
        double noseX = face.Points[4];
        double noseY = face.Points[5];
        double mouthY = (face.Points[7] + face.Points[9]) / 2;

        double eyeMinX = Math.Min(eye1X, eye2X);
        double eyeMaxX = Math.Max(eye1X, eye2X);
        double eyeSpan = eyeMaxX - eyeMinX;
        // For example, a 100 px wide box needs eyes at least 25 px apart.
        if (eyeSpan < face.Width * 0.25) return false;
        // The nose must lie within the middle 70% of the eye span. Turning the head pushes it
        // toward one eye.
        if (noseX < eyeMinX + eyeSpan * 0.15 || noseX > eyeMaxX - eyeSpan * 0.15) return false;

        double eyeY = (eye1Y + eye2Y) / 2;
        // Image y grows downward, so this requires eyes above nose above mouth.
        return eyeY < noseY && noseY < mouthY && mouthY - eyeY >= face.Height * 0.2;
    }
}
