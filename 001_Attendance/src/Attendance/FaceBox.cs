namespace Attendance;

/// <summary>One detected face: bounding box + 5-point landmarks, all in source-image pixel coordinates.</summary>
public sealed record FaceBox(double Left, double Top, double Width, double Height, double Score, double[] Points)
{
    /// <summary>Box relative to the given image size (each coordinate divided by the matching dimension).</summary>
    public BoundingBox Scale(int width, int height) =>
        new BoundingBox(Left / width, Top / height, Width / width, Height / height);
}
