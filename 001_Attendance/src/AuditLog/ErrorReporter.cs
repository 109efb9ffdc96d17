/*
 * Implements the audit-log interface by forwarding each Record call, argument by argument, to
 * Report, with elapsedMs passed as Report's sequence argument.
 */
namespace AuditLog;

public sealed class ErrorReporter : Core.ViewModelBase, IAuditLog
{
    void IAuditLog.Record(string action, string outcome, System.Nullable<System.Guid> cameraId, string errorCode, string correlationId, System.Nullable<long> elapsedMs)
        => Report(action, outcome, cameraId, errorCode, correlationId, elapsedMs);

    public void Report(string source, string message, System.Nullable<System.Guid> id = default, string errorCode = null, string correlationId = null, System.Nullable<long> sequence = default)
    {
    }
}
