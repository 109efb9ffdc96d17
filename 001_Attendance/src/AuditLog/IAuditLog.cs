namespace AuditLog;

/// <summary>Takes one audit entry: what was done, how it ended, on which camera, with which error and correlation id, and how long it took.</summary>
public interface IAuditLog
{
    void Record(string action, string outcome, Guid? cameraId = null, string? errorCode = null, string? correlationId = null, long? elapsedMs = null);
}

/// <summary>The same log under the name the store implements.</summary>
public interface IOperationLog : IAuditLog
{
}
