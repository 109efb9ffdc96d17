using System;

namespace App.Devices;

/// <summary>
/// Base exception carrying an error code and a message for the user.
/// </summary>
public class PlateException(string errorCode, string userMessage, Exception? inner = null) : Exception(errorCode, inner)
{
    /// <summary>
    /// Application-level error code.
    /// </summary>
    public string ErrorCode { get; } = errorCode;

    /// <summary>
    /// Message meant for the user.
    /// </summary>
    public string UserMessage { get; } = userMessage;
}
