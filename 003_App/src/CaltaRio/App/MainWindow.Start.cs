using System;
using System.Windows;
using Display;

namespace CaltaRio.App;

public partial class MainWindow : Window
{
    /// <summary>The message shown to the user for an error: 001's user message, never the raw exception.</summary>
    public static string DescribeException(Exception exception) => ExceptionMessages.GetUserMessage(exception);
}
