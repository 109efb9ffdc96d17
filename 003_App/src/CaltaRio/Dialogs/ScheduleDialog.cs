using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Attendance;
using App.Charting;
using App.Licensing;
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

	/// <summary>The shift as entered, set only when every field checks out.</summary>
	public WorkShift? Shift { get; private set; }

	/// <summary>
	/// Edits <paramref name="shift"/>, or a new shift when it is null: name, start, end, break,
	/// late and early grace, overtime threshold (minutes) and the days it runs on.
	/// </summary>
	public ScheduleDialog(string title, WorkShift? shift) : base(title)
	{
		WorkShift values = shift ?? new WorkShift(Guid.NewGuid().ToString("N"), string.Empty, new TimeOnly(8, 0), new TimeOnly(17, 0));
		firstBox = new TextBox { Text = values.Name };
		secondBox = new TextBox { Text = values.Start.ToString(StringTable.lK(), CultureInfo.InvariantCulture) };
		thirdBox = new TextBox { Text = values.End.ToString(StringTable.lK(), CultureInfo.InvariantCulture) };
		fourthBox = new TextBox { Text = values.BreakMinutes.ToString(CultureInfo.InvariantCulture) };
		fifthBox = new TextBox { Text = values.LateGrace.ToString(CultureInfo.InvariantCulture) };
		sixthBox = new TextBox { Text = values.EarlyGrace.ToString(CultureInfo.InvariantCulture) };
		seventhBox = new TextBox { Text = values.OvertimeAfter.ToString(CultureInfo.InvariantCulture) };
		// Day i is bit i of Days, Monday first.
		dayBoxes = WorkShift.ShortDayNames.Select((name, day) => new CheckBox { Content = name, IsChecked = (values.Days >> day & 1) == 1, Margin = new Thickness(0, 6, 12, 0) }).ToArray();
		FormRows.AddRow(contentPanel, StringTable.aRk(), firstBox);
		FormRows.AddRow(contentPanel, StringTable.aRL(), secondBox, StringTable.aRl(), thirdBox);
		FormRows.AddRow(contentPanel, StringTable.aRm(), fourthBox, StringTable.aRO(), seventhBox);
		FormRows.AddRow(contentPanel, StringTable.aRn(), fifthBox, StringTable.aRN(), sixthBox);
		var days = new WrapPanel();
		foreach (CheckBox box in dayBoxes)
		{
			days.Children.Add(box);
		}
		contentPanel.Children.Add(days);
		AddButtons(() => Submit(values.Id), FieldFor);
	}

	private void Submit(string id)
	{
		int dayMask = Enumerable.Range(0, dayBoxes.Length).Where(IsDayChecked).Sum(day => 1 << day);
		WorkShift shift = new WorkShift(id, firstBox.Text.Trim(),
			ParseTime(secondBox, StringTable.aRL()), ParseTime(thirdBox, StringTable.aRl()),
			ParseInt(fourthBox, StringTable.aRm()), ParseInt(fifthBox, StringTable.aRn()),
			ParseInt(sixthBox, StringTable.aRN()), ParseInt(seventhBox, StringTable.aRO()), dayMask);
		// The roster's own rules (length, break, grace, days) decide, before the result is set.
		shift.Validate();
		Shift = shift;
	}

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
