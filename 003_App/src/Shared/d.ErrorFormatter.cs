using Devices;
using Display;

namespace d;

/// <summary>
/// The texts the program logs and shows for an exception: the error code, the safe message and the
/// user's message come from 001 (Display.ExceptionMessages, Devices.CameraHelpers).
/// </summary>
internal static class ErrorFormatter
{
    /// <summary>The message for the user (ExceptionMessages.GetUserMessage).</summary>
    internal static string UserMessage(Exception exception) => ExceptionMessages.GetUserMessage(exception);

    /// <summary>The message if it is one of the safe shapes, else the type name (CameraHelpers.GetSafeMessage).</summary>
    internal static string SafeMessage(Exception exception) => CameraHelpers.GetSafeMessage(exception);

    /// <summary>The error code: the device's, the one in the message, or the type name (ExceptionMessages.GetErrorCode).</summary>
    internal static string Describe(Exception exception) => ExceptionMessages.GetErrorCode(exception);

    /// <summary>The error line "CODE · text": the error code and the message for the user.</summary>
    internal static string Format(Exception exception) => Describe(exception) + " · " + UserMessage(exception);

    /// <summary>The error line of the exception and of each inner exception, outermost first.</summary>
    internal static string FormatChain(Exception exception)
    {
        var lines = new List<string>();
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            lines.Add(Format(current));
        }
        return string.Join(" <- ", lines);
    }

    /// <summary>The exception's own message.</summary>
    internal static string Message(Exception exception) => exception.Message;

    /// <summary>The whole exception as text: type, message, inner exceptions and stack.</summary>
    internal static string Reveal(Exception exception) => exception.ToString();

    /// <summary>The message of the innermost exception.</summary>
    internal static string RootMessage(Exception exception) => exception.GetBaseException().Message;
}
