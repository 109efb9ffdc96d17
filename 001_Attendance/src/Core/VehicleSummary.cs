namespace Core;

// Visit and stay totals for one plate.
public sealed record VehicleSummary(
    string Plate,
    string Kind,
    int Visits,
    DateTime Last,
    double StaySeconds,
    int Stays,
    string Color = "");
