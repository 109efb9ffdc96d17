namespace App.Charting;

/// <summary>
/// A validation failure tied to one input field of a dialog; the dialog uses <see cref="Field"/>
/// to focus the control that holds the bad value.
/// </summary>
internal sealed class FieldException : Exception
{
	public FieldException(string field, string message) : base(message)
	{
		Field = field;
	}

	public string Field { get; }
}
