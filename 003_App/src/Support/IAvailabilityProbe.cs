namespace Support;

/// <summary>
/// An element that may take Escape for itself: IsAvailable drops its own work in progress and says
/// whether there was any (RegionPicker's canvas drops a keyboard region it has begun).
/// </summary>
internal interface IAvailabilityProbe
{
    bool IsAvailable();
}
