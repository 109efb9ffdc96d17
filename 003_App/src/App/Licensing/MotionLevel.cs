namespace App.Licensing;

/// <summary>How small a change the motion search reports: High finds the smallest.</summary>
internal enum MotionLevel
{
    Low,
    Medium,
    High,
}
