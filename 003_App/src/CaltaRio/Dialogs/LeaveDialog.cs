using System;
using System.Windows.Controls;
using App.Charting;
using Localization;

namespace CaltaRio.Dialogs;

internal sealed partial class LeaveDialog : DialogWindow
{
	private readonly ComboBox codeBox;

	private readonly ComboBox kindBox;

	private readonly DatePickerButton fromPicker;

	private readonly DatePickerButton toPicker;

	private readonly CheckBox optionBox;

	private readonly TextBox noteBox;

	public (string, DateOnly, DateOnly, string, bool, bool, string)? Leave { get; private set; }

	/// <summary>
	/// Only these three fields can receive focus on a validation error; others return null and just
	/// show the message.
	/// </summary>
	private Control? FieldFor(string name)
	{
		if (name == StringTable.lO())
		{
			return codeBox;
		}
		if (name == StringTable.aRP())
		{
			return toPicker;
		}
		if (name == StringTable.aPD())
		{
			return optionBox;
		}
		return null;
	}
}
