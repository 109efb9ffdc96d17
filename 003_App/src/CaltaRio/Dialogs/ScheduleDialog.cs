using System.Windows.Controls;
using App.Charting;
using Localization;

namespace CaltaRio.Dialogs;

internal sealed partial class ScheduleDialog : DialogWindow
{
	private readonly TextBox firstBox;

	private readonly TextBox secondBox;

	private readonly TextBox thirdBox;

	private readonly TextBox fourthBox;

	private readonly TextBox fifthBox;

	private readonly TextBox sixthBox;

	private readonly TextBox seventhBox;

	private readonly CheckBox[] dayBoxes;

	private bool IsDayChecked(int day)
	{
		// An unset, null checkbox state counts as unchecked; day must be a valid index into
		// dayBoxes.
		return dayBoxes[day].IsChecked.GetValueOrDefault();
	}

	/// <summary>
	/// Maps a field name from a RosterException back to its text box so the dialog can focus it.
	/// </summary>
	private Control? FieldFor(string name)
	{
		if (name == StringTable.aRk())
		{
			return firstBox;
		}
		if (name == StringTable.aRL())
		{
			return secondBox;
		}
		if (name == StringTable.aRl())
		{
			return thirdBox;
		}
		if (name == StringTable.aRm())
		{
			return fourthBox;
		}
		if (name == StringTable.aRn())
		{
			return fifthBox;
		}
		if (name == StringTable.aRN())
		{
			return sixthBox;
		}
		if (name == StringTable.aRO())
		{
			return seventhBox;
		}
		// Unknown names return null, and the error is shown without moving focus.
		return null;
	}
}
