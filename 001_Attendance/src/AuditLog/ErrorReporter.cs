namespace AuditLog;

public sealed class ErrorReporter : Core.ViewModelBase
{
    /// <summary>
    /// Report has an empty body, so every argument is ignored.
    /// </summary>
    public void Report(string source, string message, System.Nullable<System.Guid> id = default, string errorCode = null, string correlationId = null, System.Nullable<long> sequence = default)
    {
    }
}
