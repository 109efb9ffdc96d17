/*
 * Records describing a detection zone as a switchable polygon of points.
 */
namespace Devices;

public sealed record Point2D(double X, double Y);

public sealed record DetectionZone(
    bool On,
    IReadOnlyList<Point2D> Points,
    string Direction = "",
    int Sensitivity = 0
);
