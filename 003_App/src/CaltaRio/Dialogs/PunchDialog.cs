/*
 * Collects one manual punch: a person, a date, a time and a required note. Submit checks the
 * fields in order: person, then time, then note. Only when all pass does it set Punch to the code,
 * the combined timestamp and the trimmed note. FieldFor maps the field names those checks report
 * back to the control the base dialog focuses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using App.Charting;
using App.Licensing;
using DeviceDiscovery;
using Localization;
using Playback;

namespace CaltaRio.Dialogs;

internal sealed partial class PunchDialog : DialogWindow
{
	private readonly ComboBox codeBox;

	private readonly DatePickerButton datePicker;

	/// <summary>
	/// Stays null unless OK succeeds.
	/// </summary>
	public (string, DateTime, string)? Punch { get; private set; }

	private readonly TextBox timeBox;

	private readonly TextBox noteBox;

	/// <summary>
	/// A manual punch for one of <paramref name="people"/> (code and name), preselecting
	/// <paramref name="code"/>, on <paramref name="day"/> at the current time.
	/// </summary>
	public PunchDialog(string title, IEnumerable<(string Code, string Name)> people, string? code, DateTime day) : base(title)
	{
		List<CodeItem> items = people.Select(person => new CodeItem(person.Code, person.Name)).ToList();
		// This preselects the person whose code matches; a null or unmatched code leaves nothing
		// selected.
		codeBox = new ComboBox { ItemsSource = items, SelectedItem = items.FirstOrDefault(item => item.Code == code) };
		datePicker = new DatePickerButton(day);
		// Prefilled in the second format that ParseTime accepts, so the default text always
		// parses.
		timeBox = new TextBox { Text = DateTime.Now.ToString(StringTable.lK(), CultureInfo.InvariantCulture) };
		noteBox = new TextBox();
		FormRows.AddRow(contentPanel, StringTable.lO(), codeBox);
		FormRows.AddRow(contentPanel, StringTable.StringAt977(), datePicker, StringTable.Jm(), timeBox);
		FormRows.AddRow(contentPanel, StringTable.ju(), noteBox);
		AddButtons(Submit, FieldFor);
	}

	private void Submit()
	{
		if (codeBox.SelectedItem is not CodeItem item)
		{
			throw new RosterException(StringTable.lO(), StringTable.aRp());
		}
		// The picker supplies only the date and the text box the time. For example, a picked date
		// with 14:30 entered gives that date at 14:30.
		DateTime when = DateOnly.FromDateTime(datePicker.Date).ToDateTime(ParseTime(timeBox, StringTable.Jm()));
		// A note of only spaces counts as empty.
		if (noteBox.Text.Trim().Length == 0)
		{
			throw new RosterException(StringTable.ju(), StringTable.aRr());
		}
		Punch = (item.Code, when, noteBox.Text.Trim());
	}

	/// <summary>
	/// Names must match those reported by Submit and ParseTime; the date picker has no entry.
	/// </summary>
	private Control? FieldFor(string name)
	{
		if (name == StringTable.lO())
		{
			return codeBox;
		}
		if (name == StringTable.Jm())
		{
			return timeBox;
		}
		if (name == StringTable.ju())
		{
			return noteBox;
		}
		return null;
	}
}
